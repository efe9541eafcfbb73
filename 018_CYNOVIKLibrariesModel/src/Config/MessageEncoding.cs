/*
 * Describes a message encoding as a standard config item. The two overrides let generic item code
 * read its id from MessageEncodingId and its type tag as ConfigItemTypes.MessageEncoding.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// An encoding of message bodies; MessageEncodingType lists the predefined ones.
    /// </summary>
    [Serializable]
    public class MessageEncoding : StandardItem
    {
        #region Public Properties

        public int? MessageEncodingId { get; set; }

        public Guid? PluginGUID { get; set; }

        public string Version { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns MessageEncodingId, which is null until the encoding has been given an id.
        /// </summary>
        public override int? GetItemId()
        {
            return MessageEncodingId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.MessageEncoding;
        }

        #endregion
    }
}
