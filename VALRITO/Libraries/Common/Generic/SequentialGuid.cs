using System;
using System.Threading;

namespace VALRITO.Libraries.Common.Generic
{
    /// <summary>
    /// A Guid whose values, taken one after another, sort upwards in SQL Server's uniqueidentifier
    /// order, so rows keyed or correlated by them are inserted at the end of an index instead of
    /// at random places. SQL Server compares the last six bytes first, so they carry a stamp of
    /// UTC milliseconds since year 1 that only ever grows; the first ten bytes are random.
    /// </summary>
    [Serializable]
    public struct SequentialGuid
    {
        private static long lastStamp = UtcMilliseconds();

        private readonly Guid value;

        private SequentialGuid(Guid value)
        {
            this.value = value;
        }

        public static SequentialGuid NewSequentialGuid()
        {
            long stamp;
            long last;
            // Takes the clock, or one more than the last stamp when the clock has not moved on,
            // so two calls never share a stamp.
            do
            {
                last = Interlocked.Read(ref lastStamp);
                stamp = Math.Max(UtcMilliseconds(), last + 1);
            }
            while (Interlocked.CompareExchange(ref lastStamp, stamp, last) != last);

            byte[] bytes = Guid.NewGuid().ToByteArray();
            // Bytes 10 to 15 hold the stamp (48 bits last until year 8900), most significant first.
            for (int i = 0; i < 6; i++)
            {
                bytes[15 - i] = (byte)(stamp >> (8 * i));
            }

            return new SequentialGuid(new Guid(bytes));
        }

        private static long UtcMilliseconds()
        {
            return DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
        }

        public static implicit operator Guid(SequentialGuid sequentialGuid)
        {
            return sequentialGuid.value;
        }

        public override string ToString()
        {
            return value.ToString();
        }
    }
}
