/*
 * Tests the file-folder agent through its web API and through the helpers behind its file lists.
 * The fixture builds a tree under Root and sets each file's last-write time a number of minutes
 * back from now. It writes settings that name those folders as local, SFTP, FTP and NFS locations,
 * and serves one API for the whole class. Each location warns after 10 minutes and errs after 20,
 * so a folder's rating follows its oldest file. Each test instance rewrites the settings first, so
 * saves and imports from earlier tests never carry over.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.MonitorAgent.FileFolder.Contracts;
using CYNOVIK.MonitorAgent.FileFolder.Helpers;
using CYNOVIK.MonitorAgent.FileFolder.Models;
using CYNOVIK.MonitorAgent.FileFolder.Models.Settings;
using CYNOVIK.Tests.Shared;
using Newtonsoft.Json.Linq;
using VALRITO.Libraries.Service.Contracts;
using Xunit;

namespace CYNOVIK.MonitorAgent.FileFolder.Tests
{
    /// <summary>
    /// The folders, the settings and the agent's API every test shares: in each folder "new.txt"
    /// is a minute old, "old.txt" 15 minutes (warning after 10) and "stale.txt" 25 minutes (error
    /// after 20). Local folders, the same kind of folders read over SFTP (openssh-server on
    /// 127.0.0.1:9122) and FTP (vsftpd on 127.0.0.1:9121) as the user cynovikfiles, and an NFS
    /// export read through its mount folder.
    /// </summary>
    public class FileFolderAgent : IDisposable
    {
        public const string SettingsFile = "filefolder.tests.settings.json";
        public const string Root = "/tmp/cynovik-filefolder-tests";
        public readonly AgentApi Api;

        public FileFolderAgent()
        {
            // Every folder the files go into is made first; CreateDirectory does nothing for a
            // folder that already exists.
            foreach (var folder in new[] { "fresh", "warning", "error", "sftp", "ftp", "nfs/inbox", "nfs/old" })
                Directory.CreateDirectory(Path.Combine(Root, folder));
            // Ages against the 10 and 20 minute limits: 1 minute is under both, 15 passes only the
            // warning, and 25 passes the error. Fresh, Warning and Error therefore rate Ok,
            // Warning and Critical.
            Write("fresh/new.txt", 1);
            Write("warning/new.txt", 1);
            Write("warning/old.txt", 15);
            Write("error/stale.txt", 25);
            Write("sftp/new.txt", 1);
            Write("sftp/stale.txt", 25);
            Write("ftp/new.txt", 1);
            Write("ftp/old.txt", 15);
            Write("nfs/inbox/new.txt", 1);
            Write("nfs/old/stale.txt", 25);
            WriteSettings();

            // ServiceApi takes both the connection and the settings by ref, so they are held in
            // locals first.
            var url = AgentApi.FreeUrl("FileFolder");
            var connection = new ApiConnection(url, AgentApi.Key);
            IServiceSettings settings = new ExtendedServiceSettings { ServiceName = "File Folder", Environment = "Test" };
            Api = new AgentApi(url, typeof(IFileFolderContract), new ServiceApi("1.0", ref connection, "tester", ref settings));
        }

        public void WriteSettings()
        {
            // Only the local folders carry a CategoryId. "Closed port" reuses the SFTP folder on
            // port 9139, and the tests expect it to be rated Unavailable. Of all locations, only
            // "Nfs names" sets ReturnAllFileNames, and it points at the export folder that holds
            // the 25-minute file.
            File.WriteAllText(SettingsFile, new JObject
            {
                ["Environment"] = "Test",
                ["Version"] = "1.6",
                ["CultureInfo"] = "en-US",
                ["Applications"] = new JArray(new JObject { ["ApplicationId"] = 1, ["Name"] = "Files" }),
                ["Categories"] = new JArray(new JObject { ["CategoryId"] = 1, ["Name"] = "Inbound" }),
                ["Folders"] = new JArray(Location("Fresh", Root + "/fresh", "CategoryId", 1), Location("Warning", Root + "/warning", "CategoryId", 1), Location("Error", Root + "/error", "CategoryId", 1)),
                ["SSHLocations"] = new JArray(Server(Location("Sftp", Root + "/sftp"), 9122), Server(Location("Closed port", Root + "/sftp"), 9139)),
                ["FTPLocations"] = new JArray(Server(Location("Ftp", Root + "/ftp"), 9121)),
                ["NFSLocations"] = new JArray(Location("Nfs", "/srv/nfs/cynovik/inbox", "Host", "127.0.0.1", "Version", 3, "UseIdEnabled", false),
                    Location("Nfs names", "/srv/nfs/cynovik/old", "Host", "127.0.0.1", "Version", 3, "UseIdEnabled", false, "ReturnAllFileNames", true))
            }.ToString());
        }

        private static JObject Location(string name, string folder, params object[] more)
        {
            var location = new JObject
            {
                ["ApplicationId"] = 1, ["Name"] = name, ["Folder"] = folder, ["Enabled"] = true,
                ["WarningTimeSpan"] = "0.00:10:00", ["ErrorTimeSpan"] = "0.00:20:00", ["ExcludeChildFolders"] = new JArray(),
                ["TimeEvaluationType"] = 2
            };
            for (var i = 0; i < more.Length; i += 2)
                location[(string)more[i]] = JToken.FromObject(more[i + 1]);
            return location;
        }

        /// <summary>
        /// Adds the connection fields to the location in place and returns the same object, so the
        /// call nests inside the array literal.
        /// </summary>
        private static JObject Server(JObject location, int port)
        {
            location["Host"] = "127.0.0.1";
            location["Port"] = port;
            location["Username"] = "cynovikfiles";
            location["Password"] = "cynovikfiles";
            return location;
        }

        /// <summary>
        /// The text is "content of " plus the file name, which the download and content tests
        /// compare against. The last-write time is set after the write, because the write itself
        /// would reset it.
        /// </summary>
        private static void Write(string name, int minutesOld)
        {
            var path = Path.Combine(Root, name);
            File.WriteAllText(path, "content of " + Path.GetFileName(path));
            File.SetLastWriteTime(path, DateTime.Now.AddMinutes(-minutesOld));
        }

        public void Dispose()
        {
            // The API is disposed before the tree it reads is deleted.
            Api.Dispose();
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// The agent's jobs through its web API, and the file lists through the helpers the list
    /// actions call: under Mono, a list's URL-encoded paths load System.Web, which leaves the test
    /// process without its app settings for the next requests (the agent's own process keeps
    /// them).
    /// </summary>
    public class FileFolderApiTests : IClassFixture<FileFolderAgent>
    {
        private const string SettingsFile = FileFolderAgent.SettingsFile;
        private const string Root = FileFolderAgent.Root;
        private readonly AgentApi _api;

        public FileFolderApiTests(FileFolderAgent agent)
        {
            // xUnit builds a new instance for each test, so this restores the fixture's settings
            // before every test.
            agent.WriteSettings();
            _api = agent.Api;
        }

        [Fact]
        public void SourceRatesLocalFoldersByTheirOldestFile()
        {
            var resources = (JArray)_api.Get("source")["Resources"];

            Assert.Equal(ResourceStatusCode.Ok, Status(resources, "Fresh"));
            Assert.Equal(ResourceStatusCode.Warning, Status(resources, "Warning"));
            Assert.Equal(ResourceStatusCode.Critical, Status(resources, "Error"));
        }

        [Fact]
        public void SourceReadsSftpFtpAndNfsLocations()
        {
            var resources = (JArray)_api.Get("source")["Resources"];

            // Sftp holds a 25-minute file, so it is Critical. Ftp's oldest is 15 minutes, so it is
            // Warning. The NFS inbox holds only a 1-minute file, so it is Ok.
            Assert.Equal(ResourceStatusCode.Critical, Status(resources, "Sftp"));
            Assert.Equal(ResourceStatusCode.Unavailable, Status(resources, "Closed port"));
            Assert.Equal(ResourceStatusCode.Warning, Status(resources, "Ftp"));
            Assert.Equal(ResourceStatusCode.Ok, Status(resources, "Nfs"));
        }

        [Fact]
        public void NfsLocationKeepsItsTimeEvaluationAndListsTheOldFiles()
        {
            // The location reads the folder that holds the 25-minute stale.txt, and with
            // ReturnAllFileNames its LogText names that file.
            var resource = ((JArray)_api.Get("source")["Resources"]).Single(r => (string)r["Name"] == "Nfs names");

            Assert.NotEqual(ResourceStatusCode.Ok, (ResourceStatusCode)(int)resource["StatusCode"]);
            Assert.Contains("stale.txt", (string)resource["LogText"]);
        }

        [Fact]
        public void LocalFileDetailsListsTheFilesWithTheirStatus()
        {
            // With DESC, old.txt comes first. It is both the older file and the later name, so the
            // assertion holds whether the helper sorts by time or by name. files[0] is the
            // 15-minute file, hence Warning.
            var files = LocalLocationsHelper.GetFilesDetails(Settings(), "Warning", 1, 1, 25, 1, FileOrder.DESC).Files;

            Assert.Equal(new[] { "old.txt", "new.txt" }, files.Select(f => f.Name));
            Assert.Equal(ResourceStatusCode.Warning, files[0].StatusCode);
        }

        [Fact]
        public void SftpFileDetailsListsTheRemoteFiles()
        {
            var files = SshLocationsHelper.GetFilesDetails(Settings(), "Sftp", 1, 25, 1, FileOrder.DESC).Files;

            // stale.txt is again both older than new.txt and later by name.
            Assert.Equal(new[] { "stale.txt", "new.txt" }, files.Select(f => f.Name));
        }

        [Fact]
        public void FtpFileDetailsListsTheRemoteFiles()
        {
            var files = FtpLocationsHelper.GetFilesDetails(Settings(), "Ftp", 1, 25, 1, FileOrder.DESC).Files;

            Assert.Equal(new[] { "old.txt", "new.txt" }, files.Select(f => f.Name));
        }

        [Fact]
        public void FileDownloadGivesLocalSftpFtpAndNfsFilesGzipped()
        {
            // Local, SFTP and FTP files are named by full path, while the NFS file is named by its
            // path inside the export. Each call passes the category name for its kind of location.
            Assert.Equal("new.txt", Download("Fresh", "Inbound", Root + "/fresh/new.txt"));
            Assert.Equal("stale.txt", Download("Sftp", "SFTP (SSH)", Root + "/sftp/stale.txt"));
            Assert.Equal("old.txt", Download("Ftp", "FTP/FTPS", Root + "/ftp/old.txt"));
            Assert.Equal("new.txt", Download("Nfs", "NFS", "inbox/new.txt"));
        }

        [Fact]
        public void FileContentGivesTheTextOfALocationsFileOnly()
        {
            Assert.Equal("content of new.txt", (string)Data(FileContent(Root + "/fresh/new.txt"))["Content"]);

            // The path starts inside Fresh and climbs through ".." to a file that exists. It is
            // still answered with not found in location 'Fresh'.
            var refused = _api.Get(FileContent(Root + "/fresh/../warning/old.txt"))["Collection"]["Error"];
            Assert.StartsWith("Exception: 'File not found in location 'Fresh'", (string)refused["Message"]);
        }

        [Fact]
        public void LocalLocationSaveChangesTheFolder()
        {
            // The form keeps Error's names and folder and changes only the spans, to 1 and 2
            // hours. The result is read from the settings file, not from the API.
            _api.Post("LocalLocationSave", new JObject
            {
                ["resourceName"] = "Error", ["categoryName"] = "Inbound", ["applicationName"] = "Files",
                ["displayName"] = "Error", ["folder"] = Root + "/error", ["applicationId"] = 1, ["categoryId"] = 1,
                ["description"] = "", ["warningTimeSpan"] = "0.01:00:00", ["errorTimeSpan"] = "0.02:00:00", ["filter"] = "",
                ["timeEvaluationType"] = 2, ["returnAllFileNames"] = false, ["includeChildFolders"] = false, ["excludeChildFolders"] = ""
            });

            var saved = JObject.Parse(File.ReadAllText(SettingsFile))["Folders"].Single(f => (string)f["Name"] == "Error");
            Assert.Equal("0.01:00:00", (string)saved["WarningTimeSpan"]);
        }

        [Fact]
        public void SaveConfigurationRefusesABadTimeSpan()
        {
            var configuration = JObject.Parse(File.ReadAllText(SettingsFile));
            configuration["Folders"][0]["WarningTimeSpan"] = "ten minutes";

            var answer = _api.Post("SaveConfiguration", configuration.ToString());

            // Folders[0] is Fresh, the first folder WriteSettings lists, so the message names
            // 'Fresh'. The refusal arrives in an item's Data, not as a Collection error.
            Assert.Equal("The Path 'Fresh', timespan ten minutes is not a valid timespan", (string)answer["Collection"]["Items"][0]["Data"]["Message"]);
        }

        [Fact]
        public void ImportedConfigurationIsExported()
        {
            // Export returns the settings as JSON text, so they are parsed, changed and posted
            // back as text.
            var configuration = JObject.Parse((string)Data("exportconfiguration"));
            configuration["Environment"] = "Production";

            _api.Post("ImportConfiguration", configuration.ToString());

            Assert.Equal("Production", (string)JObject.Parse((string)Data("exportconfiguration"))["Environment"]);
        }

        /// <summary>
        /// Reads the first item's Data in the answer's Collection, where the operations used here
        /// put their result.
        /// </summary>
        private JToken Data(string operation)
        {
            return _api.Get(operation)["Collection"]["Items"][0]["Data"];
        }

        private string Download(string resourceName, string categoryName, string identifier)
        {
            // Each query value is escaped, so names with spaces and paths with slashes keep their
            // form in the URL.
            var transfer = Data("FileDownload?resourceName=" + Uri.EscapeDataString(resourceName) + "&categoryName=" + Uri.EscapeDataString(categoryName) + "&applicationName=Files&identifier=" + Uri.EscapeDataString(identifier));

            // Content is Base64 of gzip data. It is decoded, decompressed and compared with the
            // text Write gave the named file.
            using (var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String((string)transfer["Content"])), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip))
                Assert.Equal("content of " + transfer["Name"], reader.ReadToEnd());

            return (string)transfer["Name"];
        }

        private static string FileContent(string file)
        {
            return "FileContent?resourceName=Fresh&categoryName=Inbound&applicationName=Files&file=" + Uri.EscapeDataString(file);
        }

        private static SettingsModel Settings()
        {
            // Gives the helpers that are called directly the current settings file, including any
            // edit a test made before the call.
            return ServiceApi.LoadSettings(File.ReadAllText(SettingsFile));
        }

        private static ResourceStatusCode Status(JArray resources, string name)
        {
            // Single throws if no resource has the name, or if more than one has it.
            return (ResourceStatusCode)(int)resources.Single(r => (string)r["Name"] == name)["StatusCode"];
        }
    }
}
