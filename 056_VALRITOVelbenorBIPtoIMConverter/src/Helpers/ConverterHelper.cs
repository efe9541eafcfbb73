/*
 * Filters and reshapes configuration data during conversion. CustomFilter decides for each
 * integration whether it is dropped, and ConvertContractToService builds a Service from a
 * Contract. RemoveOrphanItems prunes a pallet so that only services linked from an integration,
 * and only systems owned by a remaining service, stay. Every exclusion is recorded by name on the
 * passed Importer, which keeps the lists for the output report. Integrations should be final
 * before RemoveOrphanItems runs, since the kept services and then the kept systems are derived
 * from them in that order.
 */
using CYNOVIK.Libraries.Model.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using Strings = VALRITO.Libraries.Common.Generic.Strings;

namespace VALRITO.Velbenor.BIPtoIMConverter.Helpers
{
    public static class ConverterHelper
    {
        /// <summary>
        /// Returns true when the field name matches one of the five fixed names below, each checked
        /// through Strings.Compare with its third argument set to true; every other name returns
        /// false.
        /// </summary>
        public static bool FiledToExclude(string field)
        {
            if(Strings.Compare(field, "Förändringsbehov", true) == true) return true;
            if(Strings.Compare(field, "LänkQW_ACT", true) == true) return true;
            if(Strings.Compare(field, "LänkQW_INT", true) == true) return true;
            if(Strings.Compare(field, "Tillgänglighet", true) == true) return true;
            if(Strings.Compare(field, "Riktighet", true) == true) return true;

            return false;
        }

