// Part of the SQL Server stand-in: cnfg_SearchFieldExpressionTypes_* and
// cnfg_SearchFieldExpressions_* (017), which the Logging Service syncs its expression plug-ins with.
using System.Collections.Generic;
using System.Linq;
using SqlServer.Engine;

namespace SqlServer.Procedures
{
    public sealed class SearchFields : ProcedureArea
    {
        public override void Register(Registry r)
        {
            // SearchFieldExpressionTypes.Query splits at PluginGUID (the Assembly: PluginGUID, Version).
            var assembly = Join.Split("PluginGUID", "Version");
            r.Joins("cnfg.SearchFieldExpressionTypes", assembly);

            // SearchFieldExpressions.Query splits at SearchFieldExpressionTypeId, PluginGuid, MessageTypeId.
            r.Joins("cnfg.SearchFieldExpressions",
                Join.Reference("SearchFieldExpressionTypeId", "cnfg.SearchFieldExpressionTypes"),
                assembly,
                Join.Through("cnfg.MessageTypesInSearchFieldExpression", "SearchFieldExpressionId", "MessageTypeId", "cnfg.MessageTypes"));

            // @messageTypes (IntArrayTableType) becomes the expression's whole set of message types.
            r.Procedure("cnfg_MessageTypesInSearchFieldExpression_Merge", call =>
            {
                var links = call.Table("cnfg.MessageTypesInSearchFieldExpression");
                var expressionId = call["searchFieldExpressionId"];
                var wanted = ((TableValue)call["messageTypes"]).Rows.Select(row => row[0]).ToList();
                foreach (var link in links.Where("SearchFieldExpressionId", expressionId).ToList())
                {
                    if (!wanted.Any(w => Values.Equal(w, link.Get("MessageTypeId")))) links.Delete(link);
                }
                foreach (var messageTypeId in wanted)
                {
                    if (!links.Where("SearchFieldExpressionId", expressionId).Any(l => Values.Equal(l.Get("MessageTypeId"), messageTypeId)))
                    {
                        links.Insert(new[]
                        {
                            new KeyValuePair<string, object>("MessageTypesInSearchFieldExpressionId", links.NextId()),
                            new KeyValuePair<string, object>("SearchFieldExpressionId", expressionId),
                            new KeyValuePair<string, object>("MessageTypeId", messageTypeId),
                        });
                    }
                }
            });
        }
    }
}
