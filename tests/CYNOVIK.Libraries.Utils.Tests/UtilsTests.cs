/*
 * Covers the ETag, audit-log and Service Bus relay helpers. ETags must depend only on content:
 * equal replies or objects give equal tags, and a change gives a new tag. LogAuditHelper is
 * expected to stamp every log with its source, function and one shared correlation id. The relay
 * tests parse named values from a key string and take apart the SharedAccessSignature token field
 * by field.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Utils.Extensions;
using CYNOVIK.Libraries.Utils.Helpers;
using Xunit;

namespace CYNOVIK.Libraries.Utils.Tests
{
    public class UtilsTests
    {
        /// <summary>
        /// Wraps data in a one-item ApiCollection, so that two replies can differ only in the
        /// item's data.
        /// </summary>
        private static ApiCollection Collection(string data)
        {
            return new ApiCollection
            {
                Collection = new Collection { Version = "1.0", Items = new List<Item> { new Item { Data = data } } }
            };
        }

        [Fact]
        public void The_etag_of_a_reply_changes_only_when_its_content_changes()
        {
            var tag = ETagCreator.CreateETag(Collection("ok"));

            Assert.Equal(tag, ETagCreator.CreateETag(Collection("ok")));
            Assert.NotEqual(tag, ETagCreator.CreateETag(Collection("changed")));
            // A quoted base64 string of 27 characters plus one '=' is 28 characters, the encoding
            // of a 20-byte hash.
            Assert.Matches("^\"[A-Za-z0-9+/]{27}=\"$", tag);
        }

        [Fact]
        public void An_object_etag_follows_the_object_content()
        {
            var source = new List<string> { "orders" };

            // Two separate lists with the same content must give the same tag, so the tag cannot
            // depend on object identity.
            Assert.Equal(ETagCreator.CreateETag(source), ETagCreator.CreateETag(new List<string> { "orders" }));
            Assert.NotEqual(ETagCreator.CreateETag(source), ETagCreator.CreateETag(new List<string> { "invoices" }));
        }

        [Fact]
        public void A_worker_audit_carries_the_helpers_source_function_and_correlation_id()
        {
            var helper = new LogAuditHelper("Monitoring Service", "Plugin Checker Worker");

            var first = helper.CreateLog("Plugins synchronized", LogAuditStatus.Success);
            var second = helper.CreateLog("Plugin failed", LogAuditStatus.Failure, LogAuditLevel.Error);

            Assert.Equal("Monitoring Service", first.Source);
            Assert.Equal("Plugin Checker Worker", first.Function);
            Assert.Null(first.RequestSource);
            Assert.Equal("Plugins synchronized", first.Operation);
            Assert.Equal(LogAuditStatus.Success, first.LogAuditStatus);
            // With no level given, the log defaults to Information.
            Assert.Equal(LogAuditLevel.Information, first.LogAuditLevel);
            Assert.Equal(LogAuditLevel.Error, second.LogAuditLevel);
            Assert.NotEqual(Guid.Empty, first.CorrelationId);
            // Every log from one helper carries that helper's single correlation id.
            Assert.Equal(first.CorrelationId, second.CorrelationId);
            // ToString puts the correlation id in brackets before the message.
            Assert.StartsWith("[" + (Guid)helper.CorrelationId + "] Done, ", helper.ToString("Done"));
        }

        [Fact]
        public void Relay_key_values_are_read_by_name_ignoring_case()
        {
            // The SharedAccessKey value itself contains '=', so each pair must be split at its
            // first '=' only.
            var key = "SharedAccessKeyName=RootManageSharedAccessKey;SharedAccessKey=ab=c;AuthenticationKey=42";

            Assert.Equal("RootManageSharedAccessKey", key.GetServiceBusRelayAuthenticationValue("sharedaccesskeyname"));
            Assert.Equal("ab=c", key.GetServiceBusRelayAuthenticationValue("SharedAccessKey"));
            Assert.Equal("42", key.GetServiceBusRelayAuthenticationValue("AuthenticationKey"));
            // A missing name, and a null key string, both give an empty string rather than null.
            Assert.Equal(string.Empty, key.GetServiceBusRelayAuthenticationValue("Missing"));
            Assert.Equal(string.Empty, ((string)null).GetServiceBusRelayAuthenticationValue("SharedAccessKey"));
        }

        [Fact]
        public void A_relay_token_signs_the_encoded_uri_with_a_seven_day_expiry()
        {
            var token = ServiceBusRelayHelper.CreateToken("https://ns.example/agent", "Root", "secret");

            // After the prefix the token has four '&'-separated fields in the order sr, sig, se,
            // skn.
            var parts = token.Substring("SharedAccessSignature ".Length).Split('&');
            // The resource URI is URL-encoded with lower-case hex escapes.
            Assert.Equal("sr=https%3a%2f%2fns.example%2fagent", parts[0]);
            Assert.StartsWith("sig=", parts[1]);
            Assert.Equal("skn=Root", parts[3]);
            var expiry = long.Parse(parts[2].Substring(3));
            // The expiry is in Unix seconds: now plus 604800; the 60-second window allows for time
            // passing between token creation and this line.
            var weekFromNow = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + 7 * 24 * 3600;
            Assert.InRange(expiry, weekFromNow - 60, weekFromNow);
        }
    }
}