        /// <summary>
        /// Returns true when the integration is to be dropped, and in that case adds its name to
        /// the importer's excluded-integrations list. It is dropped when its Livscykelstatus
        /// metadata says Avvecklad, when its lowercased description contains avvecklad, or when it
        /// has no services.
        /// </summary>
        internal static bool CustomFilter(CYNOVIK.Libraries.Model.Config.Integration integration, Importer importer)
        {
            bool customFilter = false;

            // Only the first metadata entry named Livscykelstatus and only its first value are
            // checked. A missing entry or an empty value list leaves customFilter false.
            List<CustomMetaData> customMetaDatas = integration.CustomMetaDatas.Where(cmd => Strings.Compare(cmd.Name, "Livscykelstatus", true)).ToList();
            if (customMetaDatas.Count > 0)
            {
                if (customMetaDatas[0].CustomValues.Count > 0)
                {
                    customFilter = Strings.Compare(customMetaDatas[0].CustomValues[0].Value, "Avvecklad", true);
                }
            }

            if (customFilter || integration.Description.ToLower().Contains("avvecklad"))
            {
                importer.AddExcludedIntegrationNamesToOutputReport(integration.Name);
                return true;
            }

            //If a integration has no services linked to it, then exclude it. This is because most tool used cannot handle such a case and problems may occur.

            if (integration.Services.Count == 0)
            {
                importer.AddExcludedIntegrationNamesToOutputReport(integration.Name);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Collects the names of the services linked from the given integrations. The set ignores
        /// case, so "Order" and "order" count once, and an integration whose Services is null adds
        /// nothing.
        /// </summary>
        private static HashSet<string> UsedServices(List<CYNOVIK.Libraries.Model.Config.Integration> integrations)
        {
            var serviceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(var integration in integrations)
            {
                if(integration.Services != null)
                {
                    foreach(var service in integration.Services)
                    {
                        serviceNames.Add(service.Name);
                    }
                }
            }
            return serviceNames;
        }


        /// <summary>
        /// Collects the names of the systems owned by the given services, ignoring case as
        /// UsedServices does; a service without a System adds nothing.
        /// </summary>
        private static HashSet<string> UsedSystems(List<Service> services)
        {
            var systemNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var service in services)
            {
                if (service.System != null)
                {
                    systemNames.Add(service.System.Name);
                }
            }
            return systemNames;
        }

        /// <summary>
        /// Builds a Service with empty relation and transport-contract lists and takes name,
        /// description, system and custom metadata from the contract. A service linked from the
        /// contract becomes its only outbound relation and sets its direction.
        /// </summary>
        internal static Service ConvertContractToService(Contract contract)
        {
            Service service = new Service();
            service.ServiceRelationsOutbound = new List<Service>();
            service.ServiceRelationsInbound = new List<Service>();
            service.TransportContracts = new List<TransportContract>();

            service.Name = contract.Name;
            service.Description = contract.Description;

            Service connectedService = contract.Service;
            service.System = contract.System;
            service.CustomMetaDatas = contract.CustomMetaDatas;

            if (connectedService != null)
            {
                service.ServiceRelationsOutbound.Add(connectedService);

                // Maps the connected service's direction: None gives Out, Bidirectional gives
                // Both, Both gives Bidirectional and Out gives None. Any other value gives Out and
                // also sets the connected service's own direction to None, so this call can change
                // the contract's service.
                switch (connectedService.Direction)
                {
                    case Direction.None:
                        service.Direction = Direction.Out;
                        break;
                    case Direction.Bidirectional:
                        service.Direction = Direction.Both;
                        break;
                    case Direction.Both:
                        service.Direction = Direction.Bidirectional;
                        break;
                    case Direction.Out:
                        service.Direction = Direction.None;
                        break;
                    default:
                        service.Direction = Direction.Out;
                        connectedService.Direction = Direction.None;
                        break;
                }
            }

            return service;
        }

        /// <summary>
        /// Replaces the Items of the service and system parcels with the items still in use and
        /// reports each removed name to the importer. A null pallet is left untouched.
        /// </summary>
        internal static void RemoveOrphanItems(CYNOVIK.Libraries.Model.Parcels.Pallet pallet, Importer _importer)
        {
            // These start empty, so a pallet with no integration parcel keeps no services, and one
            // with no service parcel keeps no systems.
            var serviceNames = new HashSet<string>();
            var systemNames = new HashSet<string>();
            if (pallet != null)
            {
                // Only the first parcel of each type is considered.
                var integrationParcel = pallet.Data.FirstOrDefault(p => p.ParcelTypeId == CYNOVIK.Libraries.Model.Parcels.Types.ParcelType.Integration);
                var serviceParcel = pallet.Data.FirstOrDefault(p => p.ParcelTypeId == CYNOVIK.Libraries.Model.Parcels.Types.ParcelType.Service);
                var systemParcel = pallet.Data.FirstOrDefault(p => p.ParcelTypeId == CYNOVIK.Libraries.Model.Parcels.Types.ParcelType.System);
                if (integrationParcel != null)
                {
                    serviceNames = UsedServices(integrationParcel.Items.Cast<Integration>().ToList());
                }
                
                if (serviceParcel != null)
                {
                    var serviceItems = new List<object>();
                    foreach(var i in serviceParcel.Items.Cast<Service>().ToList())
                    {
                        if (serviceNames.Contains(i.Name))
                        {
                            serviceItems.Add(i);
                        }
                        else
                        {
                            _importer.AddExcludedOrphanServicesToOutputReport(i.Name);
                        }
                    }
                    serviceParcel.Items = serviceItems;
                }

                // Systems are gathered from the already filtered services, so a system used only
                // by an orphan service is removed too. Example: S1 is linked by an integration and
                // owns system A, while orphan S2 owns B; S2 goes, then B goes, and A stays.
                if (serviceParcel != null)
                {
                    systemNames = UsedSystems(serviceParcel.Items.Cast<Service>().ToList());
                }

                if (systemParcel != null)
                {
                    var systemItems = new List<object>();
                    foreach (var i in systemParcel.Items.Cast<CYNOVIK.Libraries.Model.Config.System>().ToList())
                    {
                        if (systemNames.Contains(i.Name))
                        {
                            systemItems.Add(i);
                        }
                        else
                        {
                            _importer.AddExcludedSystemsToOutputReport(i.Name);
                        }
                    }
                    systemParcel.Items = systemItems;
                }
                
            }
        }
    }
}
