/*
 * Works out the message type name of an event to process. For the generic BizTalk types (the two
 * interchange types and the Any root), the type is taken first from the message body and then from
 * the endpoint's default type. BizTalk context properties come next. When a schema name is present
 * together with a party name or interchange control number, a first body that cannot be read as
 * XML is sent through body detection. Otherwise a non-blank message type from context that differs
 * from the original is used. Body detection tries XML, JSON, EDIFACT and a BizTalk URI lookup in
 * turn, swallowing failures. It caches the EDI format template per instance.
 */
using VALRITO.Libraries.Common.Data;
using VALRITO.Libraries.Common.EDI;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Service;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Loggers;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.DAL.Config.Microsoft.BizTalk.MGMT;
using CYNOVIK.Libraries.Model.Log.MessageProcessing;
using CYNOVIK.Libraries.Packager.DecompressorFactory;
using LazyCache;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Xml;

using static CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties;
using static System.String;
using static CYNOVIK.Libraries.Core.SystemParameterKeys;

namespace CYNOVIK.Service.LoggingService.BizTalk.Helpers
{
    public class MessageProcessingBizTalkHelper : Log4NetLogger
    {
        private readonly string connectionString;
        private readonly string domainUser;

        private AuditManager auditManager;
        /// <summary>
        /// Holds the EDI message type template read from system parameters, so that it is only
        /// loaded on the first EDIFACT message this instance handles.
        /// </summary>
        internal IAppCache _cache;

        /// <summary>
        /// Created on first use by endpoint lookup and reused afterwards.
        /// </summary>
        private EndPointManager _endPointManager;

        public MessageProcessingBizTalkHelper(ref IServiceSettings settings, string domainUser) : base(ref settings, "Message Processing BizTalk")
        {
            connectionString = settings.ConnectionString;
            this.domainUser = domainUser;
            auditManager = new AuditManager(connectionString, domainUser);
            // The memory cache is named after the connection string and created per helper, so
            // each instance has its own cache.
            _cache = new CachingService(new MemoryCache(connectionString));
        }

