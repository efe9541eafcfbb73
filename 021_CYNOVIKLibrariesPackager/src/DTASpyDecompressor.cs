/*
 * Decodes stored message bodies and message contexts for reading. Message bytes are wrapped in a
 * part stream that decodes them as they are read, and DecompressMessage drains that stream into a
 * string. A context arrives as a SQL binary. The isCompressed flag picks between a
 * gzip-compressed, binary-serialized dictionary and an uncompressed context that is read property
 * by property. The compressed form is deserialized through ContextTypeBinder, which throws for any
 * type outside a fixed set.
 */
namespace CYNOVIK.Libraries.Packager
{
    using DtaSpy;
    using System;
    using System.Collections.Generic;
    using System.Data.SqlTypes;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;

    class DTASpyDecompressor : IDecompress
    {
        public virtual string DecompressMessage(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return string.Empty;

            var streamReader = DecompressMessageStreamReader(bytes);
            // Disposing the reader also closes the part stream beneath it, so callers of
            // DecompressMessage get a plain string and no open stream.
            using (streamReader)
            {
                return streamReader.ReadToEnd();
            }
        }

        public virtual StreamReader DecompressMessageStreamReader(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            var memStream = new MemoryStream(bytes);
            var btsPartStream = new BizTalkMessagePartStream(memStream, StreamMode.Read);
            return new StreamReader(btsPartStream);
        }

        public virtual Dictionary<string, object> DecompressContext(SqlBinary sqlBinary, bool isCompressed)
        {
            // The flag is tested before the null check, so the gzip path does its own null
            // handling.
            if (isCompressed) return DecompressGzipContext(sqlBinary);

            var dictionary = new Dictionary<string, object>();
            if (sqlBinary == null || sqlBinary.IsNull) return dictionary;

            using (var memStream = new MemoryStream(sqlBinary.Value))
            {
                using (var reader = new BizTalkContextReader(memStream))
                {
                    foreach (var property in reader.ReadContext())
                    {
                        // Keys join namespace and name with '#'. For example, namespace ns and
                        // name Prop give "ns#Prop". Add throws if the same pair appears twice.
                        dictionary.Add(string.Format("{0}#{1}", property.Namespace, property.Name), property.Value);
                    }
                }
            }

            return dictionary;
        }

        private Dictionary<string, object> DecompressGzipContext(SqlBinary sqlBinary)
        {
            var dictionary = new Dictionary<string, object>();
            var formatter = new BinaryFormatter { Binder = new ContextTypeBinder() };
            if (sqlBinary == null || sqlBinary.IsNull) return dictionary;
            var source = new GZipStream(new MemoryStream((byte[])sqlBinary), CompressionMode.Decompress);
            using (var destination = new MemoryStream())
            {
                // The gzip stream is copied into a separate buffer and rewound to position 0, so
                // the formatter reads the whole decompressed payload from its start.
                source.CopyTo(destination);
                destination.Position = 0L;
                dictionary = (Dictionary<string, object>)formatter.Deserialize(destination);
            }
            return dictionary;
        }

        /// <summary>
        /// Lets only simple value types, and generic collections of them, be read back from a stored context
        /// </summary>
        internal sealed class ContextTypeBinder : SerializationBinder
        {
            /// <summary>
            /// Resolves the assembly-qualified name and throws SerializationException when the type
            /// cannot be found or fails IsAllowed, which stops deserialization at the first
            /// rejected type.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
                if (type == null || !IsAllowed(type)) throw new SerializationException(string.Format("Type '{0}' is not allowed in a message context.", typeName));
                return type;
            }

            private static bool IsAllowed(Type type)
            {
                // Arrays are judged by their element type, recursively. So int[][] passes, while
                // an array of any unlisted class fails.
                if (type.IsArray) return IsAllowed(type.GetElementType());
                if (type.IsPrimitive || type.IsEnum || new[] { typeof(object), typeof(string), typeof(decimal), typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan), typeof(Guid) }.Contains(type)) return true;
                // Generic types pass only if they come from the core library's
                // System.Collections.Generic namespace and every type argument passes as well. For
                // example, Dictionary<string, object> passes because string and object are both
                // listed.
                return type.IsGenericType && type.Assembly == typeof(object).Assembly && type.Namespace == "System.Collections.Generic" && type.GetGenericArguments().All(IsAllowed);
            }
        }
    }
}
