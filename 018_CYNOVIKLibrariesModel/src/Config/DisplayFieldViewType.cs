using System;

namespace CYNOVIK.Libraries.Model.Config
{
    [Flags]
    public enum DisplayFieldViewType
    {
        None = 0x00000000,
        LogView = 0x00000001,
        MonitorView = 0x00000002,
        /// <summary>
        /// Not supported for display fields, so it is left out of All.
        /// </summary>
        ActiveAlert = 0x00000004,
        /// <summary>
        /// All = LogView | MonitorView (0x3). A new view bit requires updating All.
        /// </summary>
        All = 0x00000003
    }
}
