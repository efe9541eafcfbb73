/*
 * Holds a named set of columns for one kind of view, where each DisplayField in the list carries
 * its own Order.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A named set of columns that views of ViewType can use.
    /// </summary>
    [Serializable]
    public class DisplayFieldConfiguration : StandardItem
    {
        #region Public Properties

        public int? DisplayFieldConfigurationId { get; set; }

        public DisplayFieldViewType ViewType { get; set; }

        public List<DisplayField> DisplayFields { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            // A null id means the configuration is not stored yet, and Standard_Id_Comparer then
            // matches it only by reference.
            return DisplayFieldConfigurationId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.DisplayFieldConfiguration;
        }

        #endregion
    }
}
