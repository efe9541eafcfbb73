/*
 * Serves the monitor agent's Azure Web Job operations: action lists per Web Job category, job
 * details, run history with paging, console output, output downloads, and run, start and stop
 * commands. Each handler first calls ValidateArgsAndConnection for authentication and the required
 * names, then URL-decodes its own arguments and finds the web job through the shared
 * _sourceManager. It then picks the subscription in _settings whose SubscriptionId, TenantId and
 * ResourceGroup match that job. A WebSitesManager built per call from that subscription does the
 * Azure work, and the result is wrapped in a Collection rendered by an embedded HTML template. The
 * category string decides the branch, and only "Web Job - Triggered" and "Web Job - Continuous"
 * are handled.
 */
using VALRITO.Libraries.Api;
using VALRITO.Libraries.Api.Extentions;
using VALRITO.Libraries.Common.Assemblies;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Model.Api.v2;
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.File;
using VALRITO.Models.Generic.Mustache.Actions;
using VALRITO.Models.Generic.Mustache.Fields;
using CYNOVIK.Libraries.Azure.Utils.Managers;
using CYNOVIK.Libraries.Azure.Utils.Models.WebSites.WebJobs;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.ServiceApi;
using ServiceApiBase = CYNOVIK.Libraries.ServiceApi.ServiceApiBase;
using CYNOVIK.MonitorAgent.AzureAppServices.Contracts;
using CYNOVIK.MonitorAgent.AzureAppServices.Helpers;
using CYNOVIK.MonitorAgent.AzureAppServices.Models;
using CYNOVIK.MonitorAgent.AzureAppServices.Models.Settings;
using CYNOVIK.MonitorAgent.AzureAppServices.Models.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Action = VALRITO.Models.Generic.Mustache.Actions.Action;
using Field = VALRITO.Models.Generic.Mustache.Fields.Field;

namespace CYNOVIK.MonitorAgent.AzureAppServices
{
    public partial class ServiceApi : ServiceApiBase, IAzureAppServicesWebJobsContract
    {
        /// <summary>
        /// This mask replaces every client secret before configuration is sent out.
        /// SaveConfiguration reads an incoming secret equal to this value as "keep the stored
        /// secret", so both uses depend on this exact string.
        /// </summary>
        private const string HIDDENCLIENTSECRET = "******";

        /// <summary>
        /// The constructor sets each of these cache keys to a new GUID, so cached configuration and
        /// source entries belong to one ServiceApi instance and are never found by another.
        /// </summary>
        private string _cacheKeyConfiguration;
        private string _cacheKeySource;
        private string _cacheKeyAzureSubscriptions;
        /// <summary>
        /// This is the shared lookup of known web jobs. The Run, Start and Stop handlers also set
        /// its Updating flag after a successful command.
        /// </summary>
        private SourceManager _sourceManager;
        /// <summary>
        /// These live settings hold the configured subscriptions. UpdateServiceSettingsFromModel
        /// replaces their Subscriptions list when configuration is saved, so lookups here see the
        /// new list from then on.
        /// </summary>
        private ExtendedServiceSettings _settings;

