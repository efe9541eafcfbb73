using System;
using System.Xml;
using System.Linq;
using System.Runtime.Caching;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Log.MessageProcessing;
using System.Collections.Generic;
using CYNOVIK.Libraries.Packager;
using LazyCache;
using VALRITO.Libraries.Service.Loggers;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Common.Data;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.Contracts.RestApi.Log;
using CYNOVIK.Libraries.Model.Config;
using Newtonsoft.Json.Linq;
using VALRITO.Libraries.Common.EDI;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Api.v4.FlowEventDetails;
using CYNOVIK.Libraries.DAL.Config.Microsoft.BizTalk.MGMT;

namespace Gallerel.Service.LoggingService.BizTalk.Helpers
{
    public class MessageProcessingBizTalkHelper : Log4NetLogger
    {
        readonly string connectionString;
        readonly string domainUser;
        internal IAppCache _cache;
        EndPointManager _endPointManager;
        LogSearchManager _logSearchManager;

        public MessageProcessingBizTalkHelper(ref IServiceSettings settings, string domainUser) : base(ref settings, "Message Processing BizTalk")
        {
            connectionString = settings.ConnectionString;
            this.domainUser = domainUser;

            // Every helper instance gets its own MemoryCache named after the connection string, so
            // cached lookups are not shared between instances.
            _cache = new CachingService(new VALRITO.Libraries.Common.Cache.CacheProvider());
        }

        /// <summary>
        /// Returns the resolved type name, or the given messageTypeName unchanged. For the generic
        /// interchange and Any types, the body is tried first and then the endpoint default. After
        /// that come context properties.
        /// </summary>
        public string ResolveMessageTypeFromBizTalk(
            IDictionary<string, object> contextProperties,
            ref EventToProcess messageToProcess,
            string originalMessageTypeName,
            string messageTypeName,
            ref string messageTypeNameFromcontext)
        {
            // Try resolve Original Message Type to get the correct one from BizTalk context properties or from a XML message
            // NOTE! To support far from all messages in BizTalk.
            if (Strings.Compare(originalMessageTypeName, "Unparsed Interchange") || Strings.Compare(originalMessageTypeName, "Serialized Interchange") || Strings.Compare(originalMessageTypeName, "http://schemas.microsoft.com/BizTalk/2003/Any#Root"))
            {
                // Lets try and get from message body
                if (GetMessageTypeName(ref messageToProcess, out string messageTypeNameFromBody))
                {
                    messageTypeName = messageTypeNameFromBody;
                    return messageTypeName;
                }
                if (GetMessageTypeNameFromEndPoint(ref messageToProcess, out string messageTypeNameFromEndpoint))
                {
                    messageTypeName = messageTypeNameFromEndpoint;
                    return messageTypeName;
                }
            }

            if (contextProperties != null)
            {
                string systemPropertiesNameProperty = DataDictionary.GetStringValueFromDictionary(contextProperties, "http://schemas.microsoft.com/BizTalk/2003/system-properties#SPName");
                bool isStandardResultSet = contextProperties.ContainsKey("http://schemas.microsoft.com/BizTalk/2003/messagetracking-properties#PartyName");
                if (!isStandardResultSet)
                {
                    //Special case to check if clear interchange message then check BodyType property
                    isStandardResultSet = contextProperties.ContainsKey("http://schemas.microsoft.com/BizTalk/2006/edi-properties#InterchangeControlNo");
                }

                // Only for results with SPName and either PartyName or InterchangeControlNo. The
                // XML read only tests whether the body parses, and failure falls back to body
                // sniffing.
                if (!string.IsNullOrEmpty(systemPropertiesNameProperty) && isStandardResultSet)
                {
                    // Check whether the content can be read as XML
                    try
                    {
                        if (messageToProcess.BodiesToProcess != null && messageToProcess.BodiesToProcess.Count > 0)
                        {
                            var bodyToProcess = messageToProcess.BodiesToProcess.First();

                            // If from Azure compress messages, then we need to deflate the message.
                            var deflatedMessage = DecompressorFactory.Decompressor.DecompressMessageStreamReader(bodyToProcess.Body.Value);

                            using (XmlTextReader xmlReader = new XmlTextReader(deflatedMessage))
                            {
                                xmlReader.DtdProcessing = DtdProcessing.Ignore;
                                xmlReader.MoveToContent();
                            }
                        }
                    }
                    catch (Exception)
                    {
                        //Try to get the messageTypeName from messageToProcess
                        if (GetMessageTypeName(ref messageToProcess, out string resultMessageTypeName))
                        {
                            messageTypeName = resultMessageTypeName;
                            return messageTypeName;
                        }
                    }
                }

                // Set MessageTypeNameFromContext if prop from BizTalk mapping file is found in event.
                messageTypeNameFromcontext = DataDictionary.GetStringValueFromDictionary(contextProperties, DefaultContextProperties.MessageTypeNameFromBizTalk);

                // The context value is used only when it adds something, meaning it is not empty
                // and not equal to the original type.
                if (!string.IsNullOrWhiteSpace(messageTypeNameFromcontext) && messageTypeNameFromcontext != originalMessageTypeName)
                {
                    messageTypeName = messageTypeNameFromcontext;
                    return messageTypeName;
                }
            }

            return messageTypeName;
        }

