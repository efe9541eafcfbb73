/*
 * Converts each export contract to a Contract, resolving its provider against serviceParcel. Its
 * common definitions and its own metadata are passed to AddUniqueCustomMetaData for the shared
 * list. The contract then keeps only entries that RemoveCustomMetaDataIfEmpty does not flag.
 * Because collection comes first, filtered entries still reach the shared list.
 */
using System.Collections.Generic;
using System.Linq;
using VALRITO.Velbenor.BIPtoIMConverter.Models.Config;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Parcels;

namespace VALRITO.Velbenor.BIPtoIMConverter.Helpers
{
    public static class contractHelper
    {
        public static List<Contract> ConvertToContracts(this List<contract> contractsIn, ref List<CustomMetaData> customMetaDatas, Importer importer, Parcel serviceParcel)
        {
            List<Contract> contracts = new List<Contract>();

            foreach (contract fromContract in contractsIn)
            {
                List<CustomMetaData> cmds;
                Contract c = fromContract.ConvertToContract(out cmds, importer, serviceParcel);
                contracts.Add(c);

                landscapeHelper.AddUniqueCustomMetaData(customMetaDatas, cmds);
                landscapeHelper.AddUniqueCustomMetaData(customMetaDatas, c.CustomMetaDatas);
                c.CustomMetaDatas = c.CustomMetaDatas.Where(cmd => !landscapeHelper.RemoveCustomMetaDataIfEmpty(cmd)).ToList();
            }

            return contracts;
        }
    }
}