        /// <summary>
        /// Builds the action descriptors offered for a category filter. The three hidden fields and
        /// the page field are single instances shared by the Fields lists of several actions. Any
        /// filter other than the two exact, case-sensitive category strings, including empty or
        /// null, yields an empty list. Each ActionId is a fixed GUID, and History and Details use
        /// different GUIDs in the two categories.
        /// </summary>
        public static List<Action> GetActions(string filter)
        {
            var fieldResourceName = new Field() { Name = "resourceName", FieldType = FieldType.HIDDEN, Description = "Name of the resource" };
            var fieldCategory = new Field() { Name = "categoryName", FieldType = FieldType.HIDDEN, Description = "Name of the category" };
            var fieldApplicationName = new Field() { Name = "applicationName", FieldType = FieldType.HIDDEN, Description = "Name of the application" };
            var fieldPage = new Field() { Name = "page", FieldType = FieldType.NUMBER, Description = "Page to show" };

            var actions = new List<Action>();

            switch (filter)
            {
                // Continuous jobs can be started and stopped and have no Run action.
                case "Web Job - Continuous":
                    actions.Add(new Action()
                    {
                        ActionId = Guid.Parse("0F7595D3-1333-45D5-BE77-FF0F86D034D2"),
                        DisplayName = "Start",
                        Name = "StartWebJob",
                        Description = "Start the Web Job",
                        Method = "POST",
                        Fields = new List<Field>()
                        {
                            fieldResourceName,
                            fieldCategory,
                            fieldApplicationName
                        }
                    });

                    actions.Add(new Action()
                    {
                        ActionId = Guid.Parse("DBA2DDE4-7E79-4820-A017-9FA2A4F30D59"),
                        DisplayName = "Stop",
                        Name = "StopWebJob",
                        Description = "Stop the Web Job",
                        Method = "POST",
                        Fields = new List<Field>()
                        {
                            fieldResourceName,
                            fieldCategory,
                            fieldApplicationName
                        }
                    });

                    actions.Add(new Action()
                    {
                        ActionId = Guid.Parse("EA13A764-1AA1-4DD5-9D23-992489868CCB"),
                        DisplayName = "History",
                        Name = "WebJobHistory",
                        Description = "Display Web Job history",
                        Method = "GET",
                        Fields = new List<Field>() {
                            fieldResourceName,
                            fieldCategory,
                            fieldApplicationName
                        }
                    });

                    actions.Add(new Action()
                    {
                        ActionId = Guid.Parse("2DC14E7C-182A-4E47-80A3-CC4BDA764737"),
                        DisplayName = "Details",
                        Name = "WebJobDetails",
                        Description = "Display Web Job details",
                        Method = "GET",
                        Fields = new List<Field>() {
                            fieldResourceName,
                            fieldCategory,
                            fieldApplicationName
                        }
                    });

                    break;
                // Triggered jobs get Run instead of Start and Stop, and only the Run action also
                // lists the page field.
                case "Web Job - Triggered":
                    actions.Add(new Action()
                    {
                        ActionId = Guid.Parse("D8D33830-C149-444E-A196-28F2F961BD9D"),
                        DisplayName = "Run",
                        Name = "RunWebJob",
                        Description = "Run the Web Job",
                        Method = "POST",
                        Fields = new List<Field>() {
                            fieldResourceName,
                            fieldCategory,
                            fieldApplicationName,
                            fieldPage
                        }
                    });

                    actions.Add(new Action()
                    {
                        ActionId = Guid.Parse("DEE0A851-7A7E-47CE-9941-BEB7AC67B30B"),
                        DisplayName = "History",
                        Name = "WebJobHistory",
                        Description = "Display Web Job history",
                        Method = "GET",
                        Fields = new List<Field>() {
                            fieldResourceName,
                            fieldCategory,
                            fieldApplicationName
                        }
                    });

                    actions.Add(new Action()
                    {
                        ActionId = Guid.Parse("4B92B8FA-E3D6-4A9E-8A76-AB936D0880BA"),
                        DisplayName = "Details",
                        Name = "WebJobDetails",
                        Description = "Display Web Job details",
                        Method = "GET",
                        Fields = new List<Field>() {
                            fieldResourceName,
                            fieldCategory,
                            fieldApplicationName
                        }
                    });

                    break;
            }

            return actions;
        }

