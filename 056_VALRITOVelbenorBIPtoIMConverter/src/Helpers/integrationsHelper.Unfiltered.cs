/*
 * Converts every export integration to an Integration, with no filtering, resolving contract ids
 * against contractsList. Its common definitions and its own metadata are passed to
 * AddUniqueCustomMetaData for the shared list. The integration then keeps only entries that
 * RemoveCustomMetaDataIfEmpty does not flag. Entries removed here have already been collected into
 * the shared list.
 */
using System.Collections.Generic;
using System.Linq;
using VALRITO.Velbenor.BIPtoIMConverter.Models.Config;
using CYNOVIK.Libraries.Model.Config;

namespace VALRITO.Velbenor.BIPtoIMConverter.Helpers
{
    public static class integrationsHelper
    {
        public static List<Integration> ConvertToIntegrations(this List<integration> integrationsIn, ref List<CustomMetaData> customMetaDatas, List<contract> contractsList, Importer importer)
        {
            List<Integration> integrations = new List<Integration>();

            foreach (integration fromIntegration in integrationsIn)
            {
                List<CustomMetaData> cmds;
                Integration i = fromIntegration.ConvertToIntegration(contractsList, out cmds, importer);
                integrations.Add(i);

                landscapeHelper.AddUniqueCustomMetaData(customMetaDatas, cmds);
                landscapeHelper.AddUniqueCustomMetaData(customMetaDatas, i.CustomMetaDatas);
                i.CustomMetaDatas = i.CustomMetaDatas.Where(cmd => !landscapeHelper.RemoveCustomMetaDataIfEmpty(cmd)).ToList();
            }

            return integrations;
        }
    }
}
