/*
 * This Interface was created to idependize the use of some different Serializer/Deserializer
 * 
 */
namespace CYNOVIK.Libraries.Packager
{
    using System.Collections.Generic;
    using System.Data.SqlTypes;
    using System.IO;

    public interface IDecompress
    {
        /// <summary>
        /// Null or empty input gives an empty string.
        /// </summary>
        string DecompressMessage(byte[] bytes);

        /// <summary>
        /// Null or empty input gives null.
        /// </summary>
        StreamReader DecompressMessageStreamReader(byte[] bytes);

        /// <summary>
        /// isCompressed selects gzip decoding instead of the raw context format.
        /// </summary>
        Dictionary<string, object> DecompressContext(SqlBinary sqlBinary, bool isCompressed);
    }
}
