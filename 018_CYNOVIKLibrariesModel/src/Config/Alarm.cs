using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// An alarm plug-in and its settings; monitor views use it to notify on status changes.
    /// </summary>
    [Serializable]
    public class Alarm : StandardItem
    {
        #region Public Properties

        public int? AlarmId { get; set; }

        public AlarmTriggerTypes AlarmTriggerType { get; set; }

        public AlarmAssembly Assembly { get; set; }

        public string Settings { get; set; }

        public string SettingsSchema { get; set; }

        public string SpecificOptions { get; set; }

        public string SpecificOptionsSchema { get; set; }

        public bool UsingStylesheet { get; set; }

        public Stylesheet Stylesheet { get; set; }

        /// <summary>
        /// The stylesheet and options a monitor view sets for this alarm.
        /// </summary>
        public Stylesheet SpecificStylesheet { get; set; }

        public int? SpecificStylesheetId { get; set; }

        public bool AllowRecurrence { get; set; }

        public AlarmRecurrence Recurrence { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return AlarmId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.Alarm;
        }

        #endregion
    }
}
