/*
 * Configuration item that pairs a template text with its template type and the message types it
 * applies to, with StylesheetId as its id.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A template (XSLT or Liquid) that renders message bodies of its message types.
    /// </summary>
    [Serializable]
    public class Stylesheet : StandardItem
    {
        #region Public Properties

        public int? StylesheetId { get; set; }

        public string Template { get; set; }

        /// <summary>
        /// Says how Template is to be read; nothing here checks that the Template text fits this
        /// type or that MessageTypes is set.
        /// </summary>
        public StylesheetTemplateType TemplateType { get; set; }

        public List<MessageType> MessageTypes { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return StylesheetId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.Stylesheet;
        }

        #endregion
    }
}
