/*
 * Turns an export integration into an Integration with the same name and description scheme as the
 * other types. Each referenced contract is looked up by exact baselineId. It then adds two
 * services: one named after the contract's provider and one named after the contract itself. Names
 * are compared ignoring case, so each is added once. Metadata is built as for the other types.
 */
using System.Collections.Generic;
using System.Linq;
using VALRITO.Velbenor.BIPtoIMConverter.Helpers;
using VALRITO.Velbenor.BIPtoIMConverter.Models.Config.Interfaces;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.Model.Config;

namespace VALRITO.Velbenor.BIPtoIMConverter.Models.Config
{
    public class integration : landscapeBase
    {
        public string overviewPict { get; set; }
        public List<contractIdObject> contracts { get; set; }
        public string implementationPict { get; set; }

        /// <summary>
        /// Contracts are resolved by baselineId from the exported contract list. An unknown id
        /// gives null, and that contract is skipped.
        /// </summary>
        internal Integration ConvertToIntegration(List<contract> contractsList, out List<CustomMetaData> commonCustomMetaDatas, Importer importer)
        {
            Integration integration = new Integration();

            integration.Name = $"{baselineId} - {name}";
            integration.Description = $"{summary}\r\n{description}";
            integration.Services = new List<Service>();
            integration.Contracts = new List<Contract>();
            if (contracts != null)
            {
                foreach (contractIdObject contract in contracts)
                {
                    // Exact ordinal match, taking the first export contract whose baselineId
                    // equals the id.
                    var temp = contractsList.FirstOrDefault(c => c.baselineId == contract.contractId);
                    if (temp == null) continue;
                    // For example, providerBaselineId "P1" and provider "Hub" give the service "P1
                    // - Hub".
                    string serviceName = $"{temp.providerBaselineId} - {temp.provider}";

                    if (!integration.Services.Any(i => string.Compare(i.Name, serviceName, true) == 0))
                    {
                        integration.Services.Add(new Service {Name = serviceName });
                    }

                    // For example, baselineId "C7" and name "Orders" give "C7 - Orders". It is
                    // added as a service name, not to Contracts.
                    string contractName = $"{temp.baselineId} - {temp.name}";
                    if (!integration.Contracts.Any(i => string.Compare(i.Name, contractName, true) == 0))
                    {
                        // Skips the contract-named service when a service with that name is
                        // already in the list, for example one added as a provider.
                        if (integration.Services.Any(service => Strings.Compare(service.Name, contractName, true))) continue; // Skip if exists!
                        integration.Services.Add(new Service { Name = contractName });
                    }
                }
            }
            

            List<CustomMetaData> cmds = new List<CustomMetaData>();
            landscapeHelper.AddAttachments(cmds, attachments, importer);
            landscapeHelper.AddCustomMetaData(cmds, customMetaData, CustomMetaDataRepositoryTypes.Integration, integration.Name, importer);
            integration.CustomMetaDatas = cmds;

            commonCustomMetaDatas = new List<CustomMetaData>();
            landscapeHelper.AddCommonCustomMetaData(commonCustomMetaDatas, customMetaData, CustomMetaDataRepositoryTypes.Integration);

            return integration;
        }
    }
}
