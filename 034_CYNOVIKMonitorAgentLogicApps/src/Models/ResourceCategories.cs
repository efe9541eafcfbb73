/*
 * Category names for Logic Apps, their runs and their connectors, kept as compile-time string
 * constants.
 */
namespace CYNOVIK.MonitorAgent.LogicApps.Models
{
    public static class ResourceCategories
    {
        public const string LOGICAPP = "Logic App";
        public const string LOGICAPPLASTRUN = "Logic App - Runs";
        public const string LOGICAPPCONNECTORS = "Logic App - Connectors";
    }
}
