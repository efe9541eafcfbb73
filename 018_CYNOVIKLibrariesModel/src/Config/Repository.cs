using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// One kind of repository item a view can show as a column (see RepositoryNames).
    /// </summary>
    [Serializable]
    public class Repository
    {
        #region Public Properties

        public int RepositoryId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        #endregion
    }
}