        /// <summary>
        /// Returns one item describing a web job plus a link to its jobs page on the site's scm
        /// host. Triggered and continuous jobs come from different manager calls. ActionType is the
        /// constant "Enabled" for triggered jobs and the job's own status for continuous ones,
        /// which the template can use to choose what to offer. Any exception becomes a 500
        /// response.
        /// </summary>
        public ApiCollection WebJobDetails(string resourceName, string categoryName, string applicationName)
        {
            try
            {
                // Validation decodes only its own copies of the arguments, so they are decoded
                // again below before use.
                var errorResponse = ValidateArgsAndConnection(resourceName, categoryName, applicationName);
                if (errorResponse != null)
                {
                    return errorResponse;
                }

                applicationName = PCLWebUtility.WebUtility.UrlDecode(applicationName ?? "");
                categoryName = PCLWebUtility.WebUtility.UrlDecode(categoryName ?? "");
                resourceName = PCLWebUtility.WebUtility.UrlDecode(resourceName ?? "");

                var collection = new Collection();
                collection.Items = new List<Item>();

                // The lookup is by decoded resource and application name, and null means the
                // source manager knows no such job.
                var webJob = _sourceManager.GetWebJob(resourceName, applicationName);
                if (webJob == null)
                {
                    return base.Response_BadRequest("1", "Input data incorrent", "The provided information does not match any of the Web Jobs for the Azure subscription specified");
                }

                // The job record carries its subscription, tenant and resource group. All three
                // must match a configured subscription, otherwise no connection can be built for
                // it.
                var subscription = _settings.Subscriptions.FirstOrDefault(s => s.SubscriptionId == webJob.subscriptionId && s.TenantId == webJob.tenantId && s.ResourceGroup == webJob.resourceGroup);
                if (subscription == null)
                {
                    return base.Response_BadRequest("1", "Input data incorrent", "The provided information does not match any of the Azure subscription specified");
                }

                // The subscription's connection manager is passed by reference, so the manager can
                // assign to it on the subscription itself.
                var manager = new WebSitesManager(ref subscription.AzureConnectionManager, subscription.SubscriptionId, subscription.ResourceGroup, subscription.SubscriptionName);

                // The category match ignores case. A category outside the two known ones falls
                // through to the 404 response at the end.
                if (string.Compare(categoryName, "Web Job - Triggered", true) == 0)
                {
                    // The manager result is cast to WebJobTriggered, and the tenant is copied onto
                    // it from the subscription.
                    var job = (WebJobTriggered)manager.GetTriggeredWebJob(webJob.webSiteName, resourceName);
                    job.tenantId = subscription.TenantId;

                    var url = string.Format("https://{0}.scm.azurewebsites.net/azurejobs/#/jobs/triggered/{1}", webJob.webSiteName, resourceName);
                    collection.Items.Add(new Item() { Data = new
                    {
                        JobInfo = job,
                        ActionType = "Enabled",
                        PortalUrl = url
                    }});

                    collection.Template = GetTemplate("WebJobDetails");

                    return base.Response_Ok(collection);
                }
                else if (string.Compare(categoryName, "Web Job - Continuous", true) == 0)
                {
                    var job = (WebJobContinuous)manager.GetContinuousWebJob(webJob.webSiteName, resourceName);
                    job.tenantId = subscription.TenantId;

                    // Same link form as for triggered jobs, but with the continuous path segment.
                    var url = string.Format("https://{0}.scm.azurewebsites.net/azurejobs/#/jobs/continuous/{1}", webJob.webSiteName, resourceName);
                    
                    collection.Items.Add(new Item() { Data = new
                    {
                        JobInfo = job,
                        ActionType = job.status,
                        PortalUrl = url
                    }});

                    collection.Template = GetTemplate("WebJobDetails");

                    return base.Response_Ok(collection);
                }
                return base.Response_NotFound("404", "Wrong Category", "The category used for this action has no implementation");
            }
            catch (Exception ex)
            {
                return base.Response_Exception(ex, "Error", "500");
            }
        }

