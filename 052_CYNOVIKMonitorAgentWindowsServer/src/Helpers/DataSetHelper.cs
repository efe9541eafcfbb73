/*
 * Extension helpers that apply one fixed line-chart style to a LineDoubleDataSet, taking every
 * colour from a single palette colour at different opacities.
 */
using VALRITO.Models.Generic.Metrics.Colors;
using VALRITO.Models.Generic.Metrics.DataSet;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.WindowsServer.Helpers
{  
    internal static class DataSetHelper
    {       
        /// <summary>
        /// Mutates the passed data set in place and returns the same instance, so calls can be
        /// chained. Fill off and lineTension 0 give straight, unfilled segments.
        /// </summary>
        internal static LineDoubleDataSet SetColor(this LineDoubleDataSet dataSet, DefaultColor color)
        {
            var alphaBackground = 0.5f;
            var alphaBorder = 0.8f;
            var alphaHover = 1f;

            var pallet = new ColorPallet(color);

            // Black gets lower opacities for background, border and hover: 0.3, 0.5 and 0.8
            // instead of 0.5, 0.8 and 1.
            if (color == DefaultColor.Black)
            {
                alphaBackground = 0.3f;
                alphaBorder = 0.5f;
                alphaHover = 0.8f;
            }

            dataSet.fill = false;
            dataSet.lineTension = 0;
            dataSet.borderWidth = 2;

            dataSet.backgroundColor = pallet.GetRGBA(alphaBackground);
            dataSet.borderColor = pallet.GetRGBA(alphaBorder);
            dataSet.borderCapStyle = "butt";
            dataSet.borderDash = new List<string>();
            dataSet.borderDashOffset = 0;
            dataSet.borderJoinStyle = "miter";

            dataSet.pointBorderColor = pallet.GetRGBA(alphaBorder);
            dataSet.pointBackgroundColor = "#fff";
            dataSet.pointBorderWidth = 1;
            dataSet.pointHoverRadius = 2;
            dataSet.pointHoverBackgroundColor = pallet.GetRGBA(alphaHover);
            dataSet.pointHoverBorderColor = pallet.GetRGBA(alphaHover);
            dataSet.pointHoverBorderWidth = 2;
            dataSet.pointRadius = 1;
            dataSet.pointHitRadius = 2;

            return dataSet;
        }

        #region CPU
        internal static LineDoubleDataSet SetCPUColor(LineDoubleDataSet dataSet, DefaultColor color)
        {           
            // CPU series get exactly the SetColor styling.
            dataSet = DataSetHelper.SetColor(dataSet, color);

            return dataSet;
        }
        #endregion CPU
    }
}
