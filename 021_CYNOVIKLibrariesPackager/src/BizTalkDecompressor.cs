/*
 * Turns stored message bytes into text by passing them, through reflection, to a public static
 * Decompress method in a pipeline assembly loaded from a fixed install path. DecompressMessage
 * builds on DecompressMessageStreamReader, and the gzip context reader reuses the type binder
 * nested in DTASpyDecompressor.
 */
namespace CYNOVIK.Libraries.Packager
{
    using System.Collections.Generic;
    using System.Data.SqlTypes;
    using System.IO;
    using System.IO.Compression;
    using System.Reflection;
    using System.Runtime.Serialization.Formatters.Binary;

    internal partial class BizTalkDecompressor : IDecompress
    {
        public virtual string DecompressMessage(byte[] bytes)
        {
            // Needed because the reader method returns null for such input, and calling ReadToEnd
            // on that null would throw.
            if (bytes == null || bytes.Length == 0) return string.Empty;
            
            var streamReader = DecompressMessageStreamReader(bytes);
            return streamReader.ReadToEnd();
        }

        public virtual StreamReader DecompressMessageStreamReader(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            var memStream = new MemoryStream(bytes);
            // The assembly is loaded from an absolute path on every call, so this works only where
            // that file exists.
            var assembly = Assembly.LoadFrom("C:\\Program Files (x86)\\Microsoft BizTalk Server 2010" + "\\Microsoft.BizTalk.Pipeline.dll");
            // Passing true makes GetType throw instead of returning null when the type is absent.
            var type = assembly.GetType("Microsoft.BizTalk.Message.Interop.CompressionStreams", true);
            // The memory stream is the single argument, and the returned object is cast to Stream
            // before it is wrapped in a reader.
            return new StreamReader((Stream)type.InvokeMember("Decompress", System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, null, new object[] { memStream }));
        }

        private Dictionary<string, object> DecompressGzipContext(SqlBinary sqlBinary)
        {
            var dictionary = new Dictionary<string, object>();
            var formatter = new BinaryFormatter { Binder = new DTASpyDecompressor.ContextTypeBinder() };
            if (sqlBinary == null || sqlBinary.IsNull) return dictionary;
            // The explicit cast to byte[] throws for a SQL NULL value, which is why the null check
            // comes first.
            var source = new GZipStream(new MemoryStream((byte[])sqlBinary), CompressionMode.Decompress);
            using (var destination = new MemoryStream())
            {
                source.CopyTo(destination);
                destination.Position = 0L;
                dictionary = (Dictionary<string, object>)formatter.Deserialize(destination);
            }
            return dictionary;
        }
    }
}
