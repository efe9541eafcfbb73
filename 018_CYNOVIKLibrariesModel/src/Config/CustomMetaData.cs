/*
 * Holds meta data that repository items can carry: its data type, the repository item types it
 * applies to, and its values, which are CustomValue items like those of a custom field.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// Meta data that the repository item types in RepositoryTypes carry.
    /// </summary>
    [Serializable]
    public class CustomMetaData : StandardItem
    {
        #region Public Properties

        public int? CustomMetaDataId { get; set; }

        public CustomMetaDataType DataType { get; set; }

        public CustomMetaDataRepositoryTypes RepositoryTypes { get; set; }

        public List<CustomValue> CustomValues { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            // Standard_Id_Comparer treats two meta data items as the same only when this id is set
            // and equal on both and both report CustomMetaData.
            return CustomMetaDataId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.CustomMetaData;
        }

        #endregion
    }
}
