/*
 * Maps a small set of named colors to RGB triples and applies them, with fixed opacity levels, to
 * the styling fields of a line chart data set. SetColor asks GetColor for the "r,g,b" part, then
 * builds "rgba(r,g,b,a)" strings for the background, border, point and hover colors, and sets the
 * remaining line and point fields to constants. The data set passed in is changed in place and
 * also returned.
 */
using System.Collections.Generic;

using CYNOVIK.MonitorAgent.DynamicsCRM.Models;
using VALRITO.Models.Generic.Metrics.Interfaces;
using VALRITO.Models.Generic.Metrics.DataSet;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Helpers
{
    internal class DataSetHelper
    {
        private static string GetColor(DefaultColors color)
        {
            // Black is the fallback for any enum value not matched below.
            string decimalColor = "0,0,0";
            if (color == DefaultColors.Blue)
            {
                decimalColor = "0,130,202";
            }
            else if (color == DefaultColors.Gray)
            {
                decimalColor = "127,127,127";
            }
            else if (color == DefaultColors.Red)
            {
                decimalColor = "220,0,0";
            }
            else if (color == DefaultColors.Yellow)
            {
                decimalColor = "230,198,1";
            }
            else if (color == DefaultColors.Green)
            {
                decimalColor = "81,163,127";
            }
            else if (color == DefaultColors.LightGray)
            {
                decimalColor = "190,190,190";
            }
            return decimalColor;
        }

        internal static LineDoubleDataSet SetColor(LineDoubleDataSet dataSet, DefaultColors color)
        {
            string decimalColor = "0,0,0";
            // Opacity values are kept as strings because they are placed straight after the RGB
            // triple; for Blue the border becomes "rgba(0,130,202,0.8)".
            string decimalColorFill = "0.5";
            string decimalColorBorder = "0.8";
            string decimalColorHover = "1";

            decimalColor = GetColor(color);
            // LightGray gets lower opacities (fill 0.3, border 0.5, hover 0.8) than the other
            // colors (0.5, 0.8, 1).
            if (color == DefaultColors.LightGray)
            {
                decimalColorFill = "0.3";
                decimalColorBorder = "0.5";
                decimalColorHover = "0.8";

            }

            dataSet.fill = false;
            dataSet.lineTension = 0f;
            dataSet.borderWidth = 2;
            dataSet.backgroundColor = string.Format("rgba({0},{1})", decimalColor, decimalColorFill);
            dataSet.borderColor = string.Format("rgba({0},{1})", decimalColor, decimalColorBorder);
            dataSet.borderCapStyle = "butt";
            // A new empty list is created on each call, so separate data sets never share one dash
            // list.
            dataSet.borderDash = new List<string>();
            dataSet.borderDashOffset = 0f;
            dataSet.borderJoinStyle = "miter";
            dataSet.pointBorderColor = string.Format("rgba({0},{1})", decimalColor, decimalColorBorder);
            dataSet.pointBackgroundColor = "#fff";
            dataSet.pointBorderWidth = 1;
            dataSet.pointHoverRadius = 2;
            dataSet.pointHoverBackgroundColor = string.Format("rgba({0},{1})", decimalColor, decimalColorHover);
            dataSet.pointHoverBorderColor = string.Format("rgba({0},{1})", decimalColor, decimalColorHover);
            dataSet.pointHoverBorderWidth = 2;
            dataSet.pointRadius = 1;
            dataSet.pointHitRadius = 2;

            return dataSet;
        }
    }
}
