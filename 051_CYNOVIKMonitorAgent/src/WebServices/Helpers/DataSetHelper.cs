namespace CYNOVIK.MonitorAgent.WebServices.Helpers
{
    using MonitorAgent.WebServices.Models;
    using VALRITO.Models.Generic.Metrics.DataSet;

    /// <summary>
    /// class for data dependent methods
    /// </summary>
    internal class DataSetHelper
    {        
        /// <summary>
        /// Method to set the CPU colour
        /// </summary>
        /// <param name="dataSet">The data set to set the colours for</param>
        /// <returns>The dataset with colours set</returns>
        internal static LineDoubleDataSet SetCPUColor(LineDoubleDataSet dataSet, DefaultColors color)
        {
            // This only forwards to SetColor, so CPU data sets get the same styling as any other
            // colour.
            dataSet = DataSetHelper.SetColor(dataSet, color);

            return dataSet;
        }

        private static string GetColor(DefaultColors color)
        {
            // Black is returned for any colour that none of the branches below cover.
            string rgb = "0,0,0";

            if (color == DefaultColors.Blue)
            {
                rgb = "0,130,202";
            }
            else if (color == DefaultColors.Gray)
            {
                rgb = "127,127,127";
            }
            else if (color == DefaultColors.Red)
            {
                rgb = "220,0,0";
            }
            else if (color == DefaultColors.Yellow)
            {
                rgb = "230,198,1";
            }
            else if (color == DefaultColors.Green)
            {
                rgb = "81,163,127";
            }
            else if (color == DefaultColors.LightGray)
            {
                rgb = "190,190,190";
            }

            return rgb;
        }

        /// <summary>
        /// Method to set the colours for a data set
        /// </summary>
        /// <param name="dataSet">the data set to set the colours for</param>
        /// <param name="color">the default colour for the dataset</param>
        /// <returns>the dataset</returns>
        internal static LineDoubleDataSet SetColor(LineDoubleDataSet dataSet, DefaultColors color)
        {
            string rgb = "0,0,0";
            string bgOpacity = "0.5";
            string borderOpacoty = "0.8";
            string pointOpacity = "1";

            // GetColor returns the bare "r,g,b" triple; the alpha is added further down, e.g. Blue
            // with 0.8 gives "rgba(0,130,202,0.8)".
            rgb = GetColor(color);

            // For gray we graph we use a slightly diffent opacity since we are
            // plotting multiple greys on top of each other
            if (color == DefaultColors.LightGray)
            {
                // These lower values let overlapping light gray lines stay visible through each
                // other.
                bgOpacity = "0.3";
                borderOpacoty = "0.5";
                pointOpacity = "0.8";
            }

            // Lines are drawn unfilled and straight between points, so each value shows exactly
            // where it was measured.
            dataSet.fill = false;
            dataSet.lineTension = 0.0f;
            dataSet.borderWidth = 2;

            dataSet.backgroundColor = string.Format("rgba({0},{1})", rgb, bgOpacity); // line colour
            dataSet.borderColor = string.Format("rgba({0},{1})", rgb, borderOpacoty); // line colour

            // http://www.w3schools.com/tags/canvas_linecap.asp
            dataSet.borderCapStyle = "butt";

            // An empty dash list draws a solid line.
            dataSet.borderDash = new System.Collections.Generic.List<string>();

            dataSet.borderDashOffset = 0.0f;

            // Other options: round, bevel
            dataSet.borderJoinStyle = "miter";

            // Point borders share the line's opacity so points blend into the line.
            dataSet.pointBorderColor = string.Format("rgba({0},{1})", rgb, borderOpacoty);
            // Points have a white centre, with the colour showing only on the border.
            dataSet.pointBackgroundColor = "#fff";
            dataSet.pointBorderWidth = 1;
            dataSet.pointHoverRadius = 2;
            // Hovered points use the point opacity, which is full strength except for light gray.
            dataSet.pointHoverBackgroundColor = string.Format("rgba({0},{1})", rgb, pointOpacity);
            dataSet.pointHoverBorderColor =string.Format("rgba({0},{1})", rgb, pointOpacity);
            dataSet.pointHoverBorderWidth = 2;            
            dataSet.pointRadius = 1;
            dataSet.pointHitRadius = 2;

            return dataSet;
        }        
    }
}
