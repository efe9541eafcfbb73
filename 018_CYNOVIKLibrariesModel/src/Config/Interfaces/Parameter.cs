/*
 * Abstract key and value parameter with a string DataType and Description, built on the
 * created/changed audit base and leaving the item id and config type to subclasses.
 */
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Model.Config.Interfaces
{
    /// <seealso cref="IM.Libraries.Model.Config.Interfaces.ConfigCreatedChangedItem" />
    /// <seealso cref="IM.Libraries.Model.Config.Interfaces.IParameter" />
    public abstract class Parameter : ConfigCreatedChangedItem, IParameter
    {
        #region Public Properties

        public string Key { get; set; }

        public string Value { get; set; }

        public string DataType { get; set; }

        public string Description { get; set; }

        #endregion
    }
}
