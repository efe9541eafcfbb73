using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A business flow in the repository, made of the services and contracts it uses.
    /// </summary>
    [Serializable]
    public class Integration : RepositoryItem
    {
        #region Public Properties

        public int? IntegrationId { get; set; }

        public List<Service> Services { get; set; }

        public List<Contract> Contracts { get; set; }

        #endregion

        #region Public Methods

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.Integration;
        }

        #endregion
    }
}
