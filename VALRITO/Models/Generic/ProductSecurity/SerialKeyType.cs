namespace VALRITO.Models.Generic.ProductSecurity
{
    /// <summary>
    /// The kind of licence a key grants; None for a key that grants nothing.
    /// </summary>
    public enum SerialKeyType
    {
        None,
        Trial
    }
}
