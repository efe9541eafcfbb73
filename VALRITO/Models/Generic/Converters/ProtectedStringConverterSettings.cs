namespace VALRITO.Models.Generic.Converters
{
    /// <summary>
    /// How a ProtectedStringConverter treats string values: IgnoreProtectAttribute leaves them as
    /// they are, Decrypt writes a protected value in place of its masked text, and
    /// UseReplacementDictionary reads a masked text back as the value it stands for.
    /// </summary>
    public enum ProtectedStringConverterSettings
    {
        IgnoreProtectAttribute,
        Decrypt,
        UseReplacementDictionary
    }
}
