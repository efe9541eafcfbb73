/*
 * Turns an export actor into a System. The name is "baselineId - name", so baselineId "A1" and
 * name "Billing" give "A1 - Billing". The description is summary and description joined by CRLF.
 * Its own metadata comes from attachments and customMetaData. Common definitions are returned
 * separately through the out list.
 */
using System.Collections.Generic;
using VALRITO.Velbenor.BIPtoIMConverter.Helpers;
using VALRITO.Velbenor.BIPtoIMConverter.Models.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config;

namespace VALRITO.Velbenor.BIPtoIMConverter.Models.Config
{
    using System = CYNOVIK.Libraries.Model.Config.System;

    public class actor : landscapeBase
    {
        internal System ConvertToSystem(out List<CustomMetaData> commonCustomMetaDatas, Importer importer)
        {
            System system = new System();

            system.Name = $"{baselineId} - {name}";
            system.Description = $"{summary}\r\n{description}";

            List<CustomMetaData> cmds = new List<CustomMetaData>();
            landscapeHelper.AddAttachments(cmds, attachments, importer);
            landscapeHelper.AddCustomMetaData(cmds, customMetaData, CustomMetaDataRepositoryTypes.System, system.Name,
                importer);
            system.CustomMetaDatas = cmds;

            commonCustomMetaDatas = new List<CustomMetaData>();
            landscapeHelper.AddCommonCustomMetaData(commonCustomMetaDatas, customMetaData,
                CustomMetaDataRepositoryTypes.System);

            return system;
        }
    }
}
