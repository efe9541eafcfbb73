/*
 * Stores a message's context bytes together with its message guid, log time and log agent source
 * id. Each Save hands the values to a MessageContexts DAL object that the constructor creates once
 * from the given connection string and user.
 */
using System;

using CYNOVIK.Libraries.Core.Interfaces;
using CYNOVIK.Libraries.Model.Log;

namespace CYNOVIK.Libraries.Core
{
    public class MessageContextManager
    {
        private readonly string connectionString;
        private readonly string domainUser;

        private CYNOVIK.Libraries.DAL.Log.MessageContexts messageContextsDal;

        public MessageContextManager(string connectionString, string domainUser)
        {
            this.connectionString = connectionString;
            this.domainUser = domainUser;

            messageContextsDal = new CYNOVIK.Libraries.DAL.Log.MessageContexts(connectionString, domainUser);
        }

        public void Save(Guid messageGuid, DateTimeOffset logDateTime, byte[] messageContext, long logAgentSourceId)
        {
            messageContextsDal.Insert(messageGuid, logDateTime, messageContext, logAgentSourceId);
        }
    }
}
