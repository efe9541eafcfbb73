namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// Stored as a byte, so values are limited to 0–255.
    /// </summary>
    public enum CustomizedColumsConfigurationType : byte
    {
        Default,
        Advanced,
        DisplayFieldConfiguration,

        /// <summary>
        /// Columns saved on the view itself, and columns taken from a display field configuration.
        /// </summary>
        CustomConfiguration = Advanced,
        Save = Advanced,
        DisplayColumnsOnDisplayFieldConfiguration = DisplayFieldConfiguration
    }
}
