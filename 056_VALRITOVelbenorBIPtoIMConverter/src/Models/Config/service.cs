/*
 * Turns an export service into a Service with the same name and description scheme as the other
 * types. A non-blank provider becomes a System stub identified only by name. messageFlowDirection
 * selects the Direction, and an unrecognised value throws. Metadata is built as for the other
 * types.
 */
using System;
using System.Collections.Generic;
using VALRITO.Velbenor.BIPtoIMConverter.Helpers;
using VALRITO.Velbenor.BIPtoIMConverter.Models.Config.Interfaces;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.Model.Config;

namespace VALRITO.Velbenor.BIPtoIMConverter.Models.Config
{
    using System = CYNOVIK.Libraries.Model.Config.System;

    public class service : landscapeBase
    {
        public string providerBaselineId { get; set; }
        public string provider { get; set; }
        public string messageFlowDirection { get; set; }

        internal CYNOVIK.Libraries.Model.Config.Service ConvertToService(out List<CustomMetaData> commonCustomMetaDatas, Importer importer)
        {
            Service service = new Service();

            service.Name = $"{baselineId} - {name}";
            service.Description = $"{summary}\r\n{description}";
            if (!string.IsNullOrWhiteSpace(providerBaselineId))
            {
                // A name-only stub, "providerBaselineId - provider"; no other System fields are
                // set.
                service.System = new System { Name = $"{providerBaselineId} - {provider}" };
            }

            // "left" and "MessageFlowLeft" map to ConsumerToProvider, "MessageFlowRight" to
            // ProviderToConsumer. All comparisons ignore case.
            if (string.Compare(messageFlowDirection, "left", true) == 0)
            {
                service.Direction = Direction.ConsumerToProvider; 
            }
            else if (string.Compare(messageFlowDirection, "MessageFlowRight", true) == 0)
            {
                service.Direction = Direction.ProviderToConsumer;
            }
            else if (string.Compare(messageFlowDirection, "MessageFlowLeft", true) == 0)
            {
                service.Direction = Direction.ConsumerToProvider;
            }
            else if (string.Compare(messageFlowDirection, "MessageFlowBoth", true) == 0)
            {
                // For example, "messageflowboth" also matches, because the comparison ignores
                // case.
                service.Direction = Direction.Both;
            }
            else if(string.IsNullOrEmpty(messageFlowDirection) || string.Compare(messageFlowDirection, "null", true) == 0){
                // A missing direction, or the literal text "null" in any case, defaults to
                // ConsumerToProvider.
                service.Direction = Direction.ConsumerToProvider;
            }
            else
                throw new NotImplementedException($"Missing direction type '{messageFlowDirection}' for service");

            // Reached only after a direction was set, because every other value threw above.
            List<CustomMetaData> cmds = new List<CustomMetaData>();
            landscapeHelper.AddAttachments(cmds, attachments, importer);
            landscapeHelper.AddCustomMetaData(cmds, customMetaData, CustomMetaDataRepositoryTypes.Service, service.Name, importer);
            service.CustomMetaDatas = cmds;

            commonCustomMetaDatas = new List<CustomMetaData>();
            landscapeHelper.AddCommonCustomMetaData(commonCustomMetaDatas, customMetaData, CustomMetaDataRepositoryTypes.Service);

            return service;
        }
    }
}
