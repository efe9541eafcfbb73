/*
 * Plain data pairing a plug-in GUID with version text; unlike the config items around it, it has
 * no id or config item type.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// The plug-in assembly an alarm runs.
    /// </summary>
    [Serializable]
    public class AlarmAssembly
    {
        #region Public Properties

        public Guid PluginGUID { get; set; }

        public string Version { get; set; }

        #endregion
    }
}
