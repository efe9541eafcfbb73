namespace CYNOVIK.Libraries.Plugins.Core.CustomFieldPlugin.Models
{
    /// <summary>
    /// The numeric values are explicit, so stored or serialized values keep their meaning only
    /// while these numbers stay the same.
    /// </summary>
    public enum ProcessingState
	{
        // Fields

		Unprocessed = 0, //The message has not been processed
		Processed = 1, //The message has been sucessfully processed
		CompletedWithWarnings = 2, //The message has been processed but there were some warnings
        Failed = 3 //The message failed to process because of errors
	}
}
