/*
 * Tests the REST API contracts: the rules LogEvent.IsValid checks, the exact JSON a
 * RepositoryBinding serializes to and reads back from, and how LogEventJsonMessageFormatter
 * writes, reads and rejects MSMQ message bodies. NewEvent supplies a valid event to each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Messaging;
using System.Text;
using CYNOVIK.Libraries.Contracts.RestApi.Log;
using CYNOVIK.Libraries.Contracts.RestApi.Log.Context.RepositoryBinding;
using CYNOVIK.Libraries.Contracts.RestApi.Log.MsmqMessageFormatters;
using Newtonsoft.Json;
using Xunit;

namespace CYNOVIK.Libraries.Contracts.RestApi.Tests
{
    public class RestApiContractTests
    {
        /// <summary>
        /// Builds a new event on each call, so a test can change one event and still compare
        /// against a fresh one.
        /// </summary>
        private static LogEvent NewEvent()
        {
            return new LogEvent
            {
                LogAgentValueId = 1,
                EndPointName = "INBOUND.ORDERS",
                EndPointUri = @"C:\in\orders",
                EndPointDirection = LogEventEndPointDirection.Receive,
                EndPointTypeId = LogEventEndPointType.File,
                OriginalMessageTypeName = "urn:orders#Order",
                LogDateTime = new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.Zero),
                Body = Encoding.UTF8.GetBytes("<Order/>"),
                Context = new Dictionary<string, string> { { DefaultContextProperties.Filename, "order.xml" } }
            };
        }

        [Fact]
        public void ValidEventPassesAndFaultsAreListedAttributeErrorsFirst()
        {
            List<LogReceiptErrorMessage> errors;
            Assert.True(NewEvent().IsValid(out errors));
            Assert.Empty(errors);

            // Three fields are made faulty: a blank endpoint name, a 129-character user and a date
            // in 1989.
            var bad = NewEvent();
            bad.EndPointName = " ";
            bad.ProcessingUser = new string('u', 129);
            bad.LogDateTime = new DateTimeOffset(1989, 12, 31, 23, 59, 59, TimeSpan.Zero);

            Assert.False(bad.IsValid(out errors));
            // The error titles must come in exactly this order, so changing the order of the
            // checks in IsValid breaks this test.
            Assert.Equal(new[] { "EndPointName", "ProcessingUser", "LogDateTime" }, errors.Select(e => e.Title));
        }

        [Fact]
        public void RepositoryBindingIsWrittenByHandAndReadBackByDefault()
        {
            var binding = new RepositoryBinding
            {
                Name = "Orders",
                Service = new BindService
                {
                    Name = "Order intake",
                    Direction = LogEventEndPointDirection.TwoWaySend,
                    System = new BindSystem { Name = "ERP" },
                    ExternalServiceRelations = new List<BindService_ExternalRelation>(),
                    InternalServiceRelations = new List<BindService_InternalRelation> { new BindService_InternalRelation { Name = "Billing", Direction = LogEventEndPointDirection.Send } }
                }
            };

            var json = JsonConvert.SerializeObject(binding);

            // The expected text pins that an empty relation list is left out and that enums are
            // written by name.
            Assert.Equal("{\"Name\":\"Orders\",\"Service\":{\"Name\":\"Order intake\",\"Direction\":\"TwoWaySend\",\"System\":{\"Name\":\"ERP\"},"
                + "\"InternalServiceRelations\":[{\"Name\":\"Billing\",\"Direction\":\"Send\"}]}}", json);
            // The JSON read back must give the same enum value and the one internal relation.
            var read = JsonConvert.DeserializeObject<RepositoryBinding>(json);
            Assert.Equal(LogEventEndPointDirection.TwoWaySend, read.Service.Direction);
            Assert.Equal("Billing", read.Service.InternalServiceRelations.Single().Name);
        }

        [Fact]
        public void MsmqFormatterRoundTripsALogEvent()
        {
            var formatter = new LogEventJsonMessageFormatter();
            var message = new Message();

            formatter.Write(message, NewEvent());
            // Reading through a Clone checks that the copy uses the same format as the formatter
            // that wrote. Events are compared through ToJson.
            var read = (LogEvent)((LogEventJsonMessageFormatter)formatter.Clone()).Read(message);

            Assert.Equal(NewEvent().ToJson(), read.ToJson());
        }

        [Fact]
        public void MsmqFormatterRejectsWhatIsNotALogEvent()
        {
            var formatter = new LogEventJsonMessageFormatter();
            var message = new Message();

            // A new Message has no body, so CanRead is false and Read returns null instead of
            // throwing.
            Assert.False(formatter.CanRead(message));
            Assert.Null(formatter.Read(message));
            // Assert.Throws wants the exact type: invalid JSON text must throw a plain Exception,
            // while a value that is neither text nor an event throws ArgumentException.
            Assert.Throws<Exception>(() => formatter.Write(message, "{ not json"));
            Assert.Throws<ArgumentException>(() => formatter.Write(message, 42));

            // With this flag set, the invalid text is written anyway, and the failure moves to
            // Read, which names the type it expected.
            formatter.AllowWriteOfInvalidJsonString = true;
            formatter.Write(message, "{ not json");
            Assert.Equal("Invalid JSON of type LogEvent", Assert.Throws<Exception>(() => formatter.Read(message)).Message);
        }
    }
}
