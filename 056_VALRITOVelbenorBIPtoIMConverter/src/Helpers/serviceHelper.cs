/*
 * Converts each export service to a Service. Its common definitions and its own metadata are
 * passed to AddUniqueCustomMetaData for the shared list. The service then keeps only entries
 * RemoveCustomMetaDataIfEmpty does not flag. A direction value that ConvertToService does not
 * recognise throws, and nothing here catches it.
 */
using System.Collections.Generic;
using System.Linq;
using VALRITO.Velbenor.BIPtoIMConverter.Helpers;
using VALRITO.Velbenor.BIPtoIMConverter.Models.Config;
using CYNOVIK.Libraries.Model.Config;

namespace VALRITO.Velbenor.BIPtoIMConverter.Helpers
{
    public static class serviceHelper
    {
        public static List<Service> ConvertToServices(this List<service> servicesIn, ref List<CustomMetaData> customMetaDatas, Importer importer)
        {
            List<Service> services = new List<Service>();

            foreach(service fromService in servicesIn)
            {
                List<CustomMetaData> cmds;
                Service service = fromService.ConvertToService(out cmds, importer);
                services.Add(service);

                landscapeHelper.AddUniqueCustomMetaData(customMetaDatas, cmds);
                landscapeHelper.AddUniqueCustomMetaData(customMetaDatas, service.CustomMetaDatas);

                service.CustomMetaDatas = service.CustomMetaDatas.Where(cmd => !landscapeHelper.RemoveCustomMetaDataIfEmpty(cmd)).ToList();
            }

            return services;
        }
    }
}
