using System.IO;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Packager
{
  /// <summary>
  /// Interface for decompression
  /// </summary>
  public interface IDecompress
  {
    /// <summary>
    /// Decompress the message content from the database, return it as a string
    /// </summary>
    /// <param name="bytes"></param>
    string DecompressMessage(byte[] bytes);

    /// <summary>
    /// Retreivs the message as a StreamReader
    /// </summary>
    /// <param name="bytes"> The byte stream retrieved from the database </param>
    StreamReader DecompressMessageStreamReader(byte[] bytes);

    /// <summary>
    /// Retreivs the message as a Stream
    /// </summary>
    /// <param name="bytes"> The byte stream retrieved from the database </param>
    Stream DecompressMessageStream(byte[] bytes);

    /// <summary>
    /// Decompress the context from the database, return it as a dictionary
    /// </summary>
    /// <param name="sqlBinary"> The byte stream retrieved from the database being SLQBinary </param>
    /// <param name="isCompressed"> If the message is compressed or not </param>
    Dictionary<string, object> DecompressContext(System.Data.SqlTypes.SqlBinary sqlBinary, bool isCompressed);
  }
}
