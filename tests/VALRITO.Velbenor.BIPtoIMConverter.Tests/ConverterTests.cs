/*
 * Two xUnit tests of the baseline-to-pallet conversion. The first writes a JSON baseline into a
 * zip in a fresh temporary folder, runs it through Importer, Converter and Exporter with that
 * folder as the working directory, and checks both the importer's exclusion lists and the exported
 * files. The second converts two services directly and checks how their message-flow values map to
 * directions.
 */
using System;
using System.IO;
using System.Linq;
using Ionic.Zip;
using Newtonsoft.Json.Linq;
using VALRITO.Velbenor.BIPtoIMConverter.Helpers;
using Xunit;

namespace VALRITO.Velbenor.BIPtoIMConverter.Tests
{
    public class ConverterTests
    {
        /// <summary>
        /// One landscape in which A1 consumes S1 (provided by A2) through contract C1. S2 and its
        /// provider A3 are used by no contract. I1 and I2 both use C1, but only I1 has an Aktiv
        /// status entry, while I2's description mentions Avvecklad.
        /// </summary>
        private const string Baseline = @"{ ""landscape"": [ {
  ""actors"": [
    { ""baselineId"": ""A1"", ""name"": ""Shop"", ""summary"": ""web shop"", ""description"": ""sells"" },
    { ""baselineId"": ""A2"", ""name"": ""ERP"", ""summary"": ""erp"", ""description"": ""books"" },
    { ""baselineId"": ""A3"", ""name"": ""Unused"", ""summary"": ""x"", ""description"": ""y"" } ],
  ""services"": [
    { ""baselineId"": ""S1"", ""name"": ""Orders"", ""summary"": ""orders"", ""description"": ""in"", ""providerBaselineId"": ""A2"", ""provider"": ""ERP"", ""messageFlowDirection"": ""MessageFlowRight"",
      ""customMetaData"": [ { ""name"": ""Owner"", ""type"": ""textField"", ""data"": ""Team A"" } ] },
    { ""baselineId"": ""S2"", ""name"": ""Orphan"", ""summary"": ""o"", ""description"": ""o"", ""providerBaselineId"": ""A3"", ""provider"": ""Unused"", ""messageFlowDirection"": """" } ],
  ""contracts"": [
    { ""baselineId"": ""C1"", ""name"": ""Order to ERP"", ""summary"": ""c"", ""description"": ""c"", ""providerBaselineId"": ""S1"", ""provider"": ""Orders"", ""consumerBaselineId"": ""A1"", ""consumer"": ""Shop"" } ],
  ""integrations"": [
    { ""baselineId"": ""I1"", ""name"": ""Order flow"", ""summary"": ""i"", ""description"": ""orders from the shop"", ""contracts"": [ { ""contractId"": ""C1"" } ],
      ""customMetaData"": [ { ""name"": ""Livscykelstatus"", ""type"": ""select"", ""selectValues"": [ ""Aktiv"", ""Avvecklad"" ], ""data"": ""Aktiv"" } ] },
    { ""baselineId"": ""I2"", ""name"": ""Old flow"", ""summary"": ""i"", ""description"": ""Avvecklad 2019"", ""contracts"": [ { ""contractId"": ""C1"" } ] } ]
} ] }";

        [Fact]
        public void BaselineExportZipBecomesPalletFilesWithoutRetiredOrUnusedItems()
        {
            // A new GUID-named folder per run keeps parallel or earlier runs from sharing files.
            string dir = Path.Combine(Path.GetTempPath(), "bip-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string zipPath = Path.Combine(dir, "baseline.zip");
            using (var zip = new ZipFile())
            {
                zip.AddEntry("baseline.json", Baseline);
                zip.Save(zipPath);
            }
            string before = Environment.CurrentDirectory;
            try
            {
                // The exported files are later searched for in dir, so the test expects Exporter
                // to write into the working directory.
                Environment.CurrentDirectory = dir;
                var importer = new Importer(zipPath);
                // The importer goes to the Converter as well, and Import reports the zip entry it
                // read through name.
                var pallet = new Converter(importer).Convert(importer.Import(out string name));
                new Exporter().Export(pallet);

                Assert.Equal("baseline.json", name);
                // Only I2 is expected to be dropped, leaving I1 as the single exported
                // integration.
                Assert.Equal(new[] { "I2 - Old flow" }, importer.GetExcludedIntegrationNames());
                Assert.Contains("S2 - Orphan", importer.GetExcludedOrphanServices());
                Assert.Contains("A3 - Unused", importer.GetExcludedSystems());

                string[] files = Directory.GetFiles(dir, "*_imexport_*.json").Select(Path.GetFileName).ToArray();
                // Single throws unless exactly one integration export file was written.
                string integrations = File.ReadAllText(Directory.GetFiles(dir, "*Integration*_1_imexport_*.json").Single());
                var integration = JObject.Parse(integrations).SelectToken("Data[0].Items[0]");
                Assert.Equal("I1 - Order flow", (string)integration["Name"]);
                Assert.Contains(files, f => f.Contains("System"));
                Assert.Contains(files, f => f.Contains("Service"));
            }
            finally
            {
                // The working directory is process-wide, so it is restored even when an assertion
                // fails, and then the folder is removed together with every exported file.
                Environment.CurrentDirectory = before;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void LeftAndRightMessageFlowsGiveOppositeDirections()
        {
            // Starts empty and is passed by ref, so the conversion may add to it.
            var customMetaDatas = new System.Collections.Generic.List<CYNOVIK.Libraries.Model.Config.CustomMetaData>();
            var services = new System.Collections.Generic.List<Models.Config.service>
            {
                new Models.Config.service { baselineId = "S1", name = "Orders", messageFlowDirection = "MessageFlowRight" },
                new Models.Config.service { baselineId = "S2", name = "Invoices", messageFlowDirection = "MessageFlowLeft" }
            }.ConvertToServices(ref customMetaDatas, null);

            // The assertions fix the mapping: MessageFlowRight gives ProviderToConsumer and
            // MessageFlowLeft gives ConsumerToProvider, with services keeping their input order.
            Assert.Equal(CYNOVIK.Libraries.Model.Config.Direction.ProviderToConsumer, services[0].Direction);
            Assert.Equal(CYNOVIK.Libraries.Model.Config.Direction.ConsumerToProvider, services[1].Direction);
        }
    }
}
