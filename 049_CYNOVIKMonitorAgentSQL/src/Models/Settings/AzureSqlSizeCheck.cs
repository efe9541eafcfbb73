/*
 * Size check settings for an Azure database: an on/off flag, warning and error sizes as ints, a
 * description and an evaluation type.
 */
namespace CYNOVIK.MonitorAgent.SQL.Models.Settings
{
    public class AzureSqlSizeCheck
    {
        public bool Enabled { get; set; }

        public int WarningSize { get; set; }

        public int ErrorSize { get; set; }

        public string Description { get; set; }


        public SizeEvaluationType SizeEvaluationType { get; set; }
    }
}
