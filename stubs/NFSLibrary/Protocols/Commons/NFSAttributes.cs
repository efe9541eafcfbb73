// Stand-in for NFSLibrary's NFSAttributes (the library is not served).
using System;

namespace NFSLibrary.Protocols.Commons
{
    public class NFSAttributes
    {
        public long Size { get; set; }

        public DateTime CreateDateTime { get; set; }

        public DateTime ModifiedDateTime { get; set; }

        public NFSItemTypes NFSType { get; set; }
    }
}
