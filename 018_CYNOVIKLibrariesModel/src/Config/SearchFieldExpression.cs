using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// How a search field value is taken from an event, with the plug-in type that runs the expression.
    /// </summary>
    [Serializable]
    public class SearchFieldExpression : ConfigCreatedChangedItem
    {
        #region Public Properties

        public int? SearchFieldExpressionId { get; set; }

        public int SearchFieldId { get; set; }

        public string Expression { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// A global expression runs for every message type, otherwise only for MessageTypes.
        /// </summary>
        public bool IsGlobal { get; set; }

        public bool SuppressWarnings { get; set; }

        public SearchFieldExpressionType SearchFieldExpressionType { get; set; }

        public List<MessageType> MessageTypes { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return SearchFieldExpressionId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.SearchFieldExpression;
        }

        #endregion
    }
}
