/*
 * Converts input service records into Service objects and collects their custom metadata into a
 * caller-supplied shared list. Each input goes through ConvertToService, and both its extra
 * metadata and its own metadata pass to landscapeHelper.AddUniqueCustomMetaData.
 */
using VALRITO.Velbenor.BIPtoIMConverter.Models.Config;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using System.Collections.Generic;
using System.Linq;

namespace VALRITO.Velbenor.BIPtoIMConverter.Helpers
{
    public static class serviceHelper
    {
        public static List<Service> ConvertToServices(this List<service> servicesIn,ref List<CustomMetaData> customMetaDatas, Importer importer)
        {
            List<Service> output = new List<Service>();
            foreach (var servicein in servicesIn)
            {
                List<CustomMetaData> cmds;
                var service = servicein.ConvertToService(out cmds, importer);
                output.Add(service);

                landscapeHelper.AddUniqueCustomMetaData(customMetaDatas,cmds);
                landscapeHelper.AddUniqueCustomMetaData(customMetaDatas, service.CustomMetaDatas);

                // This runs after the merge, so the shared list still receives entries that this
                // filter then drops from the service.
                service.CustomMetaDatas = service.CustomMetaDatas.Where(cmd => !landscapeHelper.RemoveCustomMetaDataIfEmpty(cmd)).ToList();
            }
            return output;
        }
    }
}
