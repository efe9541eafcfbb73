namespace CYNOVIK.Libraries.Azure.Utils.Models.LogicApps
{
    /// <summary>
    /// Scope name and item index of one repetition in a loop.
    /// </summary>
    public class LogicAppOperationRepetition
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
