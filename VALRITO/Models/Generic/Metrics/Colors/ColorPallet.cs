/*
 * Turns a DefaultColor into fixed red, green and blue channel values once, in the constructor, and
 * writes them with an opacity as a CSS rgba() string; the channels are readonly, so an instance
 * always gives the same colour.
 */
using System.Globalization;

namespace VALRITO.Models.Generic.Metrics.Colors
{
    /// <summary>
    /// The RGB value of a palette colour, written as CSS colour strings.
    /// </summary>
    public class ColorPallet
    {
        private readonly int _red;
        private readonly int _green;
        private readonly int _blue;

        public ColorPallet(DefaultColor color)
        {
            switch (color)
            {
                case DefaultColor.Blue:
                    _red = 0; _green = 130; _blue = 202;
                    break;
                case DefaultColor.Red:
                    _red = 220; _green = 0; _blue = 0;
                    break;
                case DefaultColor.deep_orange_600:
                    _red = 244; _green = 81; _blue = 30;
                    break;
                case DefaultColor.lightblue_600:
                    _red = 3; _green = 155; _blue = 229;
                    break;
                // Any DefaultColor not listed above falls to black, so GetRGBA(1) then gives
                // "rgba(0,0,0,1)".
                default:
                    _red = 0; _green = 0; _blue = 0;
                    break;
            }
        }

        /// <summary>
        /// The colour with the opacity given (0 to 1), e.g. "rgba(0,130,202,0.5)".
        /// </summary>
        public string GetRGBA(float alpha)
        {
            // The invariant culture keeps a decimal point, so 0.5 is written "0.5" and not "0,5",
            // which would add a fifth comma-separated part; alpha is written as given, without
            // clamping.
            return string.Format(CultureInfo.InvariantCulture, "rgba({0},{1},{2},{3})", _red, _green, _blue, alpha);
        }
    }
}
