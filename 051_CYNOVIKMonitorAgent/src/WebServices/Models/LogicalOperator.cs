namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    #region public enum

    /// <summary>
    /// The types of logical operators on expressions
    /// </summary>
    public enum LogicalOperator
    {
        /// <summary>
        /// Evaluated as (A && B)
        /// </summary>
        AND,

        /// <summary>
        /// Evaluated as (A || B)
        /// </summary>
        OR,
    }
    #endregion
}
