/*
 * Logs events through ExternalLogManager on the class fixture's SQL Server, then reads the tables
 * back to check what logging created: the agent, the end point, the body and context rows, and the
 * event itself. Each manager gets a new connection string from the fixture, so its cache starts
 * empty and any reuse must come from rows already stored. All tests in the class share one
 * database, so each one uses its own agent value id to keep its rows apart.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Utils;
using Xunit;

namespace CYNOVIK.Libraries.Core.Tests
{
    public class ExternalLogManagerTests : IClassFixture<SqlServerFixture>
    {
        private readonly SqlServerFixture _sql;

        public ExternalLogManagerTests(SqlServerFixture sql)
        {
            _sql = sql;
        }

        private static Event NewEvent(int agentValueId)
        {
            // Only the agent value id varies between calls; each event gets a new activity Guid.
            return new Event
            {
                LogDateTime = DateTimeOffset.Now,
                AgentSourceId = agentValueId,
                LogText = "Order received",
                EndpointName = "Orders in",
                EndpointUri = "file:///orders/in",
                EndpointDirection = 0,
                EndpointTypeId = 1,
                OriginalMessageTypeName = "Order",
                ServiceInstanceActivityId = Guid.NewGuid(),
            };
        }

        private List<SqlServer.Engine.Row> Rows(string table)
        {
            // Reads every row of a table in the Gallerel database straight from the fixture's
            // server, without the managers, so the asserts see what was actually stored.
            return _sql.Server.Read(c => c.Get("Gallerel").Table(table).Rows.ToList());
        }

        [Fact]
        public void Log_stores_agent_end_point_message_type_body_context_and_event()
        {
            // The body is handed to Log already gzip-compressed.
            var body = GZipCompressor.Compress(Encoding.UTF8.GetBytes("<order id='1'/>"));
            var context = new Dictionary<string, string> { { "ReceivePort", "Orders" } };

            var eventId = new ExternalLogManager(_sql.ConnectionString(), "tester").Log(NewEvent(101), body, context);

            // Reading the event back through LogSearchManager checks that the stored event can be
            // found by the id Log returned.
            var read = new LogSearchManager(_sql.ConnectionString(), "tester").FlowEvent(eventId.Value, new LogDatabase { LogDatabaseId = 1, Server = "127.0.0.1", Database = "Gallerel" }, 10);
            Assert.Equal("Order received", read.LogText);
            Assert.Equal("Orders in", read.EndpointName);
            var stored = Rows("Log.Events").Single(r => Equals(r.Get("EventId"), eventId));
            // The value id is compared as a long (101L), because Equals on boxed values fails when
            // the types differ.
            var agent = Rows("cnfg.LogAgents").Single(r => Equals(r.Get("LogAgentValueId"), 101L));
            // An agent that was not known before is created with a placeholder name built from its
            // value id.
            Assert.Equal("Not Set (Value Id 101)", agent.Get("Name"));
            var endPoint = Rows("cnfg.EndPoints").Single(r => Equals(r.Get("EndPointId"), stored.Get("EndPointId")));
            Assert.Equal(agent.Get("LogAgentId"), endPoint.Get("LogAgentId"));
            // Exactly one body row and one context row must share the event's message Guid.
            Assert.Single(Rows("Log.MessageData"), r => Equals(r.Get("MessageGuid"), stored.Get("MessageGuid")));
            Assert.Single(Rows("Log.MessageContext"), r => Equals(r.Get("MessageGuid"), stored.Get("MessageGuid")));
        }

        [Fact]
        public void A_second_event_for_the_same_agent_and_end_point_reuses_them()
        {
            // A null body and null context are allowed; the test only needs the agent and end
            // point rows.
            new ExternalLogManager(_sql.ConnectionString(), "tester").Log(NewEvent(202), (byte[])null, null);
            // Another connection string, so the managers' caches do not answer: the rows are read.
            new ExternalLogManager(_sql.ConnectionString(), "tester").Log(NewEvent(202), (byte[])null, null);

            var agent = Rows("cnfg.LogAgents").Single(r => Equals(r.Get("LogAgentValueId"), 202L));
            // One end point for the agent after two logs shows the second call found and reused
            // the first one's rows.
            Assert.Single(Rows("cnfg.EndPoints"), r => Equals(r.Get("LogAgentId"), agent.Get("LogAgentId")));
            // AgentSourceId is compared with an int, unlike LogAgentValueId above, to match the
            // type the column reads back as.
            Assert.Equal(2, Rows("Log.Events").Count(r => Equals(r.Get("AgentSourceId"), 202)));
        }

        [Fact]
        public void An_event_for_a_deleted_agent_restores_the_agent()
        {
            new ExternalLogManager(_sql.ConnectionString(), "tester").Log(NewEvent(404), (byte[])null, null);
            var agents = new LogAgentManager(_sql.ConnectionString(), "tester");
            // The agent is deleted after the first log, so the second log meets a deleted row.
            agents.Delete(agents.GetByLogAgentValueId(404), Guid.NewGuid());

            new ExternalLogManager(_sql.ConnectionString(), "tester").Log(NewEvent(404), (byte[])null, null);

            var agent = agents.GetByLogAgentValueId(404);
            Assert.False(agent.IsDeleted);
            // A single row after the second log shows the deleted agent was restored and not
            // created again.
            Assert.Single(Rows("cnfg.LogAgents"), r => Equals(r.Get("LogAgentValueId"), 404L));
        }
    }
}
