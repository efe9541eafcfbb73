/*
 * Builds the DataTables passed as table-valued parameters and, for metric values, reads a result
 * table back, checking row shape, null handling and byte order. The metric tests feed the bytes
 * made by MetricValuesTableType.Create to GetMetrics as a procedure result would arrive, so the
 * two must stay each other's inverse. The resource tests cover both the DataTable form and the raw
 * SQL text form.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CYNOVIK.Libraries.DAL.TableTypes;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log.MonitorSearch;
using Xunit;

namespace CYNOVIK.Libraries.DAL.Tests
{
    /// <summary>
    /// The table-valued parameters the stored procedures receive.
    /// </summary>
    public class TableTypesTests
    {
        [Fact]
        public void SearchFieldValuesOfAnEventBecomeOneRowPerValue()
        {
            var eventId = Guid.NewGuid();
            // Two ids holding three values in all should give three rows.
            var values = new Dictionary<int, HashSet<string>> { { 4, new HashSet<string> { "a", "b" } }, { 7, new HashSet<string> { "c" } } };

            var table = SearchFieldValuesTableType.Create(eventId, values);

            Assert.All(table.Rows.Cast<DataRow>(), r => Assert.Equal(eventId, r["EventId"]));
            // Joining id and value, then sorting, makes the check ignore row order: the result is
            // 4a, 4b, 7c.
            Assert.Equal(new[] { "4a", "4b", "7c" }, table.Rows.Cast<DataRow>().Select(r => r["SearchFieldID"] + (string)r["Value"]).OrderBy(s => s));
            Assert.Empty(SearchFieldValuesTableType.Create(eventId, new Dictionary<int, HashSet<string>>()).Rows);
        }

        [Fact]
        public void MetricValuesAreStoredBigEndianAndReadBackUnchanged()
        {
            var when = new DateTime(2024, 5, 1, 10, 15, 0);
            var bytes = BitConverter.GetBytes(42L);
            // The copy keeps the expected bytes fixed even if Create changed the array in place.
            var original = (byte[])bytes.Clone();
            var metric = new Metric { MetricId = 7, MetricDataType = MetricDataTypes.Int64 };
            metric.MetricValues = new Dictionary<KeyValuePair<MetricIntervalTypes, DateTime>, MetricValue>
            {
                { new KeyValuePair<MetricIntervalTypes, DateTime>(MetricIntervalTypes.Minute, when), new MetricValue { MetricIntervalType = MetricIntervalTypes.Minute, DateTime = when, Value = bytes } }
            };

            var sent = MetricValuesTableType.Create(new List<Metric> { metric });
            // The Value column holds the BitConverter bytes reversed, which is the big-endian
            // order the test name gives.
            Assert.Equal(Enumerable.Reverse(original), (byte[])sent.Rows[0]["Value"]);

            // What cnfg_MetricValues_SelectByIds returns: metric id, time, value.
            var read = new DataTable { Columns = { new DataColumn("MetricId", typeof(int)), new DataColumn("DateTime", typeof(DateTime)), new DataColumn("Value", typeof(byte[])) } };
            // The row copies the columns the selecting procedure returns: metric id, time and
            // value.
            read.Rows.Add(7, when, sent.Rows[0]["Value"]);

            // GetMetrics matches rows to metrics by MetricId and files each value under the
            // interval passed in, here Minute.
            var result = MetricValuesTableType.GetMetrics(new List<Metric> { new Metric { MetricId = 7 } }, read, MetricIntervalTypes.Minute).Single();
            // Reversing again gives the original bytes, so a value round-trips unchanged.
            Assert.Equal(original, result.MetricValues.Single().Value.Value);
        }

        [Fact]
        public void MetricValuesSentTwiceAreSentAlikeAndKeptAsGiven()
        {
            var when = new DateTime(2024, 5, 1, 10, 15, 0);
            var bytes = new byte[] { 1, 2, 3, 4 };
            var metric = new Metric { MetricId = 7, MetricDataType = MetricDataTypes.Integer };
            metric.MetricValues = new Dictionary<KeyValuePair<MetricIntervalTypes, DateTime>, MetricValue>
            {
                { new KeyValuePair<MetricIntervalTypes, DateTime>(MetricIntervalTypes.Minute, when), new MetricValue { MetricIntervalType = MetricIntervalTypes.Minute, DateTime = when, Value = bytes } }
            };

            // ToArray copies the first result so that a later call cannot alter it through a
            // shared array.
            var first = ((byte[])MetricValuesTableType.Create(new List<Metric> { metric }).Rows[0]["Value"]).ToArray();
            // Create must leave the caller's array as it was.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, bytes);

            var second = (byte[])MetricValuesTableType.Create(new List<Metric> { metric }).Rows[0]["Value"];
            // A second call must send the same bytes, so the reversal does not build up from call
            // to call.
            Assert.Equal(first, second);
        }

        [Fact]
        public void ResourcesSentForBulkSyncKeepOnlyDeviatingExpectedStatus()
        {
            var agent = new MonitorAgent { MonitorAgentId = 3 };
            // No expected status, no log text and no category, so the columns should hold DBNull,
            // an empty string and DBNull.
            var matching = new Resource { ResourceId = 1, Name = "r1", MonitorAgent = agent, StatusCode = MonitorStatusCode.ERROR };
            // A null ResourceId becomes DBNull, and the expected OK that differs from ERROR is
            // sent as its int value.
            var expected = new Resource { ResourceId = null, Name = "r2", MonitorAgent = agent, StatusCode = MonitorStatusCode.ERROR, ExpectedErrorStatusCode = MonitorStatusCode.OK, LogText = "down", Category = new Category { CategoryId = 9 } };

            var rows = ResourcesTableType.Create(new List<Resource> { matching, expected }).Rows;

            Assert.Equal(DBNull.Value, rows[0]["ExpectedStatusCode"]);
            Assert.Equal(string.Empty, rows[0]["LogText"]);
            Assert.Equal(DBNull.Value, rows[0]["CategoryId"]);
            Assert.Equal((int)MonitorStatusCode.OK, rows[1]["ExpectedStatusCode"]);
            Assert.Equal(DBNull.Value, rows[1]["ResourceId"]);
            Assert.Equal(9, rows[1]["CategoryId"]);
        }

        [Fact]
        public void SearchedResourcesAreDeclaredWithNullForMissingIds()
        {
            // CreateRaw returns SQL text that declares the table variable under the given name and
            // inserts one values row per resource.
            var sql = ResourcesIdsTableType.CreateRaw(new List<SearchResources> { new SearchResources { ResourceId = 5, MonitorAgentId = 2, ApplicationId = 9 } }, "@resources").ToString();

            Assert.Contains("DECLARE @resources [dbo].[ResourcesIdsTableType]", sql);
            // The id left unset is written as null in its place between the agent id and the
            // application id.
            Assert.Contains("insert into @resources values(5,2,null,9)", sql);
        }
    }
}
