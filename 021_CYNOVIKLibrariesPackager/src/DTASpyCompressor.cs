/*
 * Packs a message body and its context into byte arrays. A message body is written through the
 * DtaSpy message-part stream into memory. A context dictionary is binary-serialized and then
 * gzipped. The private helpers turn "name#namespace" keys into DtaSpy context properties and write
 * them with the DtaSpy context writer.
 */
namespace CYNOVIK.Libraries.Packager
{
    using DtaSpy;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Runtime.Serialization.Formatters.Binary;

    public class DTASpyCompressor
    {
        public byte[] CompressMessage(byte[] content)
        {
            // Declared outside the using blocks so its bytes can still be read after the writer
            // and part stream are disposed and flushed.
            MemoryStream underlyingStream = new MemoryStream();
            using (BizTalkMessagePartStream stream = new BizTalkMessagePartStream(underlyingStream, StreamMode.Write))
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    // Write(byte[]) emits the raw bytes with no length prefix, so the part stream
                    // receives exactly the content.
                    writer.Write(content);
                }
            }
            return underlyingStream.ToArray();
        }

        public byte[] CompressContext(IDictionary<string, object> context)
        {
            BinaryFormatter formatter = new BinaryFormatter();
            using (MemoryStream destination = new MemoryStream())
            {
                formatter.Serialize(destination, context);
                // Rewinds after serializing, because CopyTo reads from the current position and
                // would otherwise copy nothing.
                destination.Position = 0L;
                using (MemoryStream stream2 = new MemoryStream())
                {
                    using (GZipStream stream3 = new GZipStream(stream2, CompressionMode.Compress))
                    {
                        // The GZipStream must be disposed before ToArray below, so the final
                        // compressed block and gzip footer reach stream2.
                        destination.CopyTo(stream3);
                    }
                    return stream2.ToArray();
                }
            }
        }

        private byte[] CompressContext(IEnumerable<BizTalkContextProperty> properties)
        {
            using (MemoryStream underlyingStream = new MemoryStream())
            {
                using (BizTalkContextWriter writer = new BizTalkContextWriter(underlyingStream))
                {
                    writer.WriteContext(properties);
                }
                // Read only after the context writer is disposed, so everything it wrote is in the
                // buffer.
                return underlyingStream.ToArray();
            }
        }

        private IEnumerable<BizTalkContextProperty> GetProperties(IEnumerable<KeyValuePair<string, object>> context)
        {
            // Selection is lazy, so keys are split only on enumeration. For example, "Prop#urn:ns"
            // gives Name "Prop" and Namespace "urn:ns". A key without '#' gets a null Namespace,
            // and any parts after a second '#' are dropped.
            return context.Select<KeyValuePair<string, object>, BizTalkContextProperty>(delegate(KeyValuePair<string, object> contextProperty)
            {
                return new BizTalkContextProperty
                {
                    Name = contextProperty.Key.Split(new char[] { '#' })[0],
                    Namespace = (contextProperty.Key.Split(new char[] { '#' }).Length > 1) ? contextProperty.Key.Split(new char[] { '#' })[1] : null,
                    Value = contextProperty.Value
                };
            });
        }
    }
}
