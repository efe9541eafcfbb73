/*
 * Holds a custom field: its value type, whether it takes a single value, and its values. GetItemId
 * and GetConfigItemType give the id and item type that Standard_Id_Comparer matches on.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A field of a repository item with values of its value type.
    /// </summary>
    [Serializable]
    public class CustomField : StandardItem
    {
        #region Public Properties

        /// <summary>
        /// Null before the field is stored; Standard_Id_Comparer then treats the field as equal
        /// only to itself.
        /// </summary>
        public int? CustomFieldId { get; set; }

        public CustomFieldType ValueType { get; set; }

        public bool SingleValue { get; set; }

        public IList<CustomValue> CustomValues { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return CustomFieldId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.CustomField;
        }

        #endregion
    }
}
