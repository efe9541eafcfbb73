using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// The plug-in assembly of a search field expression type.
    /// </summary>
    [Serializable]
    public class SearchFieldExpressionTypeAssembly
    {
        #region Public Properties

        public Guid PluginGUID { get; set; }

        public string Version { get; set; }

        #endregion
    }
}