        /// <summary>
        /// Returns run history for a triggered job as a newest-first, paged table, or the raw
        /// console text for a continuous job. Exceptions from validation, the lookups or the Azure
        /// calls are not caught in this method and reach the caller.
        /// </summary>
        public ApiCollection WebJobHistory(string resourceName, string categoryName, string applicationName, int page)
        {
            var errorResponse = ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (errorResponse != null)
            {
                return errorResponse;
            }

            applicationName = PCLWebUtility.WebUtility.UrlDecode(applicationName ?? "");
            categoryName = PCLWebUtility.WebUtility.UrlDecode(categoryName ?? "");
            resourceName = PCLWebUtility.WebUtility.UrlDecode(resourceName ?? "");
            // Pages are 1-based, and zero or negative requests fall back to the first page. A page
            // past the last one gives an empty row list because Skip runs past the end.
            if (page <= 0)
            {
                page = 1;
            }

            var collection = new Collection();
            collection.Items = new List<Item>();

            var webJob = _sourceManager.GetWebJob(resourceName, applicationName);
            if (webJob == null)
            {
                return base.Response_BadRequest("1", "Input data incorrent", "The provided information does not match any of the Web Jobs for the Azure subscription specified");
            }

            var subscription = _settings.Subscriptions.FirstOrDefault(s => s.SubscriptionId == webJob.subscriptionId && s.TenantId == webJob.tenantId && s.ResourceGroup == webJob.resourceGroup);
            if (subscription == null)
            {
                return base.Response_BadRequest("1", "Input data incorrent", "The provided information does not match any of the Azure subscription specified");
            }

            var manager = new WebSitesManager(ref subscription.AzureConnectionManager, subscription.SubscriptionId, subscription.ResourceGroup, subscription.SubscriptionName);

            if (string.Compare(categoryName, "Web Job - Triggered", true) == 0)
            {
                var history = manager.GetTriggeredWebJobHistory(webJob.webSiteName, resourceName);

                var model = new WebJobHistoryViewModel();
                model.Name = resourceName;
                model.Sort = CYNOVIK.MonitorAgent.AzureAppServices.Models.Order.DESC;

                // The page size is fixed at 25. For example, 60 runs give NumberOfPages = ceil(60
                // / 25) = 3, and page 3 skips 50 rows and takes the remaining 10, so
                // ShowingNumberOfItems is 10.
                int numberOfItemsWanted = 25;
                model.Pagination.TotalNumberOfItemsAvailable = history.Count;
                model.Pagination.NumberOfItems = numberOfItemsWanted;
                model.Pagination.Page = page;
                model.Pagination.NumberOfPages = (int)Math.Ceiling((double)history.Count / (double)numberOfItemsWanted);

                // Settings are read again from the settings file on each request, so the stored
                // values drive the date formatting.
                var settings = LoadSettings(ReadFromSettingsFile());
                // Every run is converted first, and sorting and paging happen afterwards on the
                // full list.
                foreach (var row in history)
                {
                    model.Rows.Add(new WebJobHistoryRowViewModel()
                    {
                        Name = row.id,
                        FormattedDateTime = SourceHelper.GetFormattedDateTime(settings, row.start_time.ToLocalTime(), true),
                        DateTime = row.start_time,
                        RunningTime = SourceHelper.TimeSpanToReadableString(row.duration),
                        Status = row.status,
                    });
                }
                // Rows are sorted newest first by the raw start_time, not the local display
                // string, and then the requested page is cut out. This matches the DESC value set
                // on model.Sort above.
                model.Rows = model.Rows.OrderByDescending(f => f.DateTime).Skip(numberOfItemsWanted * (page - 1)).Take(numberOfItemsWanted).ToList();
                // Page links are generated from the current page and the total page count computed
                // above.
                model.Pagination.Pages = SourceHelper.PageGeneration(page, model.Pagination.NumberOfPages);
                model.Pagination.ShowingNumberOfItems = model.Rows.Count;

                collection.Items.Add(new Item() { Data = model });

                collection.Template = GetTemplate("WebJobHistoryTriggered");

                return base.Response_Ok(collection);
            }
            else if (string.Compare(categoryName, "Web Job - Continuous", true) == 0)
            {
                // Continuous jobs have no list of runs, so the whole console text is returned
                // without paging.
                var consoleText = manager.GetContinuousWebJobConsoleText(webJob.webSiteName, resourceName);

                collection.Items.Add(new Item() { Data = new
                {
                    Name = resourceName,
                    Output = consoleText
                }});

                collection.Template = GetTemplate("WebJobHistoryContinuous");

                return base.Response_Ok(collection);
            }
            return base.Response_NotFound("404", "Wrong Category", "The category used for this action has no implementation");
        }

