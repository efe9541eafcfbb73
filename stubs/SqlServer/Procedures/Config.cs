// Part of the SQL Server stand-in: the config database's cnfg_* procedures of the DAL (017) where
// the general naming rule needs to know more: parameters whose column (the model property the DAL
// maps) has another name, and the joined rows of its multi-mapped reads.
using SqlServer.Engine;

namespace SqlServer.Procedures
{
    public sealed class Config : ProcedureArea
    {
        public override void Register(Registry r)
        {
            // LogAgents.Query splits at BizTalkLogAgentId and LogStatusCodeId.
            r.Joins("cnfg.LogAgents", Join.Children("cnfg.BizTalkLogAgents", "LogAgentId"), Join.Children("cnfg.LogStatusCodes", "LogAgentId"));

            // EndPoints: Insert passes @direction, the selects @directionId (property DirectionId).
            r.Alias("cnfg.EndPoints", "direction", "DirectionId");
            // EndPoints.QueryWithDefaultMessageType splits at EndPointTypeId, LogAgentId, MessageTypeId;
            // EndPoints.Query (Insert, Update and the SelectBy...Id reads) at the first two only.
            var endPointType = Join.Reference("EndPointTypeId", "cnfg.EndPointTypes");
            var logAgent = Join.Reference("LogAgentId", "cnfg.LogAgents");
            r.Joins("cnfg.EndPoints", endPointType, logAgent, Join.Reference("DefaultMessageTypeId", "cnfg.MessageTypes"));
            foreach (var name in new[] { "Insert", "Update", "SelectByMessageViewId", "SelectByServiceId", "SelectByIntegrationId" })
            {
                r.Joins("cnfg_EndPoints_" + name, endPointType, logAgent);
            }

            // MessageTypes: SelectByName takes @messageTypeName; Insert/Update pass @daysToKeepMessages
            // for the property DaysToKeepBodies.
            r.Alias("cnfg.MessageTypes", "messageTypeName", "Name");
            r.Alias("cnfg.MessageTypes", "daysToKeepMessages", "DaysToKeepBodies");
        }
    }
}
