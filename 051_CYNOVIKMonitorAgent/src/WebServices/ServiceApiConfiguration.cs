/*
 * Serves the agent API calls for its action list and for exporting and importing configuration.
 * Export wraps the current environment and the settings file's text in a SettingsModel and returns
 * it as indented JSON. Import saves the given text through SaveConfiguration and, if that
 * succeeds, answers with a fresh export.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.MonitorAgent.FileFolder.Helpers;
using CYNOVIK.MonitorAgent.WebServices.Models;
using CYNOVIK.MonitorAgent.WebServices.WorkerItems;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VALRITO.Libraries.Service.Contracts;

namespace CYNOVIK.MonitorAgent.WebServices
{
    /// <summary>
    /// The rest of the agent's API: its state, its (empty) action list and the configuration
    /// export and import, which carry the same environment and settings file text as
    /// Configuration and SaveConfiguration.
    /// </summary>
    public partial class ServiceApi
    {
        private readonly string _configurationCacheKey;
        private readonly SourceManager _sourceManager;
        private readonly IServiceSettings _settings;
        private readonly WebRequestCoordinatorWorkerItem _webRequestCoordinator;
        /// <summary>
        /// The configuration form's schema, read once per ServiceApi instance as its fields
        /// initialise.
        /// </summary>
        private readonly string _schemaJson = RemoteConfigJsonHelper.GetSchema();

        /// <summary>
        /// The web service resources have no actions.
        /// </summary>
        public override ApiCollection Actions(string filter = "")
        {
            if (!IsAuthenticated())
                return Response_Unauthorized();

            // An empty, versioned collection: authenticated callers always get Ok with no items.
            return Response_Ok_WithEtag(new Collection { Version = _version, Items = new List<Item>() });
        }

        public ApiCollection ExportConfiguration()
        {
            try
            {
                if (!IsAuthenticated())
                    return Response_Unauthorized();

                // Only Environment and Settings are set, so Version and WebServices appear as null
                // in the exported JSON.
                JObject settings = JObject.FromObject(new SettingsModel { Environment = _settings.Environment, Settings = ReadFromSettingsFile() });
                return Response_Ok_WithEtag(CreateCollection_SingleOk(settings.ToString(Formatting.Indented)));
            }
            catch (Exception ex)
            {
                LogError("Failed to get export configuration", ex);
                return Response_InternalServerError("500", "Error", ex.Message);
            }
        }

        public ApiCollection ImportConfiguration(string settings)
        {
            if (!IsAuthenticated())
                return Response_Unauthorized();

            var saved = SaveConfiguration(settings);
            // A non-null Error in the save result is returned as is, so a failed import answers
            // with the save's own error rather than an export.
            if (saved.Collection.Error != null)
                return saved;
            // Export authenticates again and rereads the settings file, so the response shows what
            // the file holds after the save.
            return ExportConfiguration();
        }
    }
}
