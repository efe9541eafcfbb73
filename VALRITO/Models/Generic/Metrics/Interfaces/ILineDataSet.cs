namespace VALRITO.Models.Generic.Metrics.Interfaces
{
    /// <summary>
    /// A line data set of a chart, whatever the type of its values; a line graph response holds a
    /// list of these.
    /// </summary>
    public interface ILineDataSet
    {
        string label { get; set; }
    }
}
