/*
 * Converts export integrations and drops those ConverterHelper.CustomFilter rejects. On each kept
 * integration, same-named custom metadata entries are merged into one before its definitions go
 * into the shared list. After that it keeps only entries RemoveCustomMetaDataIfEmpty does not
 * flag. The merge changes the integration in place, so it must run before the shared list is
 * updated.
 */
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.Model.Config;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALRITO.Velbenor.BIPtoIMConverter.Helpers
{
    public static class integrationsHelper
    {
        public static List<CYNOVIK.Libraries.Model.Config.Integration> ConvertToIntegrations(this List<Models.Config.integration> integrationsIn, ref List<CustomMetaData> customMetaDatas, List<Models.Config.contract> contracts, Importer importer)
        {
            List<CYNOVIK.Libraries.Model.Config.Integration> integrations = new List<Integration>();

            foreach (var integration in integrationsIn)
            {
                CYNOVIK.Libraries.Model.Config.Integration newIntegration = integration.ConvertToIntegration(contracts, out List<CustomMetaData> customMetaDatasIntegration, importer);

                // A rejected integration is skipped before any of its metadata is added, so none
                // of its definitions reach the shared list.
                if (ConverterHelper.CustomFilter(newIntegration, importer))
                {
                    continue;
                }

                // The merge rewrites newIntegration.CustomMetaDatas in place and returns the same
                // instance. The lines below therefore see the merged list.
                CYNOVIK.Libraries.Model.Config.Integration newMergedIntegration = HandleCustomMetaDataDuplication(newIntegration);
                
                integrations.Add(newIntegration);
                landscapeHelper.AddUniqueCustomMetaData(customMetaDatas, customMetaDatasIntegration);
                landscapeHelper.AddUniqueCustomMetaData(customMetaDatas, newIntegration.CustomMetaDatas);
                newIntegration.CustomMetaDatas = newIntegration.CustomMetaDatas.Where(cmd => !landscapeHelper.RemoveCustomMetaDataIfEmpty(cmd)).ToList();
            }
            return integrations;
        }
        /// <summary>
        /// Merges custom metadata entries that share a Name into one entry per name. Merged entries
        /// come first, followed by the entries whose names occur once, in their original order. For
        /// example, [X, Y, X] becomes [merged X, Y]. With no repeated names the list is left
        /// untouched. A null CustomMetaDatas list would throw at Count.
        /// </summary>
        private static CYNOVIK.Libraries.Model.Config.Integration HandleCustomMetaDataDuplication(CYNOVIK.Libraries.Model.Config.Integration integration)
        {
            //Take the first value of duplicates of custom values and ignore the incomming ones.

            if (integration != null)
            {
                List<CustomMetaData> customMetaDatas = integration.CustomMetaDatas;
                List<CustomMetaData> customMetaDatasWithOutDuplicates = new List<CustomMetaData>();
                List<CustomMetaData> duplicateCustomMetaDatas = new List<CustomMetaData>();
                //Get them one by one.
                if (customMetaDatas.Count > 1)
                {
                    //There are multiple custom metadata, but some may be duplicates.

                    var duplicates = customMetaDatas
                          .GroupBy(cmd => cmd.Name)
                          .Where(cmd => cmd.Count() > 1);

                    // duplicates is a deferred query, re-run each time it is counted or enumerated
                    // below.
                    if (duplicates.Count() > 0)
                    {
                        List<CustomMetaData> allDuplicateCustomMetaDatas = new List<CustomMetaData>();
                        var AllDuplicateCustomMetaDatasPerDuplicate = duplicates
                            .Select(dcm2 => dcm2.ToList())
                            .ToList();

                        foreach(var dCmds in AllDuplicateCustomMetaDatasPerDuplicate)
                        {
                            foreach(var dCmd in dCmds)
                            {
                                allDuplicateCustomMetaDatas.Add(dCmd);
                            }
                        }

                        // Removes every member of each repeated group, leaving only the entries
                        // whose names occur once.
                        customMetaDatasWithOutDuplicates = customMetaDatas.Except(allDuplicateCustomMetaDatas).ToList();
                        var duplicateCustomMetaDatasUnmerged = duplicates
                                      .Select(cmd => new { cmd.Key, objs = cmd.ToList() });


                        if (duplicateCustomMetaDatasUnmerged.Count() > 0)
                        {
                            foreach (var dcmum in duplicateCustomMetaDatasUnmerged)
                            {
                                // The merged entry is always Integration-scoped and takes DataType
                                // from the first entry of its group. No other properties of the
                                // originals are carried over.
                                CustomMetaData cmd = new CustomMetaData();
                                cmd.Name = dcmum.Key;
                                cmd.RepositoryTypes = CustomMetaDataRepositoryTypes.Integration;
                                cmd.DataType = dcmum.objs[0].DataType;
                                cmd.CustomValues = new List<CustomValue>();
                                HashSet<CustomValue> customValues = new HashSet<CustomValue>();
                                HashSet<string> customStrings = new HashSet<string>();
                                foreach (var obj in dcmum.objs)
                                {
                                    foreach (var customValue in obj.CustomValues)
                                    {
                                        // Null or empty values are dropped. Uniqueness is by exact
                                        // Value string, and the first CustomValue object with that
                                        // string is kept. For example, "A", "", "A", "B" gives "A"
                                        // and "B".
                                        if (!string.IsNullOrEmpty(customValue.Value))
                                        {
                                            if (!customStrings.Contains(customValue.Value))
                                            {
                                                customValues.Add(customValue);
                                                customStrings.Add(customValue.Value);
                                            }
                                        }
                                    }
                                }

                                cmd.CustomValues = customValues.ToList();
                                duplicateCustomMetaDatas.Add(cmd);
                            }
                            duplicateCustomMetaDatas.AddRange(customMetaDatasWithOutDuplicates);
                            // Replaces the list only in this branch, so an integration without
                            // repeated names keeps its original list.
                            integration.CustomMetaDatas = duplicateCustomMetaDatas;
                        }
                    }
                }
            }

            return integration;
        }

    }
}
