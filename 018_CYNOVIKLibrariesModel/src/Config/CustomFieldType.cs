/*
 * Holds a type of custom field values with an optional plug-in id, its settings, the schema of
 * those settings and a version; CustomField and CustomValue refer to it through ValueType.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// The type of a custom field value (CustomValueType for the predefined ones, a plug-in otherwise).
    /// </summary>
    [Serializable]
    public class CustomFieldType : StandardItem
    {
        #region Public Properties

        public int? CustomFieldTypeId { get; set; }

        public Guid? PluginGUID { get; set; }

        public string Settings { get; set; }

        public string SettingsSchema { get; set; }

        public string Version { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            // An unset id makes Standard_Id_Comparer hash the type as if its id were -1, yet it
            // still matches only itself.
            return CustomFieldTypeId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.CustomFieldType;
        }

        #endregion
    }
}
