using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;


namespace CYNOVIK.Libraries.Packager
{
    /// <summary>
    /// more specific compression type
    /// </summary>
    internal class BizTalkDecompressor : IDecompress
    {

        /// <summary>
        /// Contains the equivalent methods of the decompression functions that are located in the pipelines dll
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public virtual string DecompressMessage(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return string.Empty;
            }
            // Checks for empty input first because the stream call returns null then, and a reader
            // over null would throw.
            return DecompressMessageStreamReader(bytes).ReadToEnd();
        }

        /// <summary>
        /// Contains the equivalent methods of the decompression functions that are located in the pipelines dll
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public virtual StreamReader DecompressMessageStreamReader(byte[] bytes)
        {
            // No guard here, so null or empty bytes make this throw once the null stream reaches
            // the reader.
            return new StreamReader(DecompressMessageStream(bytes));
        }

        /// <summary>
        /// Contains the equivalent methods of the decompression functions that are located in the pipelines dll
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public virtual Stream DecompressMessageStream(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }
            MemoryStream stream = new MemoryStream(bytes);
            const string bizTalkServerPath = "C:\\Program Files (x86)\\Microsoft BizTalk Server 2010";
            const string assemblyName = "Microsoft.BizTalk.Pipeline.dll";
            string assemblyPath = bizTalkServerPath + "\\" + assemblyName;
            // Loads the pipeline assembly from the fixed install path at call time, so the class
            // compiles and runs without it until a message is actually decompressed.
            Assembly assembly = Assembly.LoadFrom(assemblyPath);

            // Calls the static Decompress by reflection because the type is not referenced at
            // build time; the true argument makes a missing type throw rather than return null.
            object output = assembly.GetType("Microsoft.BizTalk.Message.Interop.CompressionStreams", true).InvokeMember("Decompress", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public, null, null, new object[] { stream });
            return ((Stream)(output));
        }

        public virtual Dictionary<string, object> DecompressContext(System.Data.SqlTypes.SqlBinary sqlBinary, bool isCompressed)
        {
            // The native (not gzip) context is read as DTASpyDecompressor reads it.
            return isCompressed ? DecompressGzipContext(sqlBinary) : new DTASpyDecompressor().DecompressContext(sqlBinary, false);
        }

        /// <summary>
        /// This will return the decompressed header on a query record
        /// </summary>
        /// <param name="sqlBinary"></param>
        /// <returns></returns>
        private Dictionary<string, object> DecompressGzipContext(System.Data.SqlTypes.SqlBinary sqlBinary)
        {
            Dictionary<string, object> returnDictionary = new Dictionary<string, object>();
            BinaryFormatter binaryFormatter = new BinaryFormatter();
            // The binder must be set before deserializing so that only allowed types can be
            // created from stored bytes.
            binaryFormatter.Binder = new ContextBinder();
            // A missing or null context gives an empty dictionary, never null.
            if (sqlBinary == null || sqlBinary.IsNull)
            {
                //do nothing as there is no context to process
                return returnDictionary;
            }
            GZipStream gZipStream =
                new GZipStream(new MemoryStream((byte[])sqlBinary),
                               CompressionMode.Decompress);
            using (MemoryStream outStream = new MemoryStream())
            {
                gZipStream.CopyTo(outStream);                   //expand the stream
                // Rewinds after the copy, since the formatter reads from the current position,
                // which is at the end.
                outStream.Position = 0;
                returnDictionary = (Dictionary<string, object>)binaryFormatter.Deserialize(outStream);  //convert the binary back into an object
            }
            return returnDictionary;
        }

        /// <summary>
        /// Only lets core library types be read back from a stored context, rejecting delegates and security types
        /// </summary>
        private sealed class ContextBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Accepts mscorlib types only, and within it turns away delegate holders, security
                // and reflection types.
                if (assemblyName == null || typeName == null
                    || !assemblyName.StartsWith("mscorlib,", StringComparison.Ordinal)
                    || typeName.StartsWith("System.DelegateSerializationHolder", StringComparison.Ordinal)
                    || typeName.StartsWith("System.Security.", StringComparison.Ordinal)
                    || typeName.StartsWith("System.Reflection.", StringComparison.Ordinal))
                {
                    throw new SerializationException("Type not allowed in message context: " + typeName);
                }
                // The true argument makes an unresolvable name throw instead of passing null back
                // to the formatter.
                return Type.GetType(typeName + ", " + assemblyName, true);
            }
        }
    }
}
