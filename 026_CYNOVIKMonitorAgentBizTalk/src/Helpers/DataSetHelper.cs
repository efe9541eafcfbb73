/*
 * Extension methods that style a chart data set from a DefaultColor and return the same instance,
 * so calls can be chained. Both methods build a ColorPallet for the color and ask it for RGBA
 * strings at three opacities: one for the fill, one for the border and one for hover. Blue is the
 * only color that gets lower values.
 */
using CYNOVIK.MonitorAgent.BizTalk.Models.Actions;
using VALRITO.Models.Generic.Metrics.Colors;
using VALRITO.Models.Generic.Metrics.Interfaces;
using VALRITO.Models.Generic.Metrics;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.BizTalk.Helpers
{
    internal static class DataSetHelper
    {
        /// <summary>
        /// Example: Red gives a fill at 0.5, a border at 0.8 and hover at 1, while Blue gives 0.3,
        /// 0.5 and 0.8.
        /// </summary>
        internal static GraphDataSetBar SetColor(this GraphDataSetBar dataSet, DefaultColor color)
        {
            float opacity = .5f;
            float borderOpacity = .8f;
            float hoverOpacity = 1f;

            var colors = new ColorPallet(color);

            if (color == DefaultColor.Blue)
            {
                opacity = .3f;
                borderOpacity = .5f;
                hoverOpacity = .8f;
            }

            // The border is 2 wide both normally and on hover, and the hover fill and hover border
            // share one color.
            dataSet.borderWidth = 2;
            dataSet.backgroundColor = colors.GetRGBA(opacity);
            dataSet.borderColor = colors.GetRGBA(borderOpacity);
            dataSet.borderSkipped = false;
            dataSet.hoverBackgroundColor = colors.GetRGBA(hoverOpacity);
            dataSet.hoverBorderColor = colors.GetRGBA(hoverOpacity);
            dataSet.hoverBorderWidth = 2;

            return dataSet;
        }

        /// <summary>
        /// Styles a line with no fill, lineTension 0, an empty dash list, and points with a white
        /// fill and the border color that take the hover color at full hover opacity.
        /// </summary>
        internal static GraphDataSetLine SetColor(this GraphDataSetLine dataSet, DefaultColor color)
        {

            float opacity = .5f;
            float borderOpacity = .8f;
            float hoverOpacity = 1f;

            var colors = new ColorPallet(color);

            if (color == DefaultColor.Blue)
            {
                opacity = .3f;
                borderOpacity = .5f;
                hoverOpacity = .8f;
            }

            dataSet.fill = false;
            dataSet.lineTension = 0;
            dataSet.borderWidth = 2;
            dataSet.backgroundColor = colors.GetRGBA(opacity);
            dataSet.borderColor = colors.GetRGBA(borderOpacity);
            dataSet.borderCapStyle = "butt";
            dataSet.borderDash = new List<string>();
            dataSet.borderDashOffset = 0;
            dataSet.borderJoinStyle = "miter";
            dataSet.pointBorderColor = colors.GetRGBA(borderOpacity);
            dataSet.pointBackgroundColor = "#fff";
            dataSet.pointBorderWidth = 1;
            dataSet.pointHoverRadius = 2;
            dataSet.pointHoverBackgroundColor = colors.GetRGBA(hoverOpacity);
            dataSet.pointHoverBorderColor = colors.GetRGBA(hoverOpacity);
            dataSet.pointHoverBorderWidth = 2;
            dataSet.pointRadius = 1;
            dataSet.pointHitRadius = 2;

            return dataSet;
        }
    }
}
