namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// Stored as a byte, so values are limited to 0–255.
    /// </summary>
    public enum CustomizedColumsConfigurationType : byte
    {
        Default,
        Advanced,
        DisplayFieldConfiguration
    }
}
