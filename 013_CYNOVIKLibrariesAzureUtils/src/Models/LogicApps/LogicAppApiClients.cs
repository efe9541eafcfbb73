/*
 * Data classes for Logic App workflows, their runs and the operations within runs. The internal
 * classes ending in ApiResult hold response data as received, with list wrappers that pair a value
 * list with a nextLink string for further pages. The public classes LogicApp, LogicAppRun and
 * LogicAppOperation hold the shape handed to callers, nesting runs under a workflow and operations
 * under a run. LogicAppApiResult.ConvertToLogicApp maps a workflow result into a LogicApp, adding
 * subscription and resource group details the result does not carry itself.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Azure.Utils.Models.LogicApps
{
  /// <summary>
  /// Entries of LogicAppOperationPropertiesApiResult.repetitionIndexes, each pairing a scope name
  /// with an item index.
  /// </summary>
  public class LogicAppRepetitionIndexApiResult
  {
    public string scopeName { set; get; }
    public int itemIndex { set; get; }
  }

  class LogicAppRunPropertiesResponseApiResult
  {
    public string name { set; get; }
    public InputOutputLink outputsLink { set; get; }
    public DateTime? startTime { set; get; }
    public DateTime? endTime { set; get; }
    public LogicAppOperationCorrelation correlation { set; get; }
    public string status { set; get; }
    public string code { set; get; }
  }

  class LogicAppsApiResult
  {
    public List<LogicAppApiResult> value { set; get; }
  }

  class ContentHash
  {
    public string algorithm { set; get; }
    public string value { set; get; }
  }

  [Serializable]
  class LogicAppApiResult
  {
    public string id { set; get; }
    public string name { set; get; }
    public string type { set; get; }
    public string location { set; get; }
    public LogicAppPropertiesApiResult properties { set; get; }

    /// <summary>
    /// Copies identity fields straight across and takes subscription and resource group from the
    /// caller. tenantId, lastRun and runs are left unset, so they stay null. Example: a call with
    /// resourceGroup "rg1" also makes resourceGroupName return "rg1".
    /// </summary>
    internal LogicApp ConvertToLogicApp(string subscriptionId, string subscriptionName, string resourceGroup)
    {
      LogicApp logicApp = new LogicApp();
      logicApp.name = name;
      logicApp.id = id;
      logicApp.type = type;
      logicApp.location = location;
      logicApp.resourceGroup = resourceGroup;
      logicApp.subscriptionId = subscriptionId;
      logicApp.subscriptionName = subscriptionName;

      // Without this guard a result lacking properties would throw NullReferenceException; with
      // it, state and accessEndpoint stay null and both times keep default(DateTime), which cannot
      // be told apart from a real value.
      if (properties != null)
      {
        logicApp.state = properties.state;
        logicApp.accessEndpoint = properties.accessEndpoint;
        logicApp.changedTime = properties.changedTime;
        logicApp.createdTime = properties.createdTime;
      }

      return logicApp;
    }

  }

  [Serializable]
  public class LogicApp
  {
    public string id { set; get; }
    public string name { set; get; }
    public string type { set; get; }
    public string location { set; get; }
    public string state { set; get; }
    public string resourceGroup { set; get; }

    /// <summary>
    /// Read-only alias with no storage of its own, so it always equals resourceGroup.
    /// </summary>
    public string resourceGroupName
    {
      get { return resourceGroup; }
    }

    public string subscriptionName { set; get; }
    public string subscriptionId { set; get; }
    public string tenantId { set; get; }
    public string accessEndpoint { set; get; }
    public DateTime createdTime { set; get; }
    public DateTime changedTime { set; get; }
    public LogicAppRun lastRun { set; get; }
    public List<LogicAppRun> runs { set; get; }
  }

  class LogicAppOperationPropertiesApiResult
  {
    public DateTime? startTime { set; get; }
    public DateTime? endTime { set; get; }
    public string status { set; get; }
    public string code { set; get; }
    public Dictionary<string, string> trackedProperties { set; get; }
    public LogicAppOperationPropertiesCorrelationApiResult correlation { set; get; }
    /// <summary>
    /// Non-nullable, so an absent count reads as 0, whereas LogicAppOperation.repetitionCount is
    /// nullable and can keep unknown apart from zero.
    /// </summary>
    public int repetitionCount { set; get; }
    public InputOutputLink inputsLink { set; get; }
    public InputOutputLink outputsLink { set; get; }

    public LogicAppOperationError error { set; get; }

    public List<LogicAppRepetitionIndexApiResult> repetitionIndexes { set; get; }
  }

  [Serializable]
  class LogicAppOperationsApiResult
  {
    public List<LogicAppOperationApiResult> value { set; get; }
    /// <summary>
    /// Kept beside the page's value list as the link for further pages of operations.
    /// </summary>
    public string nextLink { set; get; }
  }

  [Serializable]
  public class LogicAppOperation
  {
    public string id { set; get; }
    public string name { set; get; }
    public DateTime? startTime { set; get; }
    public DateTime? endTime { set; get; }
    public string trackingId { set; get; }
    public string code { set; get; }
    /// <summary>
    /// Plain strings here, whereas the operation API result carries full InputOutputLink objects
    /// with version, size and hash.
    /// </summary>
    public string inputsLink { set; get; }
    public string outputsLink { set; get; }

    public string status { set; get; }
    public string type { set; get; }
    public int? repetitionCount { set; get; }

    public Dictionary<string, string> trackedProperties { set; get; }

    public LogicAppOperationError error { set; get; }

    public List<LogicAppOperationRepetition> repetition { set; get; }
  }

  public class LogicAppOperationError
  {
    /// <summary>
    /// Public fields rather than properties; both LogicAppOperationPropertiesApiResult and
    /// LogicAppOperation use this same type for errors.
    /// </summary>
    public string code;
    public string message;
  }

  class LogicAppPropertiesApiResult 
  {
    public string state { set; get; }
    public DateTime createdTime { set; get; }
    public DateTime changedTime { set; get; }
    public string accessEndpoint { set; get; }
  }

  [Serializable]
  public class LogicAppRun
  {
    public string name;
    public string id;
    /// <summary>
    /// startTime is non-nullable and reads DateTime.MinValue until assigned, while endTime is
    /// nullable and may stay null.
    /// </summary>
    public DateTime startTime;
    public DateTime? endTime;
    public string correlationId;
    public string status;
    public string errorCode;
    public string errorMessage;
    public string raw;

    /// <summary>
    /// Starts operations as an empty list so operations can be added without a null check; the
    /// public setter can still replace it, including with null.
    /// </summary>
    public LogicAppRun()
    {
      this.operations = new List<LogicAppOperation>();
    }

    public List<LogicAppOperation> operations
    {
      get;
      set;
    }
  }

  class LogicAppRunPropertiesErrorApiResult
  {
    public string code { set; get; }
    public string message { set; get; }    
  }

  class LogicAppRunPropertiesTriggerApiResult
  {
    public DateTime? endTime { set; get; }
    public InputOutputLink inputsLink { set; get; }
    public string name { set; get; }
    public InputOutputLink outputsLink { set; get; }
    public DateTime? startTime { set; get; }
    public string status { set; get; }
    public LogicAppOperationCorrelation correlation { set; get; }
  }

  class LogicAppRunPropertiesWorkflowApiResult
  {
    public string id { set; get; }
    public string name { set; get; }
    public string type { set; get; }
  }

  class LogicAppRunPropertiesApiResult
  {
    /// <summary>
    /// Unlike endTime, startTime and waitEndTime are non-nullable, so an unset value reads as
    /// DateTime.MinValue.
    /// </summary>
    public DateTime startTime { set; get; }
    public DateTime? endTime { set; get; }
    public DateTime waitEndTime { set; get; }
    public string status { set; get; }
    public string code { set; get; }
    public LogicAppOperationCorrelation correlation { set; get; }
    public LogicAppRunPropertiesWorkflowApiResult workflow { set; get; }
    public LogicAppRunPropertiesTriggerApiResult trigger { set; get; }
    public LogicAppRunPropertiesResponseApiResult response { set; get; }
    public LogicAppRunPropertiesErrorApiResult error { set; get; }
  }

  class LogicAppRunsApiResult
  {
    public List<LogicAppRunApiResult> value { set; get; }
    public string nextLink { set; get; }
  }

  public class LogicAppRunStatus
  {
    /// <summary>
    /// Compare run status strings against these constants; string == is ordinal and case-sensitive,
    /// so "succeeded" would not match SUCCEEDED.
    /// </summary>
    public const string SUCCEEDED = "Succeeded";
    public const string FAILED = "Failed";
  }

  class InputOutputLink
  {
    public string uri { set; get; }
    public string contentVersion { set; get; }
    /// <summary>
    /// A long, so a content size above int.MaxValue still fits.
    /// </summary>
    public long contentSize { set; get; }
    public ContentHash contentHash { set; get; }
  }
}
