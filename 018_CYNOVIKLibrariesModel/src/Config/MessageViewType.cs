/*
 * DefaultView and LogView share 0, so both names parse to the same value and ToString may print
 * either.
 */
using System;

namespace CYNOVIK.Libraries.Model.Config
{
    [Serializable]
    public enum MessageViewType
    {
        DefaultView = 0,

        LogView = 0,

        ErrorView = 1,

        MonitorView = 2
    }
}
