using System;

namespace VALRITO.Libraries.Common.Generic
{
    /// <summary>
    /// Sizes and speeds written in the largest unit that keeps the number at 1 or more.
    /// </summary>
    public static class Doubles
    {
        private static readonly string[] ByteUnits = { "bytes", "KB", "MB", "GB", "TB" };

        private static readonly string[] BitUnits = { "bit", "Kbit", "Mbit", "Gbit", "Tbit" };

        /// <summary>
        /// A size in bytes in steps of 1024: 1536 gives "1.5 KB", 500 gives "500 bytes".
        /// </summary>
        public static string ConvertByteSizeToString(double bytes, int decimals = 1)
        {
            return Convert(bytes, 1024d, ByteUnits, decimals);
        }

        /// <summary>
        /// A number of bits (a network speed) in steps of 1000: 1000000000 gives "1 Gbit".
        /// </summary>
        public static string ConvertBitsToString(double bits, int decimals)
        {
            return Convert(bits, 1000d, BitUnits, decimals);
        }

        private static string Convert(double value, double step, string[] units, int decimals)
        {
            var unit = 0;
            while (Math.Abs(value) >= step && unit < units.Length - 1)
            {
                value /= step;
                unit++;
            }

            return Math.Round(value, decimals) + " " + units[unit];
        }
    }
}
