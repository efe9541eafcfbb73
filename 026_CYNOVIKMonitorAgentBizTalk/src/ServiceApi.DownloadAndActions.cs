/*
 * Serves BizTalk message downloads and per-resource action menus for the monitoring service API.
 * Download reads the requested messages from the BizTalk message box through BizTalkOperations and
 * buffers each body in memory with a name and timestamp. It then gzip-compresses either the single
 * body, or a zip archive of all bodies, into one Transfer item. GetActions turns a category label
 * into a fixed list of action descriptors, and each descriptor carries the same three hidden
 * fields. The private helpers copy streams, resolve embedded HTML templates by name, and
 * URL-decode the resource, category and application names.
 */
namespace CYNOVIK.MonitorAgent.BizTalk
{
    using VALRITO.Libraries.Common;
    using VALRITO.Models.Generic;
    using CYNOVIK.Libraries.Model.Api.v2;
    using VALRITO.Models.Generic.File;
    using VALRITO.Models.Generic.Mustache;
    using VALRITO.Models.Generic.Mustache.Actions;
    using Mustache = VALRITO.Models.Generic.Mustache;
    using Action = VALRITO.Models.Generic.Mustache.Actions.Action;
    using ICSharpCode.SharpZipLib.Core;
    using ICSharpCode.SharpZipLib.Zip;
    using CYNOVIK.Libraries.Contracts.ServiceContracts;
    using CYNOVIK.Libraries.ServiceApi;
    using CYNOVIK.MonitorAgent.BizTalk.Helpers;
    using CYNOVIK.MonitorAgent.BizTalk.Models;
    using CYNOVIK.MonitorAgent.BizTalk.Models.Actions;
    using Microsoft.BizTalk.Operations;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Reflection;
    using VALRITO.Libraries.Common.Assemblies;

