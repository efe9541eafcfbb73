/*
 * Turns one deserialized action of a workflow run into a LogicAppOperation, flattening its nested
 * properties onto it.
 */
using System.Linq;

namespace CYNOVIK.Libraries.Azure.Utils.Models.LogicApps
{
    /// <summary>
    /// One action of a workflow run as returned.
    /// </summary>
    class LogicAppOperationApiResult
    {
        public string id { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public LogicAppOperationPropertiesApiResult properties { get; set; }

        /// <summary>
        /// The links are reduced to their uri and trackingId is the action's own tracking id.
        /// </summary>
        internal LogicAppOperation ConvertToLogicAppOperation()
        {
            LogicAppOperation operation = new LogicAppOperation();
            operation.id = id;
            operation.name = name;
            operation.type = type;

            // Without properties only id, name and type are set; every other field keeps its
            // default.
            if (properties != null)
            {
                operation.startTime = properties.startTime;
                operation.endTime = properties.endTime;
                operation.status = properties.status;
                operation.code = properties.code;
                // A missing correlation, inputsLink or outputsLink gives null rather than an
                // exception.
                operation.trackingId = properties.correlation?.actionTrackingId;
                operation.trackedProperties = properties.trackedProperties;
                operation.repetitionCount = properties.repetitionCount;
                operation.inputsLink = properties.inputsLink?.uri;
                operation.outputsLink = properties.outputsLink?.uri;
                operation.error = properties.error;
                // A missing repetitionIndexes leaves repetition null, not an empty list; each
                // index becomes a new LogicAppOperationRepetition with its scope name and item
                // index copied.
                operation.repetition = properties.repetitionIndexes?
                    .Select(r => new LogicAppOperationRepetition() { scopeName = r.scopeName, itemIndex = r.itemIndex }).ToList();
            }

            return operation;
        }
    }
}
