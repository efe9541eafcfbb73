namespace CYNOVIK.Libraries.DAL.Log
{
  using Dapper;
  using System;
  using System.Data;

  using VALRITO.Libraries.Common.Data;

  using CYNOVIK.Libraries.DAL.Base;
  using CYNOVIK.Libraries.Model.Config;

  public class MessageContexts : DataAccess
  {
    public MessageContexts(string connectionString, string currentUser)
      : base(connectionString, currentUser)
    {
    }

    /// <summary>
    /// Update the message context stored for the given messageGuid
    /// </summary>
    /// <param name="context">The new message context to store</param>
    /// <param name="messageGuid">The message whose context is updated</param>
    /// <param name="logDatabase">The log database holding the message</param>
    public void Update(byte[] context, Guid messageGuid, LogDatabase logDatabase)
    {
      DynamicParameters p = new DynamicParameters();
      p.Add("@messageGuid", messageGuid);
      p.Add("@messageContext", context);
      p.Add("@domainUser", currentUser);
      // logDatabase must not be null. Its Database and Server tell the procedure which log
      // database holds the message.
      p.Add("@logDatabaseName", logDatabase.Database);
      p.Add("@logServerName", logDatabase.Server);

      base.Execute(p, "Log_MessageContext_Update");
    }

    /// <summary>
    /// Insert the message context for the given messageGuid
    /// </summary>
    /// <param name="messageGuid">The message the context belongs to</param>
    /// <param name="logDateTime">The time the message was logged</param>
    /// <param name="context">The context object for this message.</param>
    /// <param name="logAgentValueId">The ID of the agent VALUE that logged the Source of this context.</param>
    public void Insert(Guid messageGuid, DateTimeOffset logDateTime, byte[] context, long logAgentValueId)
    {
      DynamicParameters p = new DynamicParameters();
      p.Add("@messageGuid", messageGuid);
      // The type is set explicitly, so the value goes as datetimeoffset and keeps its offset.
      p.Add("@logDateTime", logDateTime, DbType.DateTimeOffset);
      p.Add("@messageContext", context);
      p.Add("@logAgentValueId", logAgentValueId);

      base.Execute(p, "Log_MessageContext_Insert");
    }
  }
}