    /// <summary>
    /// Defines methods for accessing the service api
    /// </summary>
    public partial class ServiceApi : CYNOVIK.Libraries.ServiceApi.ServiceApiBase, Contracts.EvsaVelTalkContract
    {
        /// <summary>
        /// Returns one Item holding a Transfer with the requested message bodies, compressed, or an
        /// unauthorized or exception response. The identifier is a JSON array of instance/message
        /// pairs, and the result depends on how many bodies are found: zero, one, or several.
        /// </summary>
        public ApiCollection Download(string resourceName, string categoryName, string applicationName, string identifier)
        {
            // Authentication is checked before any parsing or BizTalk access, so an
            // unauthenticated call never touches the message box.
            if (!IsAuthenticated())
                return Response_Unauthorized();

            // An application name containing this text anywhere is replaced by an empty string
            // before it is passed on to the instance lookup.
            if (applicationName.IndexOf("Missing Application Name") > -1)
                applicationName = "";

            // Parsing happens before the try block, so a JSON error in the identifier is not
            // turned into the 500 response produced by the catch below.
            List<ServiceInstanceMessage> list = JsonConvert.DeserializeObject<List<ServiceInstanceMessage>>(identifier);

            // The collection starts with an empty Items list, and exactly one Item is added on
            // success, even when no message matched.
            Collection massages = new Collection { Items = new List<Item>() };

            try
            {
                // Only the server and database are taken from the configured connection string.
                // For example, "Data Source=SQL01;Initial Catalog=BizTalkMgmtDb" yields ("SQL01",
                // "BizTalkMgmtDb") for the operations object.
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(_settings.ConnectionString);

                // The operations object is disposed only after every body has been copied into its
                // own MemoryStream, so the collected files stay readable afterwards.
                using (BizTalkOperations operations = new BizTalkOperations(builder.DataSource, builder.InitialCatalog))
                {
                    List<FileData> fileList = new List<FileData>();
                    // Loop trough each instance
                    foreach (var item in list.GroupBy(si => si.InstanceId))
                    {
                        // Requested pairs are grouped by InstanceId, so each service instance is
                        // looked up once even when several of its messages were asked for.
                        MessageBoxServiceInstance serviceInstance = GetServiceInstance(operations, applicationName, item.Key, resourceName);

                        // Loop trouhg every message
                        foreach (object messageObj in serviceInstance.Messages)
                        {
                            // The message collection is untyped, so each entry is cast to
                            // BizTalkMessage before its id and body are read.
                            BizTalkMessage msg = messageObj as BizTalkMessage;
                            // messge has been skipped, and we have lost the msg_id, so we take the message event if we dont match the message_id
                            if (item.Any(si => si.MessageId == msg.MessageID) || item.All(si => !si.MessageId.HasValue))
                            {
                                // Context properties are read here because they feed the file name
                                // built below.
                                List<ContextProperty> contextList = InstanceHelper.GetContextFromMessage(msg);
                                using (MemoryStream body = InstanceHelper.GetBodyFromMessage(msg))
                                {
                                    // Messages without a body are silently skipped and add no
                                    // file.
                                    if (body != null)
                                    {
                                        // The body is copied into a fresh stream that outlives the
                                        // using block and is stored in FileData for compression
                                        // later.
                                        MemoryStream stream = new MemoryStream();
                                        body.CopyTo(stream);
                                        CopyTo(body, stream);
                                        // Content detection reads from the stream, so the position
                                        // is reset both before detection and after it. Later
                                        // copies then start at the first byte.
                                        stream.Position = 0;
                                        // get content type of message by reading from the stream
                                        string contentType = VALRITO.Libraries.Common.MIME.ContentType.Get(stream, true);
                                        stream.Position = 0;

                                        // The detected content type is used only to build the file
                                        // name. The response content type is chosen separately
                                        // below.
                                        fileList.Add(new FileData
                                        {
                                            Id = msg.MessageID,
                                            Name = InstanceHelper.GetPhysicalId(contextList, contentType),
                                            DateTime = msg.CreationTime,
                                            Output = stream,
                                        });
                                    }
                                }
                            }
                        }
                    }

                    byte[] file = null;
                    string filename = "file.out";
                    string encoding;
                    // Several bodies are packed as a zip archive and then gzip-compressed as a
                    // whole, under a fixed archive name and a binary content type.
                    if (fileList.Count > 1)
                    {
                        using (MemoryStream memory = new MemoryStream())
                        {
                            // The gzip stream must be disposed before memory.ToArray runs so its
                            // final block is flushed. ToArray still works on a MemoryStream that
                            // has been closed.
                            using (GZipStream zip = new GZipStream(memory, CompressionMode.Compress))
                            {
                                // MessagePackageStream returns a stream already rewound to
                                // position 0, so the copy takes the whole archive.
                                using (Stream stream = MessagePackageStream(fileList))
                                {
                                    try
                                    {
                                        CopyTo(stream, zip);
                                    }
                                    finally
                                    {
                                        // The package stream is closed even if compression throws,
                                        // before the surrounding using disposes it again.
                                        stream.Close();
                                    }
                                }
                            }

                            file = memory.ToArray();
                        }

                        filename = "im-monitoragent-biztalk-download.zip";
                        encoding = "application/octet-stream";
                    }
                    else if (fileList.Count == 1)
                    {
                        // A single body is gzip-compressed directly without a zip archive, and it
                        // keeps the name derived from its context.
                        using (MemoryStream memory = new MemoryStream())
                        {
                            using (GZipStream zip = new GZipStream(memory, CompressionMode.Compress))
                            {
                                var fileData = fileList.First();
                                // The position is rewound again so the whole body is compressed,
                                // regardless of earlier reads.
                                fileData.Output.Position = 0;
                                CopyTo(fileData.Output, zip);
                            }

                            file = memory.ToArray();
                            filename = fileList.First().Name;
                        }

                        // The single-file case always reports "text/xml", whatever type was
                        // detected for the body.
                        encoding = "text/xml";
                    }
                    else
                    {
                        // When nothing matched, an empty payload is still returned, with a
                        // placeholder name instead of an error.
                        filename = "message not found";
                        encoding = "application/octet-stream";
                        file = new byte[0];
                    }

                    // The Transfer size is the compressed byte count, not the original body
                    // length.
                    Transfer outFile = new Transfer()
                    {
                        Name = filename,
                        ContentType = encoding,
                        Size = file == null ? 0 : file.Length,
                        Content = file,
                        Format = file == null ? FileFormat.text : FileFormat.binary
                    };

                    massages.Items.Add(new Item { Data = outFile });
                }

                return Response_Ok(massages);
            }
            catch (Exception ex)
            {
                // Any failure inside the try, including BizTalk access and compression, is
                // reported with this message and the code "500".
                return Response_Exception(ex, "Failed to download the file", "500");
            }
        }

