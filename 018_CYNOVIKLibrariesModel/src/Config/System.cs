using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A system in the repository. Always write it as Config.System, so it is not taken for the System
    /// namespace.
    /// </summary>
    [Serializable]
    public class System : RepositoryItem
    {
        #region Public Properties

        public int? SystemId { get; set; }

        public IList<Service> Services { get; set; }

        public List<Contract> Contracts { get; set; }

        #endregion

        #region Public Methods

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.System;
        }

        #endregion
    }
}