        private bool GetMessageTypeNameFromEndPoint(ref EventToProcess messageToProcess, out string messageTypeName)
        {
            messageTypeName = null;

            // Besides the name, this sets MessageTypeId on the event as a side effect. A missing
            // or zero EndPointId gives false.
            if (messageToProcess.EndPointId > 0)
            {
                if (_endPointManager == null) _endPointManager = new EndPointManager(connectionString, domainUser);

                var event_Endpoint = _endPointManager.GetById(messageToProcess.EndPointId.Value);

                // Set the default message type found
                if (event_Endpoint.DefaultMessageType != null)
                {
                    messageToProcess.MessageTypeId = event_Endpoint.DefaultMessageType.MessageTypeId.Value;
                    messageTypeName = event_Endpoint.DefaultMessageType.Name;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries the body in this order: XML root, JSON $schema, EDI UNH header, and then a lookup
        /// by endpoint URI. Only the first body is looked at.
        /// </summary>
        private bool GetMessageTypeName(ref EventToProcess messageToProcess, out string messageTypeName)
        {
            messageTypeName = null;
            try
            {
                if (messageToProcess.BodiesToProcess != null && messageToProcess.BodiesToProcess.Count > 0)
                {
                    var bodyToProcess = messageToProcess.BodiesToProcess.First();

                    try
                    {
                        // Get message type from XML
                        // If from Azure compress messages, then we need to deflate the message.
                        var deflatedMessage = DecompressorFactory.Decompressor.DecompressMessageStreamReader(bodyToProcess.Body.Value);

                        using (XmlTextReader xmlReader = new XmlTextReader(deflatedMessage))
                        {
                            xmlReader.DtdProcessing = DtdProcessing.Ignore;
                            xmlReader.MoveToContent();
                            // The result is namespace#localname, for example "urn:x#Order", or
                            // just the local name when there is no namespace.
                            messageTypeName = $"{xmlReader.NamespaceURI}{(string.IsNullOrEmpty(xmlReader.NamespaceURI) ? string.Empty : "#")}{xmlReader.LocalName}";
                            // Set indicator that it is XML
                            messageToProcess.IsProbablyXML = true;
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                        // Message is not valid XML
                    }

                    // The body is decompressed a second time as a string for the non-XML parsers.
                    string payload = DecompressorFactory.Decompressor.DecompressMessage(bodyToProcess.Body.Value);

                    // Get message type from JSON with own way of implementing
                    // NOTE: This does not support for far all ways of defining JSON schema
                    try
                    {
                        // IsProbablyJSON is set for any valid JSON, even when no $schema is found.
                        JToken parsedJson = JToken.Parse(payload);
                        // Mark as JSON
                        messageToProcess.IsProbablyJSON = true;
                        // Checking for messages following following JSON-schema syntax
                        var schema = parsedJson.SelectTokens(".$schema").Select(s => ((string)s).Trim()).Distinct().FirstOrDefault();
                        if (!string.IsNullOrEmpty(schema))
                        {
                            messageTypeName = schema;
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                        // Message is not valid JSON
                    }

                    // Try find MessageTypeName for EDI messages (all Hearder messages)
                    try
                    {
                        try
                        {
                            string headerEnvelope = string.Empty;

                            // Parse incoming message for header envelope (UNA)
                            if (payload.Length >= 9 && Strings.Compare(payload.Substring(0, 3), "UNA") && payload.Substring(0, 9).Length == 9)
                                headerEnvelope = payload.Substring(0, 9);

                            // Get EDI converted data (UNH as key for dict)
                            var ediMessages = new EDIParser(headerEnvelope).ParseEdifactUnhHeader(payload);

                            if (ediMessages != null)
                            {
                                //Get parse string from cache
                                var parseString = _cache.GetOrAdd("EDIMessageTypeParseString", () =>
                                {
                                    return new SystemParameters(connectionString, domainUser).SelectByKey(SystemParameterKeys.EDIMessageTypeParseString).Value;
                                });

                                //Replace keys in string
                                parseString = parseString.Replace("MessageReferenceNumber", "0")
                                    .Replace("MessageTypeSubFunctionIdentification", "7")
                                    .Replace("MessageType", "1")
                                    .Replace("MessageVersionNumber", "2")
                                    .Replace("MessageReleaseNumber", "3")
                                    .Replace("ControllingAgencyCoded", "4")
                                    .Replace("AssociationAssignedCode", "5")
                                    .Replace("CodeListDirectoryVersionNumber", "6");

                                messageTypeName = string.Format(parseString, ediMessages["MessageReferenceNumber"],
                                                                    ediMessages["MessageType"],
                                                                    ediMessages["MessageVersionNumber"],
                                                                    ediMessages["MessageReleaseNumber"],
                                                                    ediMessages["ControllingAgencyCoded"],
                                                                    ediMessages["AssociationAssignedCode"],
                                                                    ediMessages["CodeListDirectoryVersionNumber"],
                                                                    ediMessages["MessageTypeSubFunctionIdentification"]);
                                if (!string.IsNullOrEmpty(messageTypeName)) return true;
                            }
                        }
                        catch (Exception)
                        {
                            // Message is not valid EDI
                        }

                        if (string.IsNullOrEmpty(messageTypeName))
                        {
                            // Might be something else, try find in BizTalk URI records...
                            if (_logSearchManager == null) _logSearchManager = new LogSearchManager(connectionString, domainUser);
                            FlowEventDetailsEvent flowEvent = _logSearchManager.FlowEvent(messageToProcess.EventId, messageToProcess.LogDatabase, 0);
                            if (flowEvent != null)
                            {
                                var logAgentValueId = messageToProcess.LogAgentValueId;
                                // The URI lookup is cached for 5 minutes for each log agent value
                                // and endpoint URI.
                                messageTypeName = _cache.GetOrAdd($"BizTalk_{logAgentValueId}_MessageTypeLookup_{flowEvent.EndpointUri}", () =>
                                {
                                    return new Admin(connectionString).GetMessageTypeNameFromURI(flowEvent, logAgentValueId);
                                }, DateTimeOffset.Now.AddMinutes(5));

                                if (!string.IsNullOrEmpty(messageTypeName)) return true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogError($"GetMessageTypeName: Failed to find Message Type. OriginalMessageType='{messageToProcess.OriginalMessageTypeName}', IsFragmented='{bodyToProcess.IsFragmented}', EventId='{messageToProcess.EventId}'.", ex);
                    }
                }
            }
            catch
            {
                // Need to catch all because if not then we are not
                // able to mark messages with is probably xml as we need
                // to deflate message and if they are Azure compress message, they
                // will cause exceptions that we are not able to act on and continue with marking xml
                return false;
            }
            return false;
        }
    }
}
