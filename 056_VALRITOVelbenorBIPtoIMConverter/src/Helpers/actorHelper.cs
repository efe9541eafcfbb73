/*
 * Converts each export actor to a System. Both its common definitions and its own metadata are
 * passed to AddUniqueCustomMetaData for the shared list. Afterwards the system keeps only entries
 * that RemoveCustomMetaDataIfEmpty does not flag. Collection happens before filtering, so entries
 * dropped from the system still reach the shared list.
 */
using System.Collections.Generic;
using System.Linq;
using VALRITO.Velbenor.BIPtoIMConverter.Models.Config;
using CYNOVIK.Libraries.Model.Config;

namespace VALRITO.Velbenor.BIPtoIMConverter.Helpers
{
    using System = CYNOVIK.Libraries.Model.Config.System;

    public static class actorHelper
    {
        public static List<System> ConvertToSystems(this List<actor> actors, ref List<CustomMetaData> customMetaDatas,
            Importer importer)
        {
            List<System> systems = new List<System>();

            foreach (actor actor in actors)
            {
                List<CustomMetaData> cmds;
                System system = actor.ConvertToSystem(out cmds, importer);
                systems.Add(system);

                landscapeHelper.AddUniqueCustomMetaData(customMetaDatas, cmds);
                landscapeHelper.AddUniqueCustomMetaData(customMetaDatas, system.CustomMetaDatas);
                system.CustomMetaDatas = system.CustomMetaDatas.Where(cmd => !landscapeHelper.RemoveCustomMetaDataIfEmpty(cmd)).ToList();
            }

            return systems;
        }
    }
}
