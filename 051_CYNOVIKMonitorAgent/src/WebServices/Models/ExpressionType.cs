namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    #region public enum

    /// <summary>
    /// The types of response expressions
    /// </summary>
    public enum ExpressionType
    {
        /// <summary>
        /// A regex expression test using Regex: Regex.Match
        /// </summary>
        RegEx,

        /// <summary>
        /// A regex expression test using: Regex.IsMatch
        /// </summary>
        RegExIsMatch,

        /// <summary>
        /// An XPath expression to be tested on the result
        /// </summary>
        XPath,

        /// <summary>
        /// A JsonPath to be tested on the result
        /// </summary>
        JsonPath
    }
    #endregion
}