        #region private functions

        /// <summary>
        /// Writes every FileData as a zip entry named after FileData.Name and stamped with its
        /// DateTime, then returns the archive rewound to position 0. Each body is copied from its
        /// current position, which Download leaves at 0.
        /// </summary>
        static Stream MessagePackageStream(List<FileData> fileList)
        {
            MemoryStream memory = new MemoryStream();
            ZipOutputStream zip = new ZipOutputStream(memory);
            foreach (var message in fileList)
            {
                ZipEntry entry = new ZipEntry(String.Format("{0}", message.Name));
                entry.DateTime = message.DateTime;
                zip.PutNextEntry(entry);
                // Bodies are streamed into the entry through a 4096-byte buffer, so only one chunk
                // is held at a time beyond the source streams.
                StreamUtils.Copy(message.Output, zip, new byte[4096]);
                zip.CloseEntry();
            }
            // Clearing IsStreamOwner lets Close write the zip central directory without closing
            // the MemoryStream that is returned.
            zip.IsStreamOwner = false;
            zip.Close();
            // Rewinding is required so callers read the archive from its first byte instead of
            // from its end.
            memory.Position = 0;
            return memory;
        }

        /// <summary>
        /// Copies the contents of input stream to output stream
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dest"></param>
        private static void CopyTo(Stream src, Stream dest)
        {
            // The fixed 4096-byte buffer limits memory per copy. Reading starts at the source's
            // current position, and no rewind is done here.
            byte[] bytes = new byte[4096];

            int cnt;

            // Read returning 0 marks the end of the source. Each write uses cnt because the last
            // read can be partial. For example, 10000 bytes copy as 4096, 4096 and then 1808.
            while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
            {
                dest.Write(bytes, 0, cnt);
            }
        }