        /// <summary>
        /// Packs the output of every run of a triggered job into one transfer file named after the
        /// job. It makes one history call plus one output call per run, so N runs cost N + 1 Azure
        /// requests. Continuous jobs get a 500 "Wrong category" response, and any exception also
        /// becomes a 500.
        /// </summary>
        public ApiCollection DownloadAllWebJobOutput(string resourceName, string categoryName, string applicationName)
        {
            try
            {
                var errorResponse = ValidateArgsAndConnection(resourceName, categoryName, applicationName);
                if (errorResponse != null)
                {
                    return errorResponse;
                }

                applicationName = PCLWebUtility.WebUtility.UrlDecode(applicationName ?? "");
                categoryName = PCLWebUtility.WebUtility.UrlDecode(categoryName ?? "");
                resourceName = PCLWebUtility.WebUtility.UrlDecode(resourceName ?? "");

                var webJob = _sourceManager.GetWebJob(resourceName, applicationName);
                if (webJob == null)
                {
                    return base.Response_BadRequest("1", "Input data incorrent", "The provided information does not match any of the Web Jobs for the Azure subscription specified");
                }

                var subscription = _settings.Subscriptions.FirstOrDefault(s => s.SubscriptionId == webJob.subscriptionId && s.TenantId == webJob.tenantId && s.ResourceGroup == webJob.resourceGroup);
                if (subscription == null)
                {
                    return base.Response_BadRequest("1", "Input data incorrent", "The provided information does not match any of the Azure subscription specified");
                }

                var manager = new WebSitesManager(ref subscription.AzureConnectionManager, subscription.SubscriptionId, subscription.ResourceGroup, subscription.SubscriptionName);

                if (string.Compare(categoryName, "Web Job - Triggered", true) == 0)
                {
                    var settings = LoadSettings(ReadFromSettingsFile());

                    Transfer file = null;

                    var history = manager.GetTriggeredWebJobHistory(webJob.webSiteName, resourceName);
                    var files = new List<FileData>();
                    foreach (var job in history)
                    {
                        // Each run becomes one entry named by its run id and stamped with its end
                        // time.
                        var fileData = new FileData()
                        {
                            Filename = job.id,
                            Output = manager.GetTriggeredWebJobOutput(webJob.webSiteName, resourceName, job.id),
                            DateTime = job.end_time
                        };
                        files.Add(fileData);
                    }

                    // All entries are combined under the job's name into the single transfer
                    // returned to the caller.
                    file = FileHelper.GetFiles(webJob.name, files);

                    var collection = new Collection();
                    collection.Items = new List<Item>();
                    collection.Items.Add(new Item() { Data = file });

                    return base.Response_Ok(collection);
                }
                return base.Response_Exception(new Exception("Wrong category"), "Failed to download the file", "500");
            }
            catch (Exception e)
            {
                return base.Response_Exception(e, "Failed to download the file", "500");
            }
        }

        /// <summary>
        /// Returns the output of one triggered run as a file. The identifier is a run id as listed
        /// in the history and is used both to fetch the output and as the file name. Unlike the
        /// other arguments, it is not URL-decoded. Non-triggered categories and exceptions give 500
        /// responses.
        /// </summary>
        public ApiCollection DownloadWebJobOutput(string resourceName, string categoryName, string applicationName, string identifier)
        {
            try
            {
                var errorResponse = ValidateArgsAndConnection(resourceName, categoryName, applicationName);
                if (errorResponse != null)
                {
                    return errorResponse;
                }

                applicationName = PCLWebUtility.WebUtility.UrlDecode(applicationName ?? "");
                categoryName = PCLWebUtility.WebUtility.UrlDecode(categoryName ?? "");
                resourceName = PCLWebUtility.WebUtility.UrlDecode(resourceName ?? "");

                var webJob = _sourceManager.GetWebJob(resourceName, applicationName);
                if (webJob == null)
                {
                    return base.Response_BadRequest("1", "Input data incorrent", "The provided information does not match any of the Web Jobs for the Azure subscription specified");
                }

                var subscription = _settings.Subscriptions.FirstOrDefault(s => s.SubscriptionId == webJob.subscriptionId && s.TenantId == webJob.tenantId && s.ResourceGroup == webJob.resourceGroup);
                if (subscription == null)
                {
                    return base.Response_BadRequest("1", "Input data incorrent", "The provided information does not match any of the Azure subscription specified");
                }

                var manager = new WebSitesManager(ref subscription.AzureConnectionManager, subscription.SubscriptionId, subscription.ResourceGroup, subscription.SubscriptionName);

                if (string.Compare(categoryName, "Web Job - Triggered", true) == 0)
                {
                    var settings = LoadSettings(ReadFromSettingsFile());

                    Transfer file = null;

                    file = FileHelper.GetFile(manager.GetTriggeredWebJobOutput(webJob.webSiteName, resourceName, identifier), identifier);

                    var collection = new Collection();
                    collection.Items = new List<Item>();
                    collection.Items.Add(new Item() { Data = file });

                    return base.Response_Ok(collection);
                }
                return base.Response_Exception(new Exception("Wrong category"), "Failed to download the file", "500");
            }
            catch (Exception e)
            {
                return base.Response_Exception(e, "Failed to download the file", "500");
            }
        }