        /// <summary>
        /// Returns the resolved name. If no rule applies, messageTypeName is returned as passed in.
        /// messageTypeNameFromcontext is only assigned when context properties are present and the
        /// schema-name check does not return early.
        /// </summary>
        public string ResolveMessageTypeFromBizTalk(IDictionary<string, object> contextProperties, ref EventToProcess messageToProcess, string originalMessageTypeName,
            string messageTypeName, ref string messageTypeNameFromcontext)
        {
            if (Strings.Compare(originalMessageTypeName, "Unparsed Interchange") || Strings.Compare(originalMessageTypeName, "Serialized Interchange") || Strings.Compare(originalMessageTypeName, "http://schemas.microsoft.com/BizTalk/2003/Any#Root"))
            {
                // Get MessageTypeName from message body

                string messageTypeNameFromMessage;

                // Content found in the body takes precedence over the endpoint's default message
                // type.
                if (GetMessageTypeName(ref messageToProcess, out messageTypeNameFromMessage))
                {
                    messageTypeName = messageTypeNameFromMessage;

                    return messageTypeName;
                }

                // Get MessageTypeName from endpoint if available
                string messageTypeNameFromEndPoint;

                if (GetMessageTypeNameFromEndPoint(ref messageToProcess, out messageTypeNameFromEndPoint))
                {
                    messageTypeName = messageTypeNameFromEndPoint;

                    return messageTypeName;
                }
            }

            if (contextProperties != null)
            {
                var schemaName =
                    DataDictionary.GetStringValueFromDictionary(contextProperties,
                        "http://schemas.microsoft.com/BizTalk/2003/system-properties#SPName");

                // Despite its name, this flag is true when either the party name key or the
                // interchange control number key is present in the context.
                var interchangeControlNo = contextProperties.ContainsKey("http://schemas.microsoft.com/BizTalk/2003/messagetracking-properties#PartyName");

                if (!interchangeControlNo)
                    interchangeControlNo = contextProperties.ContainsKey("http://schemas.microsoft.com/BizTalk/2006/edi-properties#InterchangeControlNo");

                if (!IsNullOrEmpty(schemaName) &
                    interchangeControlNo)
                    // Try to peek into packet body
                    try
                    {
                        // The reader only moves to the root element and is then discarded. A
                        // readable XML body, or no body at all, falls through to the context
                        // lookup. Only a body that fails to parse as XML triggers body-based
                        // detection.
                        if (messageToProcess.BodiesToProcess != null &&
                            messageToProcess.BodiesToProcess.Count > 0)
                        {
                            var firstBodyPart = messageToProcess.BodiesToProcess.First();

                            using (var xmlReaderBody =
                                   new XmlTextReader(
                                       firstBodyPart.Body.Value.DecompressMessageStreamReader()))
                            {
                                xmlReaderBody.DtdProcessing = DtdProcessing.Ignore;
                                xmlReaderBody.MoveToContent();
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Get MessageTypeName from body
                        string messageTypeNameFromBody;
                        if (GetMessageTypeName(ref messageToProcess, out messageTypeNameFromBody))
                        {
                            messageTypeName = messageTypeNameFromBody;

                            return messageTypeName;
                        }
                    }

                messageTypeNameFromcontext =
                    DataDictionary.GetStringValueFromDictionary(contextProperties, MessageTypeNameFromBizTalk);

                // A context value equal to the original type adds nothing, so the caller's
                // messageTypeName is kept in that case.
                if (!string.IsNullOrWhiteSpace(messageTypeNameFromcontext) &&
                    messageTypeNameFromcontext != originalMessageTypeName)
                {
                    messageTypeName = messageTypeNameFromcontext;

                    return messageTypeName;
                }
            }

            // Originally incomingMessageTypeName or updated messageTypeName
            return messageTypeName;
        }

        /// <summary>
        /// Only events with a positive EndPointId are looked up. On success the event's
        /// MessageTypeId is also overwritten with the endpoint's default type id.
        /// </summary>
        private bool GetMessageTypeNameFromEndPoint(ref EventToProcess messageToProcess, out string messageTypeName)
        {
            messageTypeName = null;

            if (messageToProcess.EndPointId > 0)
            {
                if (_endPointManager == null)
                    _endPointManager = new EndPointManager(connectionString, domainUser);

                var endPoint = _endPointManager.GetById((int)messageToProcess.EndPointId);

                if (endPoint.DefaultMessageType != null)
                {
                    messageToProcess.MessageTypeId = (int)endPoint.DefaultMessageType.MessageTypeId;
                    messageTypeName = endPoint.DefaultMessageType.Name;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks only at the first body part and tries each format in order. The first format to
        /// produce a non-empty name wins and sets the out value. Every failure is caught, and the
        /// method then returns false with a null name.
        /// </summary>
        private bool GetMessageTypeName(ref EventToProcess messageToProcess, out string messageTypeName)
        {
            messageTypeName = null;

            try
            {
                if (messageToProcess.BodiesToProcess != null &&
                    messageToProcess.BodiesToProcess.Count > 0)
                {
                    var firstBodyPart = messageToProcess.BodiesToProcess.First();

                    // Test if it's an XML file, then try to parse conent
                    try
                    {
                        using (var xmlReaderBody = new XmlTextReader(firstBodyPart.Body.Value.DecompressMessageStreamReader()))
                        {
                            xmlReaderBody.DtdProcessing = DtdProcessing.Ignore;
                            xmlReaderBody.MoveToContent();

                            // A root element like <Order xmlns="urn:a"> gives "urn:a#Order". A
                            // root without a namespace gives just "Order".
                            messageTypeName = $"{xmlReaderBody.NamespaceURI}{(IsNullOrEmpty(xmlReaderBody.NamespaceURI) ? string.Empty : "#")}{xmlReaderBody.LocalName}";
                            messageToProcess.IsProbablyXML = true;
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                        // Go again, is it JSON?
                    }

                    // The body is decompressed again as a string, because the JSON, EDI and URI
                    // steps all need the text.
                    var messageBody = firstBodyPart.Body.Value.DecompressMessage();

                    try
                    {
                        // IsProbablyJSON is set whenever the body parses as JSON, even if no
                        // schema value is found. In that case detection continues with EDI.
                        JToken json = JToken.Parse(messageBody);

                        // Test try parse JSON
                        messageToProcess.IsProbablyJSON = true;

                        var jsonMessageTypeName = json.SelectTokens(".$schema")
                            .Select(s => ((string)s).Trim()).Distinct().FirstOrDefault();

                        if (!IsNullOrEmpty(jsonMessageTypeName))
                        {
                            messageTypeName = jsonMessageTypeName;
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                        // Continue to EDI parsing etc
                    }

                    try
                    {
                        // Try from EDI Message
                        try
                        {
                            // An EDIFACT UNA segment is "UNA" followed by six service characters,
                            // nine in total. When present it is passed to the parser so the
                            // message's own separators are used; otherwise an empty string is
                            // passed.
                            var UNA = string.Empty;

                            // If first row is UNA, then extract it separately
                            if (messageBody.Length >= 9)
                            {
                                if (Strings.Compare(messageBody.Substring(0, 3), "UNA") &&
                                    messageBody.Substring(0, 9).Length == 9)
                                    UNA = messageBody.Substring(0, 9);
                            }

                            var ediParser = new EDIParser(UNA);

                            var elements = ediParser.ParseEdifactUnhHeader(messageBody);

                            if (elements != null)
                            {
                                var parseString = _cache.GetOrAdd("EDIMessageTypeParseString", () => new SystemParameters(connectionString, domainUser).SelectByKey(EDIMessageTypeParseString).Value);

                                // Convert to 0,1,2,3,4,5,6,7
                                parseString = parseString.Replace("MessageReferenceNumber", "0")
                                    .Replace("MessageTypeSubFunctionIdentification", "7")
                                    .Replace("MessageType", "1")
                                    .Replace("MessageVersionNumber", "2")
                                    .Replace("MessageReleaseNumber", "3")
                                    .Replace("ControllingAgencyCoded", "4")
                                    .Replace("AssociationAssignedCode", "5")
                                    .Replace("CodeListDirectoryVersionNumber", "6");

                                // The Replace chain above turns element names in the template into
                                // composite format indexes. MessageTypeSubFunctionIdentification
                                // is replaced before MessageType because MessageType is its
                                // prefix; in the other order it would become
                                // "1SubFunctionIdentification". For example,
                                // "{MessageType}_{MessageVersionNumber}{MessageReleaseNumber}"
                                // becomes "{1}_{2}{3}", and with UNH values ORDERS, D and 96A the
                                // result is "ORDERS_D96A". A missing element key throws, and the
                                // inner catch passes control on to the BizTalk lookup.
                                messageTypeName = Format(parseString,
                                    elements["MessageReferenceNumber"],
                                    elements["MessageType"],
                                    elements["MessageVersionNumber"],
                                    elements["MessageReleaseNumber"],
                                    elements["ControllingAgencyCoded"],
                                    elements["AssociationAssignedCode"],
                                    elements["CodeListDirectoryVersionNumber"],
                                    elements["MessageTypeSubFunctionIdentification"]);

                                if (!IsNullOrEmpty(messageTypeName))
                                    return true;
                            }
                        }
                        catch (Exception)
                        {
                            // Continue to BizTalk lookup
                        }

                        // See if we are a BizTalk tracking database LogAgent
                        var _logagentManager = new LogAgentManager(connectionString, domainUser);

                        // Reached when EDI parsing failed or produced an empty name. The URI
                        // lookup is only tried for events whose log agent is a BizTalk log agent.
                        if (IsNullOrEmpty(messageTypeName) && _logagentManager.IsLogAgentBizTalkLogAgent(messageToProcess.LogAgentValueId))
                        {
                            messageTypeName = new Admin(connectionString).GetMessageTypeNameFromURI(messageToProcess);
                            if (!IsNullOrEmpty(messageTypeName))
                                return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only failures outside the EDI step are logged here, such as the log
                        // agent check or the URI lookup. EDI failures are swallowed by the inner
                        // catch.
                        LogError(Format("GetMessageTypeName: Failed to find Message Type. OriginalMessageType='{0}', IsFragmented='{1}', EventId='{2}'.", messageToProcess.OriginalMessageTypeName, firstBodyPart.IsFragmented, messageToProcess.EventId),
                                ex);
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }
    }
}
