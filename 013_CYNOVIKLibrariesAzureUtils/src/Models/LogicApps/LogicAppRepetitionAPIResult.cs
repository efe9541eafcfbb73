namespace CYNOVIK.Libraries.Azure.Utils.Models.LogicApps
{
    /// <summary>
    /// One repetition resource; name holds the scope name.
    /// </summary>
    public class LogicAppRepetitionApiResult
    {
        /// <summary>
        /// Gets or sets the resource identifier.
        /// </summary>
        public string id { get; set; }
        /// <summary>
        /// Gets or sets the scope name.
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// Gets or sets the resource type.
        /// </summary>
        public string type { get; set; }
    }
}
