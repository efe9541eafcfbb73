/*
 * Checks manager behaviour that needs no reachable database: cached lookups, cache invalidation
 * per manager, metric buckets, file compression in custom values and expiry in the plain cache.
 * Each test writes into the cache that CacheManager keeps for a connection string, then builds
 * managers on that same string so their reads find those entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CYNOVIK.Libraries.Core.Helpers;
using CYNOVIK.Libraries.Model.Config;
using LazyCache;
using VALRITO.Libraries.Api.Extentions;
using VALRITO.Libraries.Common.Cache;
using Xunit;

namespace CYNOVIK.Libraries.Core.Tests
{
    public class CoreTests
    {
        // A connection string of its own per test keeps the shared caches apart; nothing listens on it.
        private static string NewConnectionString()
        {
            // The Guid database name makes each call distinct, and Connect Timeout=1 keeps any
            // attempt to open the connection short.
            return "Server=127.0.0.1,1;Database=" + Guid.NewGuid() + ";Connect Timeout=1";
        }

        private static IAppCache SharedCache(string connectionString)
        {
            // Wraps the store CacheManager holds for this connection string, so entries added here
            // are the ones a manager built on the same string reads.
            return new CachingService(CacheManager.Instance.GetCache(connectionString));
        }

        [Fact]
        public void GetByKey_is_answered_from_the_cache_every_manager_of_the_connection_string_shares()
        {
            var connectionString = NewConnectionString();
            var customer = new SystemParameter { Key = "CustomerName", Value = "Contoso" };
            // The key must match the one the manager looks up exactly, and the 15 second expiry
            // outlives the test.
            SharedCache(connectionString).Add("SystemParameterKeys_GetByKey_CustomerName", customer, DateTimeOffset.Now.AddSeconds(15));

            // Assert.Same shows that the very object put in the cache came back, because no server
            // answers this connection string.
            Assert.Same(customer, new SystemParameterManager(connectionString, "user").GetByKey("CustomerName"));
        }

        [Fact]
        public void InvalidateCache_removes_the_keys_of_its_own_manager_only()
        {
            var connectionString = NewConnectionString();
            var cache = SharedCache(connectionString);
            cache.Add("LogAgentManager_ValueId_7", "agent", DateTimeOffset.Now.AddMinutes(5));
            cache.Add("MessageTypeManager_CreateIfNotExists_Order", "type", DateTimeOffset.Now.AddMinutes(5));

            // Only keys with the LogAgentManager_ prefix should go, so the other manager's entry
            // must survive.
            new LogAgentManager(connectionString, "user").InvalidateCache();

            Assert.Null(cache.Get<string>("LogAgentManager_ValueId_7"));
            Assert.Equal("type", cache.Get<string>("MessageTypeManager_CreateIfNotExists_Order"));
        }

        [Fact]
        public void Each_event_counts_once_in_the_buckets_of_the_intervals_its_metric_is_flagged_for()
        {
            var helper = new LogPointMetricHelper(NewConnectionString(), "user");
            // CreateMetrics yields exactly one metric here, and the asserts below show that it
            // counts in the second, minute, hour and day buckets.
            var counter = helper.CreateMetrics().Single();
            var hourOnly = new Metric { MetricDataType = MetricDataTypes.Int64, MetricIntervalTypes = MetricIntervalTypes.Hour };
            var logPoint = new LogPoint { Metrics = new List<Metric> { counter, hourOnly }, LastSeen = new DateTime(2024, 5, 6, 10, 15, 42, 300) };

            helper.Add(logPoint);
            helper.Add(logPoint);

            // With a LastSeen of 10:15:42.300, the buckets cut the time to the second, minute,
            // hour and day: 10:15:42, 10:15:00, 10:00:00 and midnight.
            Assert.Equal(new[] { "10:15:42", "10:15:00", "10:00:00", "00:00:00" }.Select(TimeSpan.Parse), counter.MetricValues.Keys.Select(k => k.Value.TimeOfDay));
            // Adding the same point twice leaves every bucket at 2, held as the 8 bytes of an
            // Int64.
            Assert.All(counter.MetricValues.Values, v => Assert.Equal(2L, BitConverter.ToInt64(v.Value, 0)));
            Assert.Equal(MetricIntervalTypes.Hour, hourOnly.MetricValues.Keys.Single().Key);
        }

        [Fact]
        public void A_changed_file_is_decoded_and_stored_compressed_and_reads_back_as_sent()
        {
            var sent = Encoding.UTF8.GetBytes("<invoice/>");
            var value = new CustomValue { Value = "invoice.xml", FileChanged = true, FileBase64 = Convert.ToBase64String(sent) };
            var attachment = new CustomMetaData { DataType = CustomMetaDataType.CustomFile, CustomValues = new List<CustomValue> { value } };

            Contract contract = new Contract { CustomMetaDatas = new List<CustomMetaData> { attachment } }.CompressNewCustomValuesFileBase64();

            // 0x1f 0x8b is the gzip header, so File holds the compressed bytes and not the decoded
            // text.
            Assert.Equal(new byte[] { 0x1f, 0x8b }, value.File.Take(2));
            Assert.Equal(sent, contract.CustomMetaDatas.Single().DecompressCustomValuesFile().CustomValues.Single().File);
        }

        [Fact]
        public void A_cached_entry_lives_for_its_seconds_and_no_longer()
        {
            var key = Guid.NewGuid().ToString();
            new Cache().Add(key, "view", CachePriority.Default, 5);
            // Zero seconds expires at once even with NotRemovable priority, and separate Cache
            // instances still see each other's entries.
            new Cache().Add(key + "x", "view", CachePriority.NotRemovable, 0);

            Assert.Equal("view", new Cache().Get(key));
            Assert.Null(new Cache().Get(key + "x"));
        }
    }
}
