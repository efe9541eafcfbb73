namespace VALRITO.Models.Generic.Metrics.DataSet
{
    /// <summary>
    /// The colours the agents draw their chart lines in; each agent maps them to RGB itself.
    /// </summary>
    public enum DefaultColors
    {
        Blue,
        Gray,
        Red,
        Yellow,
        Green,
        LightGray
    }
}
