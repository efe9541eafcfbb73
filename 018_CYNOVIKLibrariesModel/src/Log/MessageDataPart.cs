using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Log
{
    /// <summary>
    /// Points at the message data (bodies) of an event by its message guid.
    /// </summary>
    [Serializable]
    public class MessageDataPart
    {
        #region Public Properties

        public Guid MessageGuid { get; set; }

        #endregion

        #region Public Methods

        public MessageDataPart() { }

        public MessageDataPart(Guid messageGuid)
        {
            this.MessageGuid = messageGuid;
        }

        #endregion
    }
}