        /// <summary>
        /// Starts one run of a triggered job. The category is validated and decoded but not
        /// consulted, so the run call is made for whatever job the names resolve to. Exceptions are
        /// not caught in this method.
        /// </summary>
        public ApiCollection RunWebJob(string resourceName, string categoryName, string applicationName) 
        {
            var errorResponse = ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (errorResponse != null)
            {
                return errorResponse;
            }

            applicationName = PCLWebUtility.WebUtility.UrlDecode(applicationName ?? "");
            categoryName = PCLWebUtility.WebUtility.UrlDecode(categoryName ?? "");
            resourceName = PCLWebUtility.WebUtility.UrlDecode(resourceName ?? "");

            var collection = new Collection();
            collection.Items = new List<Item>();

            var webJob = _sourceManager.GetWebJob(resourceName, applicationName);
            if (webJob == null)
            {
                return base.Response_BadRequest("1", "Input data incorrent", "The provided information does not match any of the Web Job for the Azure subscription specified");
            }

            var subscription = _settings.Subscriptions.FirstOrDefault(s => s.SubscriptionId == webJob.subscriptionId && s.TenantId == webJob.tenantId && s.ResourceGroup == webJob.resourceGroup);
            if (subscription == null)
            {
                return base.Response_BadRequest("1", "Input data incorrent", "The provided information does not match any of the Azure subscription specified");
            }

            var manager = new WebSitesManager(ref subscription.AzureConnectionManager, subscription.SubscriptionId, subscription.ResourceGroup, subscription.SubscriptionName);

            // An Error object carries the title and message for both outcomes, and only the
            // template differs.
            var error = new Error();
			
            string alert;
            // On success the source manager is flagged as updating and the web-jobs work item is
            // asked to run now instead of at its next scheduled time.
            if (manager.RunTriggeredWebJob(webJob.webSiteName, resourceName, out alert, null))
            {
                _sourceManager.Updating = true;
                _settings.WorkItemWebJobs.RunNow();
                error.Title = "Success";
                error.Message = string.Format("The Web Job '{0}' is now triggerd to run", resourceName);

                collection.Items.Add(new Item() { Data = error });
                collection.Template = GetTemplate("Execute");
            }
            else
            {
                // A failed run still returns an OK response, and the failure is carried by the
                // message and the Exception template.
                error.Title = "Error";
                error.Message = string.Format("Unknown error, please check Azure Portal for more information. Web Job '{0}' could not be started", resourceName);

                collection.Items.Add(new Item() { Data = error });
                collection.Template = GetTemplate("Exception");
            }
            return base.Response_Ok(collection);
        }

        /// <summary>
        /// Starts a continuous job with the same flow and outcome handling as RunWebJob. The
        /// category is likewise not consulted.
        /// </summary>
        public ApiCollection StartWebJob(string resourceName, string categoryName, string applicationName)
        {
            var errorResponse = ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (errorResponse != null)
            {
                return errorResponse;
            }

            applicationName = PCLWebUtility.WebUtility.UrlDecode(applicationName ?? "");
            categoryName = PCLWebUtility.WebUtility.UrlDecode(categoryName ?? "");
            resourceName = PCLWebUtility.WebUtility.UrlDecode(resourceName ?? "");

            var collection = new Collection();
            collection.Items = new List<Item>();

            var webJob = _sourceManager.GetWebJob(resourceName, applicationName);
            if (webJob == null)
            {
                return base.Response_BadRequest("1", "Input data incorrent", "The provided information does not match any of the Web Job for the Azure subscription specified");
            }

            var subscription = _settings.Subscriptions.FirstOrDefault(s => s.SubscriptionId == webJob.subscriptionId && s.TenantId == webJob.tenantId && s.ResourceGroup == webJob.resourceGroup);
            if (subscription == null)
            {
                return base.Response_BadRequest("1", "Input data incorrent", "The provided information does not match any of the Azure subscription specified");
            }

            var manager = new WebSitesManager(ref subscription.AzureConnectionManager, subscription.SubscriptionId, subscription.ResourceGroup, subscription.SubscriptionName);

            var error = new Error();
            if (manager.StartContinuousWebJob(webJob.webSiteName, resourceName))
            {
                _sourceManager.Updating = true;
                _settings.WorkItemWebJobs.RunNow();
                error.Title = "Success";
                error.Message = string.Format("The Web Job '{0}' is now started", resourceName);

                collection.Items.Add(new Item() { Data = error });
                collection.Template = GetTemplate("Execute");
            }
            else
            {
                error.Title = "Error";
                error.Message = string.Format("Unknown error, please check Azure Portal for more information. Web Job '{0}' could not be started", resourceName);

                collection.Items.Add(new Item() { Data = error });
                collection.Template = GetTemplate("Exception");
            }
            return base.Response_Ok(collection);
        }

