using System.Collections.Generic;
using System.IO;

namespace CYNOVIK.Libraries.Packager
{
    /// <summary>
    /// Base packer whose methods return a null SqlBinary; derived classes override them to produce
    /// the packed bytes.
    /// </summary>
    public class Compress
    {
        /// <summary>
        /// Compress the messages
        /// </summary>
        /// <param name="stream"> Stream to be compressed which previously was retrieved by
        /// DecompressMessageStream </param>
        public virtual System.Data.SqlTypes.SqlBinary CompressMessage(Stream stream)
        {
            // The cast through byte[] yields SqlBinary.Null, so callers must check IsNull rather
            // than compare with null.
            return (System.Data.SqlTypes.SqlBinary)(byte[]) null;
        }

        /// <summary>
        /// Compress the message context in a byte array
        /// </summary>
        /// <param name="list"> Dictionary of context to be compressed. This dictionary
        /// previously was retrieved by DecompressContext </param>
        public virtual System.Data.SqlTypes.SqlBinary CompressContext(Dictionary<string, object> list)
        {
            // Same null result as CompressMessage; an empty or null dictionary is not inspected
            // here.
            return (System.Data.SqlTypes.SqlBinary)(byte[]) null;
        }
    }
}
