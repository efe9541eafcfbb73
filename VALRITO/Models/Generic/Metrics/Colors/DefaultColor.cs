namespace VALRITO.Models.Generic.Metrics.Colors
{
    /// <summary>
    /// The palette ColorPallet draws from: the product's blue and red, black, and two shades of
    /// the Material Design palette (name_shade).
    /// </summary>
    public enum DefaultColor
    {
        Blue,
        Red,
        Black,
        deep_orange_600,
        lightblue_600
    }
}
