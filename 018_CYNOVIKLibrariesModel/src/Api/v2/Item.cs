/*
 * One entry of a Collection, made of its own href, an untyped Data payload and related links.
 * Because Data is declared as object, ApiCollection turns it into a typed value by serializing it
 * to JSON and then deserializing that JSON into the target type. The payload therefore only has to
 * share its JSON shape with that type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CYNOVIK.Libraries.Model.Api.v1_0;
using CYNOVIK.Libraries.Model.Api.v2;
using System.Runtime.Serialization;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;

namespace CYNOVIK.Libraries.Model.Api.v2
{
    // A DataContractSerializer can write or read an object-typed member only for types it has been
    // told about. Each type that may travel in Data must appear in this list, and a payload of an
    // unlisted type fails to serialize through that serializer.
    [KnownType(typeof(SearchResult))]
    [KnownType(typeof(ExternalInstance))]
    [KnownType(typeof(LogStatusCode))]
    [KnownType(typeof(LogAudit))]
    [KnownType(typeof(StatusModel))]
    [KnownType(typeof(DynamicSerializable))]
    [KnownType(typeof(EndPoint))]
    [KnownType(typeof(Alarm))]
    [KnownType(typeof(SourceStatus))]
    [KnownType(typeof(EndPointType))]
    [KnownType(typeof(Integration))]
    [KnownType(typeof(MessageType))]
    [KnownType(typeof(Service))]
    [KnownType(typeof(Config.System))]
    [KnownType(typeof(TimeInterval))]
    [KnownType(typeof(Resource))]
    [KnownType(typeof(TimeUnit))]
    [KnownType(typeof(User))]
    [KnownType(typeof(Category))]
    [KnownType(typeof(Role))]
    [KnownType(typeof(Application))]
    [KnownType(typeof(Source))]
    [KnownType(typeof(Stylesheet))]
    [KnownType(typeof(MessageView))]
    [KnownType(typeof(MonitorView))]
    [KnownType(typeof(CustomValueType))]
    [KnownType(typeof(LogWrapper))]
    [KnownType(typeof(LogTable))]
    [KnownType(typeof(TimeIntervalConfig))]
    [KnownType(typeof(ActionStatus))]
    [KnownType(typeof(Settings))]
    [KnownType(typeof(FieldExpression))]
    [KnownType(typeof(EventMessage))]
    [KnownType(typeof(SearchField))]
    [KnownType(typeof(SearchFieldDataType))]
    [KnownType(typeof(SearchFieldExpressionType))]
    [KnownType(typeof(CustomField))]
    [KnownType(typeof(CustomValue))]
    [KnownType(typeof(MonitorStatus))]
    [KnownType(typeof(MonitorStatusCount))]
    [KnownType(typeof(LogAgentSource))]
    [KnownType(typeof(LogicalOperator))]
    [KnownType(typeof(MathematicalOperator))]
    [KnownType(typeof(SearchFieldConfiguration))]
    [KnownType(typeof(CustomFieldType))]
    [KnownType(typeof(LogAuditCount))]
    [KnownType(typeof(DisplayField))]
    [KnownType(typeof(DisplayFieldType))]
    [KnownType(typeof(FieldsValues))]
    [KnownType(typeof(Action))]
    [KnownType(typeof(Field))]
    [KnownType(typeof(ApiResponse))]
    [KnownType(typeof(Information))]
    [KnownType(typeof(ArtifactInformation))]
    [KnownType(typeof(TypeEnum))]
    [KnownType(typeof(RemoteConfiguration))]
    [KnownType(typeof(RequestStatus))]
    public class Item
    {
        [Required]
        public Uri Href { get; set; }

        // Holds a single model object, an enum value or any other listed type; it is neither
        // wrapped nor validated here.
        public object Data { get; set; }

        public List<Link> Links { get; set; }


    }
}
