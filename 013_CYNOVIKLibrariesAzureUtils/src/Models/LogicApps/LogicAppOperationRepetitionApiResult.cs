namespace CYNOVIK.Libraries.Azure.Utils.Models.LogicApps
{
    /// <summary>
    /// Repetition scope name and item index as returned.
    /// </summary>
    public class LogicAppOperationRepetitionApiResult
    {
        /// <summary>
        /// Gets or sets the scope name.
        /// </summary>
        public string scopeName { get; set; }
        /// <summary>
        /// Gets or sets the item index.
        /// </summary>
        public int itemIndex { get; set; }
    }
}
