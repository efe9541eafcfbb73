using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Config.ControlDynamicValues;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A value a monitor agent reports for its resources, categories and applications.
    /// </summary>
    [Serializable]
    public class ResourceDynamicValue
    {
        #region Public Properties

        public int ResourceDynamicValueId { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The items this dynamic value is set on.
        /// </summary>
        public List<ControlDynamicValueResource> Resources { get; set; }

        public List<ControlDynamicValueCategory> Categories { get; set; }

        public List<ControlDynamicValueApplication> Applications { get; set; }

        #endregion
    }
}
