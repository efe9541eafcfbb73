/*
 * Turns message content and context dictionaries into byte arrays for storage. Message bytes are
 * written through a BizTalkMessagePartStream in write mode over an in-memory buffer, while the
 * public context path serializes the dictionary with BinaryFormatter and gzips the result. The
 * private helpers instead map "Name#Namespace" keys to BizTalkContextProperty objects and write
 * them with BizTalkContextWriter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using DtaSpy;

namespace CYNOVIK.Libraries.Packager
{
    /// <summary>
    /// Default compressor using code from DTA-spy
    /// </summary>
    public class DTASpyCompressor
    {
        /// <summary>
        /// Compresses the message content.
        /// </summary>
        /// <param name="content">Byte array of content.</param>
        /// <returns></returns>
        public byte[] CompressMessage(byte[] content)
        {
            using (var ms = new MemoryStream())
            {
                using (var btms = new BizTalkMessagePartStream(ms, StreamMode.Write))
                using (var bw = new BinaryWriter(btms))
                {
                    // BinaryWriter.Write(byte[]) writes only the raw bytes, with no length prefix,
                    // so the part stream receives exactly the content.
                    bw.Write(content);
                }
                // The buffer is read only after the writer and part stream are disposed, so
                // anything they hold until close is already in it; ToArray still works on a closed
                // MemoryStream.
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Compresses the context 
        /// </summary>
        /// <param name="context">Generic dictionary with context</param>
        /// <returns></returns>
        public byte[] CompressContext(IDictionary<string, object> context)
        {
            var bf = new BinaryFormatter();

            using (var ms = new MemoryStream())
            {
                bf.Serialize(ms, context);
                // Rewind after serializing; otherwise CopyTo would start at the end and gzip an
                // empty input.
                ms.Position = 0;

                using (var outStream = new MemoryStream())
                {
                    using (var zip = new GZipStream(outStream, CompressionMode.Compress))
                    {
                        ms.CopyTo(zip);
                    }

                    // Read only after the GZipStream is disposed, because the gzip trailer is
                    // written on close.
                    return outStream.ToArray();
                }

            }
        }

        private byte[] CompressContext(IEnumerable<BizTalkContextProperty> properties)
        {
            var ms = new MemoryStream();
            using (var bizTalkContextStream = new BizTalkContextWriter(ms))
            {
                bizTalkContextStream.WriteContext(properties);
            }
            // The bytes are read after the context writer is disposed so its final output is
            // included.
            return ms.ToArray();
        }

        private IEnumerable<BizTalkContextProperty> GetProperties(IEnumerable<KeyValuePair<string, object>> context)
        {
            // Text before the first '#' becomes Name and the second segment becomes Namespace:
            // "a#b" gives Name "a" and Namespace "b"; "a" gives Namespace null; "a#b#c" drops "c".
            return context.Select(contextProperty => 
                       new BizTalkContextProperty
                           {
                               Name = contextProperty.Key.Split('#')[0],
                               Namespace = (contextProperty.Key.Split('#').Length > 1) ? contextProperty.Key.Split('#')[1] : null,
                               Value = contextProperty.Value
                           });
        }
    }
}
