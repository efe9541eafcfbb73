namespace CYNOVIK.Libraries.Contracts.RestApi.Log
{
    /// <summary>
    /// One validation or receipt error. ValidationHelper puts the member name in Title.
    /// </summary>
    public class LogReceiptErrorMessage
    {
        /// <summary>
        /// The title of the error. May be a field name
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// A clear error description
        /// </summary>
        public string Message { get; set; }

        public string Code { get; set; }
    }
}
