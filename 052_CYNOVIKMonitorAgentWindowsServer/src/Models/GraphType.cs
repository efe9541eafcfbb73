/*
 * Defines graph kinds, default color names, and integer or double data-list wrappers.
 */
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models
{
    /// <summary>
    /// Line and Bar are what the line and bar responses always report.
    /// </summary>
    public enum GraphType
    {
        Line,
        Bar,
        Pie
    }

    public enum DefaultColors
    {
        Blue,
        Gray,
        LightGray,
        Green,
        Yellow,
        Red
    }

    public class IntDataSet
    {
        public List<int> data { get; set; }
    }

    public class DoubleDataSet
    {
        public List<double> data { get; set; }
    }
}
