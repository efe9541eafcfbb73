/*
 * One response body test: an expression, its expected result, and the operator combining it with
 * others.
 */
namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    public class BodyEvaluation
    {
        public ExpressionType ExpressionType { get; set; }
        public string Expression { get; set; }
        public string ExpectedResult { get; set; }
        public LogicalOperator LogicalOperator { get; set; }
    }
}
