/*
 * One SSIS event message prepared for display, with the raw message type number turned into a name
 * and an icon class.
 */
using CYNOVIK.MonitorAgent.SQL.Models.SSISDB;

using System;

namespace CYNOVIK.MonitorAgent.SQL.Models.ViewModels
{
    public class SSISMessageViewModel
    {
        public long? EventMessageId { get; set; }
        public long OperationId { get; set; }
        public short MessageType { get; set; }

        /// <summary>
        /// Casting to the enum and calling ToString gives the member name, or the plain number when
        /// no member has that value.
        /// </summary>
        public string MessageTypeText { get { return ((SSISMessageTypes)this.MessageType).ToString(); } }
        /// <summary>
        /// Only error and warning types get an icon; every other type, including Unknown, yields an
        /// empty string.
        /// </summary>
        public string StatusIcon
        {
            get
            {
                switch ((SSISMessageTypes)this.MessageType)
                {

                    case SSISMessageTypes.OnError:
                        return "fa fa-fw fa-close ico-error";
                    case SSISMessageTypes.OnWarning:
                        return "fa fa-fw fa-exclamation-triangle ico-yellow";
                }
                return "";
            }
        }

        public DateTimeOffset MessageTime { get; set; }
        public string Message { get; set; }
        public string MessageSourceName { get; set; }
        public string SubcomponentName { get; set; }
        public string ExecutionPath { get; set; }
        public int? MessageCode { get; set; }
        public int MyProperty { get; set; }
    }
}
