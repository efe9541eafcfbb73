/*
 * Holds one Azure database's name and its size figures as text; code outside this assembly can set
 * only the name.
 */
namespace CYNOVIK.MonitorAgent.SQL.Models
{
    public class AzureDatabaseSize
    {
        public string DatabaseName { get; set; }

        public string MaxSize { get; internal set; }
        public string EvaluationText { get; internal set; }
        public string EvaluationSize { get; internal set; }

    }
}