        /// <summary>
        /// Stops a continuous job and mirrors StartWebJob except for the manager call and the
        /// messages.
        /// </summary>
        public ApiCollection StopWebJob(string resourceName, string categoryName, string applicationName)
        {
            var errorResponse = ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (errorResponse != null)
            {
                return errorResponse;
            }

            applicationName = PCLWebUtility.WebUtility.UrlDecode(applicationName ?? "");
            categoryName = PCLWebUtility.WebUtility.UrlDecode(categoryName ?? "");
            resourceName = PCLWebUtility.WebUtility.UrlDecode(resourceName ?? "");
            
            var collection = new Collection();
            collection.Items = new List<Item>();

            var webJob = _sourceManager.GetWebJob(resourceName, applicationName);
            if (webJob == null)
            {
                return base.Response_BadRequest("1", "Input data incorrent", "The provided information does not match any of the Web Job for the Azure subscription specified");
            }

            var subscription = _settings.Subscriptions.FirstOrDefault(s => s.SubscriptionId == webJob.subscriptionId && s.TenantId == webJob.tenantId && s.ResourceGroup == webJob.resourceGroup);
            if (subscription == null)
            {
                return base.Response_BadRequest("1", "Input data incorrent", "The provided information does not match any of the Azure subscription specified");
            }

            var manager = new WebSitesManager(ref subscription.AzureConnectionManager, subscription.SubscriptionId, subscription.ResourceGroup, subscription.SubscriptionName);

            var error = new Error();
            if (manager.StopContinuousWebJob(webJob.webSiteName, resourceName))
            {
                _sourceManager.Updating = true;
                _settings.WorkItemWebJobs.RunNow();
                error.Title = "Success";
                error.Message = string.Format("The Web Job '{0}' is now stopped", resourceName);

                collection.Items.Add(new Item() { Data = error });
                collection.Template = GetTemplate("Execute");
            }
            else
            {
                error.Title = "Error";
                error.Message = string.Format("Unknown error, please check Azure Portal for more information. Web Job '{0}' could not be stopped", resourceName);

                collection.Items.Add(new Item() { Data = error });
                collection.Template = GetTemplate("Exception");
            }
            return base.Response_Ok(collection);
        }

        /// <summary>
        /// Loads an embedded HTML template from this assembly. The resource name is the fixed
        /// namespace prefix plus the given name, so "Execute" becomes
        /// IM.MonitorAgent.AzureAppServices.Templates.Execute.html.
        /// </summary>
        private static Template GetTemplate(string name)
        {
            var filename = string.Format("IM.MonitorAgent.AzureAppServices.Templates.{0}.html", name);

            return EmbeddedResources.GetTemplate(filename, Assembly.GetAssembly(typeof(ServiceApi)));
        }

        /// <summary>
        /// Shared precondition check for the web-job handlers. It returns an error response when
        /// the caller is not authenticated, or when the decoded resourceName or applicationName is
        /// null, empty or whitespace, and returns null when the request may proceed. Authentication
        /// is checked first, so an unauthenticated call never gets argument errors. categoryName is
        /// decoded but not checked here, and each handler decides on it itself.
        /// </summary>
        private ApiCollection ValidateArgsAndConnection(string resourceName, string categoryName, string applicationName)
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }

            applicationName = PCLWebUtility.WebUtility.UrlDecode(applicationName ?? "");
            categoryName = PCLWebUtility.WebUtility.UrlDecode(categoryName ?? "");
            resourceName = PCLWebUtility.WebUtility.UrlDecode(resourceName ?? "");

            if (string.IsNullOrWhiteSpace(resourceName))
            {
                return base.Response_BadRequest("-1", "Argument for 'resourceName' is missing.", "The name of the resource must be provided.");
            }
            if (string.IsNullOrWhiteSpace(applicationName))
            {
                return base.Response_BadRequest("-1", "Argument for 'applicationName' is missing.", "The name of the application must be provided.");
            }
            return null;
        }
    }
}
