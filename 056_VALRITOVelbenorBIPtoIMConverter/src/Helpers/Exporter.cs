/*
 * Writes a pallet to disk as JSON files, one per parcel, but splits integration parcels into
 * chunks of 100 items and service parcels into chunks of 200, each chunk in its own file. Each
 * file holds a new pallet carrying the source pallet's header fields and a single parcel.
 * FileNameSuffix and the creation time name each file, and chunked types also get a part number.
 * Paths are bare file names, so files land in the process's current directory and replace any file
 * of the same name.
 */
using CYNOVIK.Libraries.Model.Parcels;
using System;
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.Model.Config;
using Config = VALRITO.Velbenor.BIPtoIMConverter.Models.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace VALRITO.Velbenor.BIPtoIMConverter.Helpers
{
    public class Exporter
    {
        /// <summary>
        /// A null pallet writes nothing. An integration or service parcel with no items also writes
        /// nothing, since splitting an empty list yields no chunks.
        /// </summary>
        public void Export(Pallet pallet)
        {

            if (pallet != null)
            {
                foreach (var parcel in pallet.Data)
                {
                    if (parcel.ParcelTypeId == CYNOVIK.Libraries.Model.Parcels.Types.ParcelType.Integration)
                    {
                        List<Integration> integrations = parcel.Items.Cast<CYNOVIK.Libraries.Model.Config.Integration>().ToList();
                        List<List<Integration>> splitIntegrations = SplitListIntoMultipleList(integrations, 100).ToList();

                        for (int i = 0; i < splitIntegrations.Count; i++)
                        {
                            Pallet splitPallet = CreatePallet(pallet);

                            Parcel parc = new Parcel(CYNOVIK.Libraries.Model.Parcels.Types.ParcelType.Integration)
                            {
                                Items = splitIntegrations[i].Cast<object>().ToList(),
                            };
                            splitPallet.Data = new List<Parcel>() {
                                parc
                            };
                            // The file name holds type code, type name, a 1-based part number and
                            // the creation time with colons and date slashes replaced, since neither is allowed
                            // in Windows file names.
                            WriteToFileJson(splitPallet, string.Format("{0}_{1}_imexport_{2}.json", FileNameSuffix(splitPallet), i + 1, pallet.Created.ToString().Replace(':', '_').Replace('/', '-')));
                        }
                    }
                    else if (parcel.ParcelTypeId == CYNOVIK.Libraries.Model.Parcels.Types.ParcelType.Service)
                    {
                        List<Service> services = parcel.Items.Cast<Service>().ToList();
                        List<List<Service>> splitServices = SplitListIntoMultipleList(services, 200).ToList();

                        for (int i=0; i< splitServices.Count; i++)
                        {
                            Pallet splitPallet = CreatePallet(pallet);

                            Parcel parc = new Parcel(CYNOVIK.Libraries.Model.Parcels.Types.ParcelType.Service)
                            {
                                Items = splitServices[i].Cast<object>().ToList(),
                            };
                            splitPallet.Data = new List<Parcel>() {
                                parc
                            };
                            // Example: the second chunk of a service parcel is named "3_", the
                            // parcel type name, "_2_imexport_", the cleaned creation time and
                            // ".json".
                            WriteToFileJson(splitPallet, string.Format("{0}_{1}_imexport_{2}.json", FileNameSuffix(splitPallet), i + 1, pallet.Created.ToString().Replace(':', '_').Replace('/', '-')));
                        }
                    }
                    else
                    {
                        Pallet splitPallet = CreatePallet(pallet);
                        splitPallet.Data = new List<Parcel>() { parcel };
                        // Parcels of any other type are written whole, with no part number.
                        WriteToFileJson(splitPallet, string.Format("{0}_imexport_{1}.json", FileNameSuffix(splitPallet), pallet.Created.ToString().Replace(':', '_').Replace('/', '-')));
                    }                    
                }
            }
        }

        /// <summary>
        /// Copies only the header fields; Data is left for the caller to set to the one parcel of
        /// that file.
        /// </summary>
        private static Pallet CreatePallet(Pallet pallet)
        {
            return new Pallet()
            {
                Created = pallet.Created,
                CreatedBy = pallet.CreatedBy,
                Description = pallet.Description,
                SourceCustomer = pallet.SourceCustomer,
                SourceEnvironment = pallet.SourceEnvironment,
                SourceVersion = pallet.SourceVersion
            };
        }

        /// <summary>
        /// Lazily yields consecutive slices of at most nSize items; 250 items with a size of 100
        /// give slices of 100, 100 and 50. A size of zero or less, or an empty list, yields
        /// nothing.
        /// </summary>
        public static IEnumerable<List<T>> SplitListIntoMultipleList<T>(List<T> integrations, int nSize)
        {
            if (nSize>0)
            {
                for (int i = 0; i < integrations.Count; i += nSize)
                {
                    yield return integrations.GetRange(i, Math.Min(nSize, integrations.Count - i));
                }
            }
        }

        /// <summary>
        /// Joins a type code and the first parcel's type name with an underscore. The code is 1 for
        /// production status attributes, 2 for systems, 3 for services and 4 for integrations. Any
        /// other type gets no code, so the name starts with "_", and a pallet without parcels gives
        /// "_" alone.
        /// </summary>
        private string FileNameSuffix(Pallet splitPallet)
        {
            string fileType = "";
            string fileTypeName = "";

            if (splitPallet != null && splitPallet.Data.Count > 0)
            {
                if (splitPallet.Data[0].ParcelTypeId == CYNOVIK.Libraries.Model.Parcels.Types.ParcelType.InformationSourceAttributes_ProductionStatus)
                {
                    fileType = "1";
                }
                else if (splitPallet.Data[0].ParcelTypeId == CYNOVIK.Libraries.Model.Parcels.Types.ParcelType.System)
                {
                    fileType = "2";
                }
                else if (splitPallet.Data[0].ParcelTypeId == CYNOVIK.Libraries.Model.Parcels.Types.ParcelType.Service)
                {
                    fileType = "3";
                }
                else if (splitPallet.Data[0].ParcelTypeId == CYNOVIK.Libraries.Model.Parcels.Types.ParcelType.Integration)
                {
                    fileType = "4";
                }
                fileTypeName = splitPallet.Data[0].ParcelTypeName;
            }
            
            return fileType + "_" + fileTypeName;
        }

        /// <summary>
        /// Converts the object to a Newtonsoft JObject and writes its text form, which
        /// JToken.ToString indents, to the given path.
        /// </summary>
        public static void WriteToFileJson<T>(T settingsModel, string path)
        {
            JObject jobject = JObject.FromObject(settingsModel);
            WriteToSettingsFile(jobject.ToString(), path);
        }

        private static void WriteToSettingsFile(string settings, string path)
        {
            File.WriteAllText(path, settings);
        }
    }
}
