/*
 * Declares the web operations of the SQL monitor agent service. Each operation identifies one
 * monitored item by its resource, category and application names and answers with an
 * ApiCollection. WebGet operations take their arguments from the query string under the parameter
 * names. WebInvoke POST operations use WrappedRequest, so the request body must be one object
 * whose members are named after the parameters. Most operations come as Edit and Save pairs, where
 * the Save takes the edited field values back.
 */
using CYNOVIK.Libraries.Model.Api.v2;

using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.MonitorAgent.SQL.Models.Settings;

using System.ServiceModel;
using System.ServiceModel.Web;

namespace CYNOVIK.MonitorAgent.SQL.Contracts
{
    [ServiceContract]
    public interface ISQLContract : IMonitorAgentService, IBaseContract
    {
        [OperationContract]
        [WebGet]
        ApiCollection EditStatement(string resourceName, string categoryName, string applicationName);

        /// <summary>
        /// The three name arguments locate the statement, and newDisplayName and newApplicationId
        /// carry the replacement values; commandType is an int, so callers send the numeric value
        /// of the command type.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection SaveStatement(string resourceName, string categoryName, string applicationName, string newDisplayName, int newApplicationId, int commandType, string description, string executeCommand);

        [OperationContract]
        [WebGet]
        ApiCollection NewStatement(string resourceName, string categoryName, string applicationName);


        [OperationContract]
        [WebGet]
        ApiCollection EditSizeCheck(string resourceName, string categoryName, string applicationName);

        /// <summary>
        /// Takes ints for both data and transaction log, each with a warning and an error limit,
        /// while the settings classes store these limits as longs.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection SaveSizeCheck(string resourceName, string categoryName, string applicationName, int errorSizeMB, int warningSizeMB, int transactionLogWarningSizeMB, int transactionLogErrorSizeMB, string description, int applicationId);

        [OperationContract]
        [WebGet]
        ApiCollection EditSizeCheckAzure(string resourceName, string categoryName, string applicationName);

        /// <summary>
        /// Takes a single warning and error size without the separate log limits, plus a
        /// SizeEvaluationType enum argument.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection SaveSizeCheckAzure(string resourceName, string categoryName, string applicationName, int errorSize, int warningSize, SizeEvaluationType sizeEvaluationType, string description, int applicationId);

        [OperationContract]
        [WebGet]
        ApiCollection EditSqlJob(string resourceName, string categoryName, string applicationName);

        /// <summary>
        /// The arguments match the fields of SpecificJob, whose IsValid rejects any time span
        /// string that TimeSpan.TryParse cannot read.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection SaveSqlJob(string resourceName, string categoryName, string applicationName, int applicationId, string description, string warningTimeSpan, string errorTimeSpan, int durationWarning, int durationError, bool expectedState);

        /// <summary>
        /// selectedStep arrives as a string, while SqlStartJobAtstepViewModel.SelectedStep and
        /// Step.StepNumber are ints.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection StartSqlJobAtStep(string resourceName, string categoryName, string applicationName, string selectedStep);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection StartSqlJob(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection EnableSqlJob(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection DisableSqlJob(string resourceName, string categoryName, string applicationName);

        [OperationContract]
        [WebGet]
        ApiCollection StartSqlJobSelectStep(string resourceName, string categoryName, string applicationName);

        /// <summary>
        /// page is a caller-chosen int, passed the same way as in ViewSSISExecutions and
        /// ViewSqlServerLog.
        /// </summary>
        [OperationContract]
        [WebGet]
        ApiCollection ViewSqlJobHistory(string resourceName, string categoryName, string applicationName, int page);

        [OperationContract]
        [WebGet]
        ApiCollection ViewSSISExecutions(string resourceName, string categoryName, string applicationName, int page);

        [OperationContract]
        [WebGet]
        ApiCollection EditSqlBackup(string resourceName, string categoryName, string applicationName);

        /// <summary>
        /// The arguments match the fields of SpecificBackup, whose IsValid rejects time span
        /// strings that TimeSpan.TryParse cannot read.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection SaveSqlBackup(string resourceName, string categoryName, string applicationName, int applicationId, string description, string warningTimeSpan, string errorTimeSpan);

        [OperationContract]
        [WebGet]
        ApiCollection ViewSqlServerLog(string resourceName, string categoryName, string applicationName, int page);
    }
}
