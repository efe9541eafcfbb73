/*
 * Carries one exported configuration pallet as raw bytes, with its version and the customer and
 * environment it came from. It is a standard item whose id is PortId and whose type tag is
 * ConfigItemTypes.Port.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// An exported pallet of configuration waiting to be imported.
    /// </summary>
    [Serializable]
    public class Port : StandardItem
    {
        #region Public Properties

        public int? PortId { get; set; }

        public byte[] Data { get; set; }

        public string Version { get; set; }

        public string SourceCustomer { get; set; }

        public string SourceEnvironment { get; set; }

        /// <summary>
        /// False while the pallet still waits to be imported.
        /// </summary>
        public bool IsProcessed { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return PortId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.Port;
        }

        #endregion
    }
}
