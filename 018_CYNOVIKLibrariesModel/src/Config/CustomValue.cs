using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// One value of a custom field or custom meta data.
    /// </summary>
    [Serializable]
    public class CustomValue : StandardItem
    {
        #region Public Properties

        public int? CustomValueId { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// A file value; ContentType is worked out from it.
        /// </summary>
        public byte[] File { get; set; }

        /// <summary>
        /// A changed file as sent by a client; it is decoded into File before it is stored.
        /// </summary>
        public string FileBase64 { get; set; }

        public bool FileChanged { get; set; }

        public string ContentType { get; set; }

        public CustomFieldType ValueType { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return CustomValueId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.CustomValue;
        }

        #endregion
    }
}
