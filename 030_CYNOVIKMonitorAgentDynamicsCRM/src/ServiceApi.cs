/*
 * Serves the agent's REST contract from one service instance, so every request shares its fields.
 * Each public operation first checks authentication; the monitor-agent operations hand out the
 * Source built by the SourceManager, list actions by category, and read, save, export or import
 * the JSON settings file. The views and downloads all go through Respond, which finds the
 * collected CRM instance by name among the SourceManager's active objects and passes it to a
 * lambda that reads the agent database and formats rows with WorkflowHelper or AuditHelper. Those
 * helpers receive _settings by reference, the same object a successful save updates before it asks
 * the request coordinator to collect at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.ServiceApi;
using CYNOVIK.MonitorAgent.DynamicsCRM.Contracts;
using CYNOVIK.MonitorAgent.DynamicsCRM.DAL.Data;
using CYNOVIK.MonitorAgent.DynamicsCRM.Helpers;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Settings;
using CYNOVIK.MonitorAgent.DynamicsCRM.WorkerItems;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VALRITO.Libraries.Service.Contracts;
using Field = VALRITO.Models.Generic.Mustache.Fields.Field;
using FieldType = VALRITO.Models.Generic.Mustache.Fields.FieldType;
using VALRITO.Models.Generic.Mustache.ViewModels;
using Action = VALRITO.Models.Generic.Mustache.Actions.Action;
using Collection_Json = CYNOVIK.Libraries.Model.Api.v2;

namespace CYNOVIK.MonitorAgent.DynamicsCRM
{
    /// <summary>
    /// The agent's REST API. The Source and every view read the agent database the request
    /// coordinator fills; a saved configuration is applied to the running settings and collected
    /// at once.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class ServiceApi : ServiceApiBase, IDynamicsCRMContract
    {
        /// <summary>
        /// Used only when the caller sends no delimiter at all (null); an empty string is passed
        /// through as given.
        /// </summary>
        private const string DefaultDelimiter = ";";

        /// <summary>
        /// Supplies the Source and the list of active CRM objects that Respond searches by name.
        /// </summary>
        private SourceManager _sourceManager;
        /// <summary>
        /// The running settings object, shared with the helpers and changed in place by
        /// SaveConfiguration.
        /// </summary>
        private ExtendedServiceSettings _settings;
        /// <summary>
        /// Asked to run a collection right after a configuration is saved.
        /// </summary>
        private RequestCoordinatorWorkerItem _requestCoordinatorWorkerItem;

        /// <summary>
        /// The ref parameters are read once: the fields keep the references held at this moment, so
        /// the caller later assigning a new object to its variable does not reach this service.
        /// </summary>
        public ServiceApi(ref SourceManager sourceManager, string version, ref ApiConnection apiConnection, string currentUser, ref IServiceSettings settings, ref RequestCoordinatorWorkerItem requestCoordinatorWorkerItem) :
            base(version, ref apiConnection, currentUser, ref settings, typeof(CYNOVIK.MonitorAgent.DynamicsCRM.ServiceApi))
        {
            _sourceManager = sourceManager;
            // An explicit cast, so settings of any other type throw InvalidCastException here and
            // the service is not built.
            _settings = (ExtendedServiceSettings)settings;
            _requestCoordinatorWorkerItem = requestCoordinatorWorkerItem;
        }

        #region Monitor agent

        /// <summary>
        /// Unlike the other operations, a failure here is logged and rethrown instead of being
        /// turned into an error response.
        /// </summary>
        public Source Source()
        {
            if (!IsAuthenticated())
            {
                return Source_Unauthorized();
            }
            try
            {
                return Source_Ok_WithEtag(_sourceManager.GetSource());
            }
            catch (Exception ex)
            {
                LogError("Failed to return source", ex);
                throw;
            }
        }

        /// <summary>
        /// Each action becomes its own Item, so a filter that matches no case gives an Ok response
        /// with an empty item list.
        /// </summary>
        public override ApiCollection Actions(string filter = "")
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }
            Collection collection = new Collection { Version = _version, Items = new List<Item>() };
            foreach (Action action in GetActions(filter))
            {
                collection.Items.Add(new Item { Data = action });
            }
            return Response_Ok_WithEtag(collection);
        }

        /// <summary>
        /// The actions of a category's resources, as the contract serves them: the history of a
        /// workflow (of each workflow category) or processing step and its CSV download, and the
        /// inactive users, their CSV download and the logins of the instance's user access resource.
        /// </summary>
        public static List<Action> GetActions(string filter)
        {
            // These Field objects are shared: the same instances appear in the field lists of
            // several actions.
            Field resourceNameField = new Field { Name = "resourceName", FieldType = FieldType.Hidden, Description = "Name of the resource" };
            Field categoryNameField = new Field { Name = "categoryName", FieldType = FieldType.Hidden, Description = "Name of the category" };
            Field applicationNameField = new Field { Name = "applicationName", FieldType = FieldType.Hidden, Description = "Name of the application" };
            Field delimiterField = new Field { Name = "delimiter", FieldType = FieldType.String, Description = "Delimiter of the CSV file" };
            Field pageField = new Field { Name = "page", FieldType = FieldType.Integer, Description = "Page to show" };

            List<Action> actions = new List<Action>();
            // The filter is compared exactly and case-sensitively with the category display names,
            // so "Processing step" needs its lower-case s, and the default empty filter, like any
            // other category, gets no actions.
            switch (filter)
            {
                case "Workflow":
                case "Dialog":
                case "Business Rule":
                case "Action":
                case "Business Process Flow":
                    // The ActionIds are constants, so each action keeps the same id on every call
                    // and across restarts.
                    actions.Add(new Action { ActionId = new Guid("5E0C1B7A-3F52-4C8E-9A4D-2B6F8E1D7C30"), DisplayName = "History", Name = "WorkflowHistory", Description = "View the workflow's history", Method = "GET", Fields = new List<Field> { resourceNameField, categoryNameField, applicationNameField } });
                    actions.Add(new Action { ActionId = new Guid("A47D2E91-6C03-4B5F-8E7A-91D3C5B2F604"), DisplayName = "Download History", Name = "WorkflowHistoryDownload", Description = "Download the workflow's history as CSV", Method = "GET", Fields = new List<Field> { resourceNameField, categoryNameField, applicationNameField, delimiterField } });
                    break;
                case "Processing step":
                    actions.Add(new Action { ActionId = new Guid("3B9F6A24-D18E-4C71-B5E2-7F04A9C6D815"), DisplayName = "History", Name = "ProcessingStepHistory", Description = "View the processing step's history", Method = "GET", Fields = new List<Field> { resourceNameField, categoryNameField, applicationNameField } });
                    actions.Add(new Action { ActionId = new Guid("C62E8D15-0A7B-4F39-9D4C-5E1B3A8F2D76"), DisplayName = "Download History", Name = "ProcessingStepHistoryDownload", Description = "Download the processing step's history as CSV", Method = "GET", Fields = new List<Field> { resourceNameField, categoryNameField, applicationNameField, delimiterField } });
                    break;
                case "Audit":
                    // The audit actions work on the whole instance, so they carry the application
                    // name but no resource or category.
                    actions.Add(new Action { ActionId = new Guid("7D41C3E8-B925-4A6F-8C0D-E3F72B5A9146"), DisplayName = "Inactive Users", Name = "InactiveUsers", Description = "View the users and their last logon", Method = "GET", Fields = new List<Field> { applicationNameField, pageField } });
                    actions.Add(new Action { ActionId = new Guid("E8B5A072-4D1C-4E93-A6F8-2C9D0B7E3A51"), DisplayName = "Download Inactive Users", Name = "InactiveUsersDownload", Description = "Download the users and their last logon as CSV", Method = "GET", Fields = new List<Field> { applicationNameField, delimiterField } });
                    actions.Add(new Action { ActionId = new Guid("19F3D6B4-8E2A-4C05-B7D1-6A4E9C2F8B37"), DisplayName = "User Logins", Name = "UserLogins", Description = "View the last seven days' logins", Method = "GET", Fields = new List<Field> { applicationNameField } });
                    break;
            }
            return actions;
        }

        /// <summary>
        /// The stored file is upgraded by RefreashToLatestVersion before it is sent, and the
        /// settings go out as compact JSON next to the schema that describes them.
        /// </summary>
        public override ApiCollection Configuration()
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }
            try
            {
                SettingsModel settingsModel = Core.RefreashToLatestVersion(ReadFromSettingsFileJson<SettingsModel>());
                RemoteConfiguration configuration = new RemoteConfiguration
                {
                    Settings = JObject.FromObject(settingsModel).ToString(Formatting.None),
                    Schema = RemoteConfigJsonHelper.GetSchema()
                };
                return Response_Ok_WithEtag(CreateCollection_SingleOk(configuration));
            }
            catch (Exception ex)
            {
                return Response_Exception(ex, "Failed to read the configuration");
            }
        }

        /// <summary>
        /// The order matters: nothing is written unless the whole model verifies, and the running
        /// settings change only after the file is written, so a failed write leaves both the
        /// running settings and the scheduled collection as they were.
        /// </summary>
        public override ApiCollection SaveConfiguration(string configuration)
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }
            try
            {
                // A body that does not parse as JSON throws here and ends in the 500 answer below,
                // not in the 400 list of errors.
                SettingsModel settingsModel = Core.RefreashToLatestVersion(JsonConvert.DeserializeObject<SettingsModel>(configuration));

                if (!VerifyConfiguration(settingsModel, out List<Collection_Json.Error> errors))
                {
                    // All errors found are returned together, so the caller can correct every
                    // field in one pass.
                    return Response_BadRequest("400", "Error in configuration", "Correct the errors and save again", errors);
                }

                WriteToSettingsFileJson<SettingsModel>(settingsModel);

                // The local copy of the reference goes by ref; if UpdateServiceSettingsFromModel
                // assigns a new object to it, _settings still holds the old one, so only changes
                // made to the shared object itself reach the running service.
                ExtendedServiceSettings settings = _settings;
                Core.UpdateServiceSettingsFromModel(ref settings, settingsModel);
                // Collects with the new settings at once instead of waiting for the next scheduled
                // run.
                _requestCoordinatorWorkerItem.RunNow();

                // Echoes the model just saved, upgraded and verified, rather than reading the file
                // back.
                return Response_Ok(CreateCollection_SingleOk(new RemoteConfiguration
                {
                    Settings = JObject.FromObject(settingsModel).ToString(Formatting.None),
                    Schema = RemoteConfigJsonHelper.GetSchema()
                }));
            }
            catch (Exception ex)
            {
                return Response_InternalServerError("500", "Error while saving settings", ex.Message, null);
            }
        }

        /// <summary>
        /// The required values, refused with the configuration schema's messages.
        /// </summary>
        private static bool VerifyConfiguration(SettingsModel settingsModel, out List<Collection_Json.Error> errors)
        {
            // Every check runs and adds its own error, so one bad request can report several
            // problems.
            errors = new List<Collection_Json.Error>();
            if (string.IsNullOrWhiteSpace(settingsModel.Environment))
            {
                errors.Add(new Collection_Json.Error { Title = "Environment", Message = "Environment is required" });
            }
            if (string.IsNullOrWhiteSpace(settingsModel.MonitorAgentConnectionString))
            {
                errors.Add(new Collection_Json.Error { Title = "Monitor Agent Database Connection String", Message = "Connection String is required" });
            }
            // A settings body without a DynamicCRMOnlines list makes this loop throw, which the
            // caller's catch answers with 500.
            foreach (DynamicsCRMObject crm in settingsModel.DynamicCRMOnlines)
            {
                if (string.IsNullOrWhiteSpace(crm.Name))
                {
                    errors.Add(new Collection_Json.Error { Title = "Name", Message = "Name is required" });
                }
                if (string.IsNullOrWhiteSpace(crm.OrganizationUri))
                {
                    // The instance's Name titles its own errors, so an entry missing both name and
                    // Uri gives a "Name" error and a Uri error with an empty title.
                    errors.Add(new Collection_Json.Error { Title = crm.Name, Message = "Uri is required" });
                }
                if (string.IsNullOrWhiteSpace(crm.Username))
                {
                    errors.Add(new Collection_Json.Error { Title = crm.Name, Message = "Username is required" });
                }
                if (string.IsNullOrWhiteSpace(crm.Password))
                {
                    errors.Add(new Collection_Json.Error { Title = crm.Name, Message = "Password is required" });
                }
            }
            // The configuration is valid only when no check added an error.
            return errors.Count == 0;
        }

        public ApiCollection ExportConfiguration()
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }
            try
            {
                // Unlike Configuration, the file is returned as stored, without the version
                // upgrade, and as indented JSON for a person to read or keep.
                SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                return Response_Ok_WithEtag(CreateCollection_SingleOk(JObject.FromObject(settingsModel).ToString(Formatting.Indented)));
            }
            catch (Exception ex)
            {
                LogError("Failed to get export configuration", ex);
                return Response_InternalServerError("500", "Error", ex.Message, null);
            }
        }

        public ApiCollection ImportConfiguration(string settings)
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }
            // Import is a save of the given text, with the same verification, file write and
            // immediate collection.
            return SaveConfiguration(settings);
        }

        #endregion

        #region Views and downloads

        /// <summary>
        /// The workflow is looked up in the stored history, not read from CRM; an unknown name
        /// throws in FindWorkflow and Respond turns that into an exception response.
        /// </summary>
        public ApiCollection WorkflowHistory(string resourceName, string categoryName, string applicationName)
        {
            return Respond(applicationName, crm =>
            {
                DbWorkflow workflow = FindWorkflow(crm, resourceName);
                return CreateCollection_MultipleOk(WorkflowHelper.ConvertHistoryToGrid(workflow, ref _settings, resourceName, crm));
            });
        }

        public ApiCollection WorkflowHistoryDownload(string resourceName, string categoryName, string applicationName, string delimiter)
        {
            return Respond(applicationName, crm =>
            {
                DbWorkflow workflow = FindWorkflow(crm, resourceName);
                // The CSV is returned as a single item, unlike the grid, which gives one item per
                // row.
                return CreateCollection_SingleOk(WorkflowHelper.ConvertHistoryToCSV(workflow, ref _settings, resourceName, crm, delimiter ?? DefaultDelimiter));
            });
        }

        public ApiCollection ProcessingStepHistory(string resourceName, string categoryName, string applicationName)
        {
            return Respond(applicationName, crm =>
            {
                // Steps are matched against the stored workflows too, see FindProcessingStep.
                DbProcessingStep step = FindProcessingStep(crm, resourceName);
                return CreateCollection_MultipleOk(WorkflowHelper.ConvertHistoryToGrid(step, ref _settings, resourceName, crm));
            });
        }

        public ApiCollection ProcessingStepHistoryDownload(string resourceName, string categoryName, string applicationName, string delimiter)
        {
            return Respond(applicationName, crm =>
            {
                DbProcessingStep step = FindProcessingStep(crm, resourceName);
                return CreateCollection_SingleOk(WorkflowHelper.ConvertHistoryToCSV(step, ref _settings, resourceName, crm, delimiter ?? DefaultDelimiter));
            });
        }

        public ApiCollection InactiveUsers(string applicationName, int page)
        {
            return Respond(applicationName, crm =>
            {
                // Pages count from 1 and hold 25 users; a page of 0 or less is shown as page 1, so
                // page=-3 gives the first 25 users.
                var rows = AuditHelper.ConvertInactiveToGrid(ref _settings, crm, out PaginationViewModel pagination, page <= 0 ? 1 : page, 25);
                Collection collection = CreateCollection_MultipleOk(rows);
                // The pager is added after the rows, so it is always the last item of the
                // collection.
                collection.Items.Add(new Item { Data = pagination });
                return collection;
            });
        }

        public ApiCollection InactiveUsersDownload(string applicationName, string delimiter)
        {
            // Not paged: the download holds every user the helper rates, with ";" as the default
            // delimiter.
            return Respond(applicationName, crm => CreateCollection_SingleOk(AuditHelper.ConvertInactiveToCSV(ref _settings, crm, delimiter ?? DefaultDelimiter)));
        }

        /// <summary>
        /// The last seven days' logons: the grid by day and user, then the bar chart by hour.
        /// </summary>
        public ApiCollection UserLogins(string applicationName)
        {
            return Respond(applicationName, crm =>
            {
                // Both the grid and the chart are built from this one list, so their counts always
                // agree.
                List<DbSystemUserAudit> logins = new SystemUsersDataAccess(_settings.MonitorAgentConnectionString).Select_ActionLast7Days(crm.DynamicsInstance);
                Collection collection = CreateCollection_MultipleOk(AuditHelper.ConvertToGrid(ref _settings, logins));
                collection.Items.Add(new Item { Data = AuditHelper.ConvertToBarIntDataSet(ref _settings, logins) });
                return collection;
            });
        }

        /// <summary>
        /// Shared path of every view: authenticate, find the instance, run the view and wrap the
        /// result, with any exception from the view logged under the application name.
        /// </summary>
        private ApiCollection Respond(string applicationName, Func<DynamicsCRMObject, Collection> view)
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }
            try
            {
                // Names compare without case, and with duplicate names the first active instance
                // wins.
                DynamicsCRMObject crm = _sourceManager._activeDynamicsCRMObjects.FirstOrDefault(c => string.Equals(c.Name, applicationName, StringComparison.OrdinalIgnoreCase));
                // An instance that is configured but not yet collected has no DynamicsInstance and
                // is answered with 404, just as an unknown name is.
                if (crm == null || crm.DynamicsInstance == null)
                {
                    return Response_NotFound("404", "Not found", string.Format("No collected Dynamics CRM instance named '{0}'", applicationName));
                }
                return Response_Ok(view(crm));
            }
            catch (Exception ex)
            {
                LogError(string.Format("Failed to answer for '{0}'", applicationName), ex);
                return Response_Exception(ex);
            }
        }

        private DbWorkflow FindWorkflow(DynamicsCRMObject crm, string resourceName)
        {
            // The history window runs back from now by the instance's HistoryTimeSpan; with 14
            // days, a request on the 20th of a month reads rows since the 6th.
            var workflows = new WorkflowDataAccess(_settings.MonitorAgentConnectionString).SelectAllWithHistory(crm.DynamicsInstance, DateTimeOffset.Now.Subtract(crm.WorkflowOptions.HistoryTimeSpan));
            // When no single workflow matches the name, GetUniqueFlow gives null and the
            // ArgumentException carries the name back to Respond.
            return WorkflowHelper.GetUniqueFlow(resourceName, workflows) ?? throw new ArgumentException(string.Format("No workflow named '{0}'", resourceName));
        }

        private DbProcessingStep FindProcessingStep(DynamicsCRMObject crm, string resourceName)
        {
            // Uses the same history window as the workflows read below, so the step and the
            // workflows it is matched against cover the same period.
            var steps = new ProcessingStepDataAccess(_settings.MonitorAgentConnectionString).SelectAllWithHistory(crm.DynamicsInstance, DateTimeOffset.Now.Subtract(crm.WorkflowOptions.HistoryTimeSpan));
            // The workflows the resources were built from, whose names a step's suffix counts.
            var workflows = new WorkflowDataAccess(_settings.MonitorAgentConnectionString).SelectAllWithEvaluatedHistory(crm.DynamicsInstance, DateTimeOffset.Now.Subtract(crm.WorkflowOptions.HistoryTimeSpan), crm.WorkflowOptions.IncludeDraft, crm.WorkflowOptions.TimeEvaluateSuspendedWaiting, crm.WorkflowOptions.TimeEvaluateReadyWaitingForResources);
            // A name that matches no unique step ends in an ArgumentException, which Respond logs
            // and answers with an exception response.
            return WorkflowHelper.GetUniqueStep(resourceName, steps, workflows) ?? throw new ArgumentException(string.Format("No processing step named '{0}'", resourceName));
        }

        #endregion
    }
}
