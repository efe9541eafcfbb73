/*
 * Builds a Pallet from a baseline export, reading only its first landscape, as four parcels:
 * systems, services, integrations and custom metadata. A single customMetaDatas list is passed by
 * ref through each ConvertTo* call and collects metadata definitions from every converted item. It
 * is emitted last, after normalising. Services must be converted before contracts, because
 * contract conversion looks up providers among the items already in servicesParcel. Contracts that
 * found a provider are then appended to the services parcel as services. The finished pallet goes
 * through ConverterHelper.RemoveOrphanItems before it is returned.
 */
using VALRITO.Velbenor.BIPtoIMConverter.Models;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Parcels;
using CYNOVIK.Libraries.Model.Parcels.Types;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace VALRITO.Velbenor.BIPtoIMConverter.Helpers
{
    using System = CYNOVIK.Libraries.Model.Config.System;

    /// <summary>
    /// Counts how many table values share one column layout. Name is the key: the column names
    /// concatenated with no separator. Columns keeps the layout of the first value seen under that
    /// key.
    /// </summary>
    public class ColumnHelperClass
    {
        public string Name { get; set; }
        public int Count { get; set; }
        public List<landscapeHelper.CustomMetaDataValueTableColumn> Columns { get; set; }
    }

    public class Converter
    {
        private readonly Importer _importer;

        public Converter(Importer importer)
        {
            _importer = importer;
        }

        public Pallet Convert(baselineexport import)
        {
            Pallet palletIm = new Pallet();
            palletIm.Data = new List<Parcel>();

            //################SYSTEMS
            List<CustomMetaData> customMetaDatas = new List<CustomMetaData>();
            // Only landscape[0] is converted, and any further landscapes are ignored.
            List<System> systems = import.landscape[0].actors.ConvertToSystems(ref customMetaDatas, _importer);
            Parcel systemsParcel = new Parcel { ParcelTypeId = ParcelType.System, Items = new List<object>() };
            // Items are added in Name order, so each parcel's order is independent of the export
            // order.
            foreach (System system in systems.OrderBy(s => s.Name))
            {
                ((List<object>)systemsParcel.Items).Add(system);
            }
            palletIm.Data.Add(systemsParcel);

            //################SERVICES
            List<Service> services = import.landscape[0].services.ConvertToServices(ref customMetaDatas, _importer);
            Parcel servicesParcel = new Parcel { ParcelTypeId = ParcelType.Service, Items = new List<object>() };
            foreach (Service service in services.OrderBy(s => s.Name))
            {
                ((List<object>)servicesParcel.Items).Add(service);
            }
            // At this point servicesParcel holds only services converted from the export, so
            // contracts can resolve providers only against those.
            List<Contract> contracts = import.landscape[0].contracts.ConvertToContracts(ref customMetaDatas, _importer, servicesParcel);
            Service contractParentService = null;
            foreach (Contract contract in contracts.OrderBy(c => c.Name))
            {
                // When no Provider, don't create service!
                if (contract.Service == null) { continue; } 
                // Runs only after every export service is in the parcel. The services built from
                // contracts are appended after the name-sorted export services, in contract name
                // order.
                contractParentService = ConverterHelper.ConvertContractToService(contract);
                ((List<object>)servicesParcel.Items).Add(contractParentService);
            }
            palletIm.Data.Add(servicesParcel);

            //################INTEGRATIONS
            List<Integration> integrations = import.landscape[0].integrations.ConvertToIntegrations(ref customMetaDatas, import.landscape[0].contracts, _importer);
            Parcel integrationsParcel = new Parcel { ParcelTypeId = ParcelType.Integration, Items = new List<object>() };
            foreach (Integration integration in integrations.OrderBy(i => i.Name))
            {
                ((List<object>)integrationsParcel.Items).Add(integration);
            }
            palletIm.Data.Add(integrationsParcel);

            //################CUSTOMMETADATA
            Parcel customMetaDatasParcel = new Parcel { ParcelTypeId = ParcelType.CustomMetaData, Items = new List<object>() };
            foreach (CustomMetaData customMetaData in customMetaDatas.OrderBy(cmd => cmd.Name))
            {
                // Contracts end up as services in the services parcel, so contract-scoped
                // definitions are re-scoped to Service.
                if (customMetaData.RepositoryTypes == CustomMetaDataRepositoryTypes.Contract)
                {
                    customMetaData.RepositoryTypes = CustomMetaDataRepositoryTypes.Service;
                }


                // Every value of a table-type definition is parsed as a table. All of them are
                // then replaced by one value: the most common column layout with no data rows.
                if (customMetaData.DataType == CustomMetaDataType.VALRITOTable)
                {
                    // Try to merge outnumbered values

                    CustomValue customValue = new CustomValue
                    {
                        Description = "Default table layout",
                        Value = "{ Columns: [{ Name: \"Column\" }], Data: [] }"
                    };

                    Dictionary<string, ColumnHelperClass> dict = new Dictionary<string, ColumnHelperClass>();

                    foreach (CustomValue value in customMetaData.CustomValues)
                    {
                        var cmvtValue = JsonConvert.DeserializeObject<landscapeHelper.CustomMetaDataValueTable>(value.Value);
                        string fullname = "";
                        foreach (string name in cmvtValue.Columns.Select(c => c.Name))
                        {
                            // Keys join names without a separator. Columns ["A","BC"] and
                            // ["AB","C"] both give "ABC" and are counted as one layout.
                            fullname += name;
                        }

                        // Values whose column names are all blank or missing are not counted
                        // toward any layout.
                        if (!string.IsNullOrWhiteSpace(fullname))
                        {
                            if (!dict.ContainsKey(fullname))
                            {
                                dict.Add(fullname, new ColumnHelperClass { Name = fullname, Count = 1, Columns = cmvtValue.Columns});
                            }
                            else
                            {
                                dict[fullname].Count++;
                            }
                        }
                    }

                    // When no value had named columns, the default single "Column" layout set
                    // above is kept.
                    if (dict.Count > 0)
                    {
                        int max = dict.Max(kvp => kvp.Value.Count);
                        // For example, layouts counted 3 and 1 give max 3, and the first is used.
                        // On a tie, First takes whichever tied entry the dictionary enumerates
                        // first.
                        var item = dict.First(kvp => kvp.Value.Count == max);

                        customValue.Value = JsonConvert.SerializeObject(new landscapeHelper.CustomMetaDataValueTable{ Columns  = item.Value.Columns, Data = new List<List<string>>()});
                    }

                    // The definition leaves with exactly one value, whatever number it had before.
                    customMetaData.CustomValues = new List<CustomValue>{customValue};
                }

                // Every emitted definition and each of its values is marked active, whatever state
                // it arrived in.
                customMetaData.IsActive = true;
                foreach (CustomValue value in customMetaData.CustomValues)
                {
                    value.IsActive = true;
                }

                ((List<object>)customMetaDatasParcel.Items).Add(customMetaData);
            }
            palletIm.Data.Add(customMetaDatasParcel);

            palletIm.SourceCustomer = "velbenor";
            palletIm.SourceEnvironment = "Convert";
            palletIm.SourceVersion = "4.2.0.0";
            palletIm.Description = "Convert of Baseline export to IM";
            // The creation time is recorded in UTC. CreatedBy is the Windows account running the
            // conversion.
            palletIm.Created = DateTime.UtcNow;
            palletIm.CreatedBy = WindowsIdentity.GetCurrent().Name;

            // Runs only after all four parcels are in the pallet.
            ConverterHelper.RemoveOrphanItems(palletIm, _importer);

            return palletIm;
        }
    }
}
