using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// The data type of search field values.
    /// </summary>
    [Serializable]
    public class SearchFieldDataType
    {
        #region Public Properties

        /// <summary>
        /// A KnownSearchFieldDataTypes value.
        /// </summary>
        public int SearchFieldDataTypeId { get; set; }

        public string Name { get; set; }

        #endregion
    }
}
