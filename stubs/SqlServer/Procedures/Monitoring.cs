// Part of the SQL Server stand-in: the config database's procedures the Monitoring Service (064)
// reads where the general naming rule needs to know more.
using SqlServer.Engine;

namespace SqlServer.Procedures
{
    public sealed class Monitoring : ProcedureArea
    {
        public override void Register(Registry r)
        {
            // Alarms.Query splits at PluginGUID (the plug-in's assembly: PluginGUID, Version) and
            // StylesheetId (the alarm's stylesheet).
            r.Joins("cnfg.Alarms", Join.Split("PluginGUID", "Version"), Join.Reference("StylesheetId", "cnfg.Stylesheets"));

            // MonitorAgents.Query splits at ResourceId, CategoryId and ApplicationId: the agent's
            // resources, categories and applications.
            r.Joins("cnfg.MonitorAgents", Join.Children("cnfg.Resources", "MonitorAgentId"), Join.Children("cnfg.Categories", "MonitorAgentId"), Join.Children("cnfg.Applications", "MonitorAgentId"));
        }
    }
}