        /// <summary>
        /// Maps a category label to its fixed action descriptors. The match is exact and
        /// case-sensitive, and an unknown label returns an empty list. Every action in one call
        /// shares the same three Field instances, so changing one field changes it for all of them.
        /// </summary>
        public static List<Action> GetActions(string filter, ExtendedServiceSettings _settings)
        {
            // The three fields are hidden, so callers get them as carried parameters rather than
            // visible inputs.
            Mustache.Fields.Field resourceName = new Mustache.Fields.Field { Name = "resourceName", FieldType = Mustache.Fields.FieldType.hidden, Description = "Name of the resource" };
            Mustache.Fields.Field categoryName = new Mustache.Fields.Field { Name = "categoryName", FieldType = Mustache.Fields.FieldType.hidden, Description = "Name of the category" };
            Mustache.Fields.Field applicationName = new Mustache.Fields.Field { Name = "applicationName", FieldType = Mustache.Fields.FieldType.hidden, Description = "Name of the application" };

            List<Action> list = new List<Action>();
            // Each category uses its own ActionIds, so actions with the same Name, such as Start,
            // still have distinct ids across categories.
            switch (filter)
            {
                case "Host Instance":
                    list.Add(new Action { ActionId = Guid.Parse("4732f65d-5420-462c-8267-0c9ecacbdb5e"), DisplayName = "Start", Name = "Start", Description = "Start the resource", Method = "POST", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    list.Add(new Action { ActionId = Guid.Parse("71374979-81fa-47a2-a1f5-cf990129a565"), DisplayName = "Stop", Name = "Stop", Description = "Stop the resource", Method = "POST", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    list.Add(new Action { ActionId = Guid.Parse("abf00286-f062-40aa-af3e-5e4a3e377120"), DisplayName = "Details", Name = "Details", Description = "Display additional information about selected resource", Method = "GET", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    // Host instances also offer a group-level view, exposed under the Name
                    // BizTalkGroupInformation.
                    list.Add(new Action { ActionId = Guid.Parse("C2F13E9A-C3E4-4B16-BD17-2EFF67C7CD64"), DisplayName = "Group", Name = "BizTalkGroupInformation", Description = "Display additional information about BizTalk Group", Method = "GET", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    break;
                case "Send Port":
                    list.Add(new Action { ActionId = Guid.Parse("9a28fcfd-6e35-48cb-b40d-36edada57afd"), DisplayName = "Start", Name = "Start", Description = "Start the resource", Method = "POST", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    list.Add(new Action { ActionId = Guid.Parse("8bed3b5a-f6f6-43de-9f8b-fb2fe2180141"), DisplayName = "Stop", Name = "Stop", Description = "Stop the resource", Method = "POST", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    list.Add(new Action { ActionId = Guid.Parse("c44f0a29-2623-4822-9090-079f59144e65"), DisplayName = "Enlist", Name = "Enlist", Description = "Enlist the resource", Method = "POST", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    list.Add(new Action { ActionId = Guid.Parse("b44fd2c1-5957-4371-a10b-1c6280b749be"), DisplayName = "Unenlist", Name = "Unenlist", Description = "Unenlist the resource", Method = "POST", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    list.Add(new Action { ActionId = Guid.Parse("ac12ac40-273a-4c48-abc5-67bdf32d1ebc"), DisplayName = "Details", Name = "Details", Description = "Display additional information about selected resource", Method = "GET", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    // Send ports get both Details and Tracking, and Tracking edits tracking for
                    // the port itself.
                    list.Add(new Action { ActionId = Guid.Parse("ac12ac40-1732-4c48-abc5-67bdf32d1ebc"), DisplayName = "Tracking", Name = "Tracking", Description = "Edit tracking for the selected resource", Method = "GET", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });

                    break;
                case "Send Port Group":
                    list.Add(new Action { ActionId = Guid.Parse("4409fe79-0c88-4efc-8749-c071220d6591"), DisplayName = "Start", Name = "Start", Description = "Start the resource", Method = "POST", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    list.Add(new Action { ActionId = Guid.Parse("0b79a4e2-d873-4385-a91c-1628bb439d25"), DisplayName = "Stop", Name = "Stop", Description = "Stop the resource", Method = "POST", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    list.Add(new Action { ActionId = Guid.Parse("aa36c22a-f024-4d82-a76d-83fb499fb866"), DisplayName = "Enlist", Name = "Enlist", Description = "Enlist the resource", Method = "POST", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    list.Add(new Action { ActionId = Guid.Parse("cb1bcb59-6823-4216-a148-fe46aa4883de"), DisplayName = "Unenlist", Name = "Unenlist", Description = "Unenlist the resource", Method = "POST", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    list.Add(new Action { ActionId = Guid.Parse("25c93db6-0e30-4538-9c38-ef61305951ff"), DisplayName = "Details", Name = "Details", Description = "Display additional information about selected resource", Method = "GET", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    break;
                case "Orchestration":
                    list.Add(new Action { ActionId = Guid.Parse("1675f9ad-01e6-42c8-8ba9-be1b9e41d6b4"), DisplayName = "Start", Name = "Start", Description = "Start the resource", Method = "POST", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    list.Add(new Action { ActionId = Guid.Parse("7f7cce6a-4414-4b78-b8cb-5af6d58d10a9"), DisplayName = "Stop", Name = "Stop", Description = "Stop the resource", Method = "POST", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    list.Add(new Action { ActionId = Guid.Parse("9d93f08f-e79f-419b-82ed-dc5bbdc60644"), DisplayName = "Enlist", Name = "Enlist", Description = "Enlist the resource", Method = "POST", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    list.Add(new Action { ActionId = Guid.Parse("fef7cd20-50cb-4c9b-b0a2-0dafde32153e"), DisplayName = "Unenlist", Name = "Unenlist", Description = "Unenlist the resource", Method = "POST", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    list.Add(new Action { ActionId = Guid.Parse("4aba7022-10e8-4574-ba53-e03db6d16f13"), DisplayName = "Details", Name = "Details", Description = "Display additional information about selected resource", Method = "GET", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    break;
                case "Receive Location":
                    list.Add(new Action { ActionId = Guid.Parse("ed93ec76-6af2-4c72-9177-9e69f9560138"), DisplayName = "Enable", Name = "Enable", Description = "Enable the resource", Method = "POST", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    list.Add(new Action { ActionId = Guid.Parse("e411c219-7c73-4480-a692-ff625469a5ac"), DisplayName = "Disable", Name = "Disable", Description = "Disable the resource", Method = "POST", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    list.Add(new Action { ActionId = Guid.Parse("a17f384f-6927-445a-afcf-d4cb9647b51e"), DisplayName = "Details", Name = "Details", Description = "Display additional information about selected resource", Method = "GET", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    // For receive locations, Tracking applies to the owning receive port, not to
                    // the location itself.
                    list.Add(new Action { ActionId = Guid.Parse("ac12ac40-9999-4c48-abc5-67bdf32d1ebc"), DisplayName = "Tracking", Name = "Tracking", Description = "Edit tracking for the receive port of the selected resource", Method = "GET", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });

                    break;
                // The two port-specific labels share the generic list of the non-resumable case,
                // so all three labels return identical actions.
                case "Suspended instance(s) (not resumable) - Send Port":
                case "Suspended instance(s) (not resumable) - Receive Port":
                case "Suspended instance(s) (not resumable)":
                    list.Add(new Action { ActionId = Guid.Parse("57897270-8241-1111-A359-A7302724F52C"), DisplayName = "Manage suspended instances", Name = "SuspendedInstances", Description = "Get a paginated list of suspended messages for selected BizTalk application", Method = "GET", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });

                    // The history action is offered only when the agent's own database is enabled
                    // in the settings.
                    if (_settings.UseMonitorAgentDatabase)
                    {
                        list.Add(new Action { ActionId = Guid.Parse("E6C213AB-8919-4850-A092-985DBD0833C2"), DisplayName = "Suspended instances history", Name = "SuspendedInstancesHistory", Description = "View suspended instances history", Method = "GET", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    }

                    // Non-resumable instances can be terminated in bulk but not resumed, unlike
                    // the resumable list below.
                    list.Add(new Action { ActionId = Guid.Parse("fd6d00cd-927f-1234-be10-8c74d7571901"), DisplayName = "Terminate all", Name = "TerminateAllInstances", Description = "Terminate all suspended instances for selected BizTalk application.", Method = "POST", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    list.Add(new Action { ActionId = Guid.Parse("fd6d00cd-927f-0101-bebe-8c74d7571901"), DisplayName = "Edit thresholds", Name = "Edit", Description = "Edit threshold configuration for BizTalk application.", Method = "GET", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    break;

                case "Suspended instance(s) (resumable) - Send Port":
                case "Suspended instance(s) (resumable) - Receive Port":
                // The resumable labels share one list, which adds ResumeAllInstances next to
                // TerminateAllInstances.
                case "Suspended instance(s) (resumable)":
                    list.Add(new Action { ActionId = Guid.Parse("57897270-8241-4286-A359-A7302724F52C"), DisplayName = "Manage suspended instances", Name = "SuspendedInstances", Description = "Get a paginated list of suspended messages for selected BizTalk application", Method = "GET", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });

                    if (_settings.UseMonitorAgentDatabase)
                    {
                        list.Add(new Action { ActionId = Guid.Parse("7CF5A586-D6A8-4260-A42D-3D5FA4045EA3"), DisplayName = "Suspended instances history", Name = "SuspendedInstancesHistory", Description = "View suspended instances history", Method = "GET", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    }

                    list.Add(new Action { ActionId = Guid.Parse("fd6d00cd-927f-4553-be10-8c74d7571901"), DisplayName = "Terminate all", Name = "TerminateAllInstances", Description = "Terminate all suspended instances for selected BizTalk application", Method = "POST", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    list.Add(new Action { ActionId = Guid.Parse("84e2c577-4b2b-4741-bcaf-ccf57635fc61"), DisplayName = "Resume all", Name = "ResumeAllInstances", Description = "Resume all suspended instances for selected BizTalk application", Method = "POST", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    list.Add(new Action { ActionId = Guid.Parse("fd6d00cd-927f-0202-bebe-8c74d7571901"), DisplayName = "Edit thresholds", Name = "Edit", Description = "Edit threshold configuration for BizTalk application", Method = "GET", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    break;

                case "Health Check":
                    list.Add(new Action { ActionId = Guid.Parse("84e2c577-7309-4741-bcaf-ccf57635fc61"), DisplayName = "Details", Name = "Details", Description = "Display health check details.", Method = "GET", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    break;

                case "Tracking":
                    list.Add(new Action { ActionId = Guid.Parse("2F72BE80-E7A7-44E7-AFE5-7FDDA66DF376"), DisplayName = "List", Name = "List", Description = "Lists desired tracking settings.", Method = "GET", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });

                    break;

                case "Active instance(s)":
                    // Active instances expose only threshold editing, and no start, stop or
                    // terminate actions.
                    list.Add(new Action { ActionId = Guid.Parse("fd6d00cd-927f-0303-eeee-8c74d7571901"), DisplayName = "Edit thresholds", Name = "Edit", Description = "Edit threshold configuration for BizTalk application.", Method = "GET", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    break;

                // The four pipeline actions all use POST because each one changes tracking state.
                // Separate Names distinguish normal and full tracking.
                case "Pipeline":
                    list.Add(new Action { ActionId = Guid.Parse("0B3525E3-2C19-46CC-BF15-97F212A0EC70"), DisplayName = "Enable Tracking", Name = "Enable", Description = "Enable tracking for the pipeline", Method = "POST", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    list.Add(new Action { ActionId = Guid.Parse("0B3525E3-2C19-46CC-BF15-97F212A0EC71"), DisplayName = "Enable Full Tracking", Name = "EnableFull", Description = "Enable full tracking for the pipeline", Method = "POST", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    list.Add(new Action { ActionId = Guid.Parse("DE5E442C-A9C7-4321-A837-8C3F282F5133"), DisplayName = "Disable Tracking", Name = "Disable", Description = "Disable tracking for the pipeline", Method = "POST", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });
                    list.Add(new Action { ActionId = Guid.Parse("DE5E442C-A9C7-4321-A837-8C3F282F5134"), DisplayName = "Disable Full Tracking", Name = "DisableFull", Description = "Disable tracking for the pipeline", Method = "POST", Fields = new List<Mustache.Fields.Field> { resourceName, categoryName, applicationName } });

                    break;
            }

            return list;
        }

        /// <summary>
        /// Builds the embedded resource name from the given name and loads it from this assembly.
        /// For example, "Details" becomes "IM.MonitorAgent.BizTalk.Templates.Details.html".
        /// </summary>
        private static Template GetTemplate(string name)
        {
            return EmbeddedResources.GetTemplate(String.Format("IM.MonitorAgent.BizTalk.Templates.{0}.html", name), Assembly.GetAssembly(typeof(ServiceApi)));
        }

        /// <summary>
        /// Applies the same naming pattern to every name, keeps the given order, and passes the
        /// whole list to one EmbeddedResources call that returns a single Template.
        /// </summary>
        private static Template GetTemplates(List<string> names)
        {
            return EmbeddedResources.GetTemplates(names.Select(n => String.Format("IM.MonitorAgent.BizTalk.Templates.{0}.html", n)).ToList(), Assembly.GetAssembly(typeof(ServiceApi)));
        }

        /// <summary>
        /// This method is used to do predefined url encoding that will work with biztalk
        /// We no longer support parameters to come as def, we are only using path to construct method calls
        /// </summary>
        /// <param name="resourceName"></param>
        /// <param name="categoryName"></param>
        /// <param name="applicationName"></param>
        private void StandardUrlEncoded(ref string resourceName, ref string categoryName, ref string applicationName)
        {
            // The three names are decoded in place through ref, so the caller's variables hold the
            // decoded values afterwards. A null name becomes an empty string.
            resourceName = UrlEncodedToString(resourceName);
            categoryName = UrlEncodedToString(categoryName);
            applicationName = UrlEncodedToString(applicationName);
        }

        /// <summary>
        /// Decodes a url encoded string
        /// </summary>
        /// <param name="encodedString"></param>
        /// <returns></returns>
        internal static string UrlEncodedToString(string encodedString)
        {
            // Null input returns an empty string instead of throwing, so callers can pass absent
            // path segments directly.
            if (encodedString == null)
            {
                return String.Empty;
            }

            // Percent-escapes are decoded, so "Send%20Port" becomes "Send Port".
            return PCLWebUtility.WebUtility.UrlDecode(encodedString);
        }

        #endregion
    }
}
