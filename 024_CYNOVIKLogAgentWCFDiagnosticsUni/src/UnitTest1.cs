/*
 * Writes one XML message-log record through a TraceSource named for WCF message logging, after
 * pointing the current message properties at a fresh empty MessageProperties.
 * MessagePropertiesHelper holds a swappable static delegate that by default reads the incoming
 * message properties from OperationContext.Current. The test swaps that delegate first so reads
 * work outside a service call. It asserts nothing, so its effect depends on the listeners
 * configured for that source.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace CYNOVIK.LogAgent.WCFDiagnosticsUnitTest
{
    [TestClass]
    public class UnitTest1
    {
        [TestMethod]
        public void TestTrace()
        {
            // OperationContext.Current is null outside a WCF operation, so the default delegate
            // would throw on first read. The replacement returns a new empty MessageProperties on
            // each read instead. The swap is static and stays in effect for later tests in the
            // same process.
            MessagePropertiesHelper.SwitchCurrent(() => new MessageProperties());
            // Without a matching source in the application configuration, the switch defaults to
            // Off and TraceData emits nothing.
            var traceSource = new TraceSource("System.ServiceModel.MessageLogging");


            var activityId = Trace.CorrelationManager.ActivityId;
            var applicationInterchangeId = Guid.NewGuid();
            var localInterchangeId = Guid.NewGuid();
            var serviceInstanceId = Guid.NewGuid();

            // The record has the shape of a message logged at transport receive: HTTP request
            // headers followed by a SOAP envelope whose body carries a log event.
            var traceString = @"<MessageLogTraceRecord Time=""2016-05-17T15:45:18.5776940+02:00"" Source=""TransportReceive"" Type=""System.ServiceModel.Channels.BufferedMessage"" xmlns=""http://schemas.microsoft.com/2004/06/ServiceModel/Management/MessageTrace""><HttpRequest><Method>POST</Method><QueryString></QueryString><WebHeaders><Connection>Keep-Alive</Connection><Content-Length>1599</Content-Length><Content-Type>text/xml; charset=utf-8</Content-Type><Accept-Encoding>gzip, deflate</Accept-Encoding><Expect>100-continue</Expect><Host>localhost</Host><VsDebuggerCausalityData>uIDPo/MG2gg5ePFPlajWlZWb1p8AAAAAtP8829QAIEm1LCRxtRtsGezPIX64I5pPqX2t8EUJzrAACQAA</VsDebuggerCausalityData><SOAPAction>""http://schemas.logapi.example/LogApi/2012/1/ILogApiService/LogEvent""</SOAPAction></WebHeaders></HttpRequest><s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/""><s:Header><To s:mustUnderstand=""1"" xmlns=""http://schemas.microsoft.com/ws/2005/05/addressing/none"">http://devserver.example/im/logapi/LogApiService.svc</To><Action s:mustUnderstand=""1"" xmlns=""http://schemas.microsoft.com/ws/2005/05/addressing/none"">http://schemas.logapi.example/LogApi/2012/1/ILogApiService/LogEvent</Action></s:Header><s:Body><LogEvent xmlns=""http://schemas.logapi.example/LogApi/2012/1""><e xmlns:a=""http://schemas.logdata.example/LogApi/2012/1"" xmlns:i=""http://www.w3.org/2001/XMLSchema-instance""><a:ApplicationInterchangeId>99106ff5-c7bb-4244-9eb7-f99040190f32</a:ApplicationInterchangeId><a:EndPointDirection>Send</a:EndPointDirection><a:EndPointName>Log4Net Unit Test</a:EndPointName><a:EndPointUri>VS.local.log4net.test</a:EndPointUri><a:EventNumber>0</a:EventNumber><a:KeyValues xmlns:b=""http://schemas.microsoft.com/2003/10/Serialization/Arrays""><b:KeyValueOfstringstring><b:Key>IM.DefaultProperties/1.0#MessageTypeExtractFromBody</b:Key><b:Value>false</b:Value></b:KeyValueOfstringstring></a:KeyValues><a:LocalInterchangeId>e4cddf18-9925-4a79-8e9f-71bc0d4c5172</a:LocalInterchangeId><a:LogAgentId>101</a:LogAgentId><a:LogDateTime>2016-05-17T13:45:18.5716923Z</a:LogDateTime><a:LogStatusId>255</a:LogStatusId><a:LogText></a:LogText><a:Message>dGVzdA==</a:Message><a:OriginalMessageTypeName>IM.LogAgent.Log4NetAppender/2.0#DefaultMessageType</a:OriginalMessageTypeName><a:ProcessName>unit test</a:ProcessName><a:ProcessingMachineName>DEV</a:ProcessingMachineName><a:ProcessingModuleName>VS</a:ProcessingModuleName><a:ProcessingModuleType>unit test</a:ProcessingModuleType><a:ProcessingTime i:nil=""true""></a:ProcessingTime><a:ProcessingUser>Administrator</a:ProcessingUser><a:SequenceNo>0</a:SequenceNo><a:ServiceInstanceActivityId>e4cddf18-9925-4a79-8e9f-71bc0d4c5173</a:ServiceInstanceActivityId></e><logAgentId>101</logAgentId></LogEvent></s:Body></s:Envelope></MessageLogTraceRecord>";

            // The object cast selects the single-object TraceData overload rather than the params
            // object[] one; 99 is passed as the event id.
            traceSource.TraceData(TraceEventType.Information, 99, (object)traceString);
        }

    }

    /// <summary>
    /// Gives code a replaceable way to reach message properties, so it can run without a live
    /// OperationContext.
    /// </summary>
    public static class MessagePropertiesHelper
    {
        private static Func<MessageProperties> _current = () => OperationContext.Current.IncomingMessageProperties;
        public static MessageProperties Current
        {
            // The delegate is invoked on every read, so the result reflects the context at call
            // time rather than a cached value.
            get { return _current(); }
        }

        /// <summary>
        /// Replaces the delegate for every caller in the process; passing null makes every later
        /// read of Current throw.
        /// </summary>
        public static void SwitchCurrent(Func<MessageProperties> messageProperties)
        {
            _current = messageProperties;
        }
    }
}
