using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A message contract of a service in the repository, with the transport contract that carries it.
    /// </summary>
    [Serializable]
    public class Contract : RepositoryItem
    {
        #region Public Properties

        public int? ContractId { get; set; }

        public Service Service { get; set; }

        public System System { get; set; }

        public TransportContract TransportContract { get; set; }

        public List<Integration> Integrations { get; set; }

        #endregion

        #region Public Methods

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.Contract;
        }

        #endregion
    }
}
