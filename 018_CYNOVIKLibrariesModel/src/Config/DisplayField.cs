/*
 * Describes one column of a view: the kind of field it shows, an optional renamed label, its
 * position, and a reference to the field itself. DisplayFieldConfiguration lists these columns,
 * and LogView uses them as its available and group-by fields.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A column shown in a view.
    /// </summary>
    [Serializable]
    public class DisplayField : ConfigCreatedChangedItem
    {
        #region Public Properties

        public int? DisplayFieldId { get; set; }

        public DisplayFieldType DisplayFieldType { get; set; }

        public string ArtifactRenaming { get; set; }

        /// <summary>
        /// A plain int, so a column whose order was never set has 0.
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// The field shown; the one that is set matches DisplayFieldType.
        /// </summary>
        public EventDetail EventDetail { get; set; }

        public Repository Repository { get; set; }

        public SearchField SearchField { get; set; }

        public EventComment EventComment { get; set; }

        public ResourceDetail ResourceDetail { get; set; }

        public ResourceDynamicValue ResourceDynamicValue { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            // DisplayFieldComparer matches columns on this id together with the DisplayField item
            // type.
            return DisplayFieldId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.DisplayField;
        }

        #endregion
    }
}
