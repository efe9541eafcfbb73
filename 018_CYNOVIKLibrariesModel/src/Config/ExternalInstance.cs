/*
 * Holds a link to another installation: the standard item data plus its URI, identified by
 * ExternalInstanceId.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// Another installation this one links to.
    /// </summary>
    [Serializable]
    public class ExternalInstance : StandardItem
    {
        #region Public Properties

        public int? ExternalInstanceId { get; set; }

        public string URI { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            // Standard_Id_Comparer compares this id only with ids of other ExternalInstance items,
            // since the item type must match first.
            return ExternalInstanceId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.ExternalInstance;
        }

        #endregion
    }
}
