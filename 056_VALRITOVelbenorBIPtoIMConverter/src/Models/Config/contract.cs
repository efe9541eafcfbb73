/*
 * Turns an export contract into a Contract with the same name and description scheme as the other
 * types. The consumer becomes a System stub identified only by name. The provider is resolved by
 * name against the services already in serviceParcel. Metadata is built as for the other types:
 * own entries on the contract, and common definitions through the out list.
 */
using System.Collections.Generic;
using System.Linq;
using VALRITO.Velbenor.BIPtoIMConverter.Helpers;
using VALRITO.Velbenor.BIPtoIMConverter.Models.Config.Interfaces;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Parcels;

namespace VALRITO.Velbenor.BIPtoIMConverter.Models.Config
{
    using System = CYNOVIK.Libraries.Model.Config.System;

    public class contract : landscapeBase
    {
        public string direction { get; set; }
        public string providerBaselineId { get; set; }
        public string provider { get; set; }
        public string consumerBaselineId { get; set; }
        public string consumer { get; set; }

        internal CYNOVIK.Libraries.Model.Config.Contract ConvertToContract(out List<CustomMetaData> commonCustomMetaDatas,
            Importer importer, Parcel serviceParcel)
        {
            Contract contract = new Contract();
            // Every contract gets its own new transport contract with empty endpoint and message
            // type lists.
            contract.TransportContract = new TransportContract
            {
                Name = "Default Transport Contract (auto created)",
                EndPoints = new List<EndPoint>(),
                MessageTypes = new List<MessageType>()
            };
            contract.Name = $"{baselineId} - {name}";
            contract.Description = $"{summary}\r\n{description}";
            if (!string.IsNullOrWhiteSpace(consumerBaselineId))
            {
                // A name-only stub, "consumerBaselineId - consumer"; no other System fields are
                // set.
                contract.System = new System {Name = $"{consumerBaselineId} - {consumer}"};
            }
            if (!string.IsNullOrWhiteSpace(providerBaselineId))
            {
                string serviceName = $"{providerBaselineId} - {provider}";
                // Every item in serviceParcel is cast to Service, so the parcel must hold only
                // services.
                List<Service> services = ((List<object>)serviceParcel.Items).Cast<Service>().ToList();
                // Service stays null when providerBaselineId is blank or no service name matches.
                // Converter then builds no service from this contract.
                contract.Service = services.FirstOrDefault(service => Strings.Compare(service.Name, serviceName, true));
            }

            List<CustomMetaData> cmds = new List<CustomMetaData>();
            landscapeHelper.AddAttachments(cmds, attachments, importer);
            landscapeHelper.AddCustomMetaData(cmds, customMetaData, CustomMetaDataRepositoryTypes.Contract, contract.Name,
                importer);
            contract.CustomMetaDatas = cmds;

            commonCustomMetaDatas = new List<CustomMetaData>();
            landscapeHelper.AddCommonCustomMetaData(commonCustomMetaDatas, customMetaData,
                CustomMetaDataRepositoryTypes.Contract);

            return contract;
        }
    }
}
