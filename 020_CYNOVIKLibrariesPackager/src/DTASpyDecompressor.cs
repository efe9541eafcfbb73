using System;
using System.Collections.Generic;
using DtaSpy;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace CYNOVIK.Libraries.Packager
{
  /// <summary>
  /// Default GallerelDecompressor using codes from DTA-spy
  /// </summary>
  internal class DTASpyDecompressor : IDecompress 
  {
    /// <summary>
    /// Decompress the message content from the byte[] given, return it as a string
    /// </summary>
    /// <param name="bytes"></param>
    public virtual string DecompressMessage(byte[] bytes)
    {
      if (bytes == null || bytes.Length == 0)
        return string.Empty;

      using (StreamReader str = DecompressMessageStreamReader(bytes))
      {
        return str.ReadToEnd();
      }
    }

    /// <summary>
    /// Decompresses the given byte array using BizTalkMessagePartStream
    /// </summary>
    /// <param name="bytes"></param>
    /// <returns>A StreamReader with messagedata</returns>
    public virtual StreamReader DecompressMessageStreamReader(byte[] bytes)
    {
      return new StreamReader(DecompressMessageStream(bytes));
    }

    /// <summary>
    /// Decompresses the given byte array using BizTalkMessagePartStream
    /// </summary>
    /// <param name="bytes"></param>
    /// <returns>A Stream with messagedata</returns>
    public virtual Stream DecompressMessageStream(byte[] bytes)
    {
      // Returns null for empty input, so DecompressMessageStreamReader throws on empty input
      // rather than returning an empty reader.
      if (bytes == null || bytes.Length == 0)
        return null;

      MemoryStream ms = new MemoryStream(bytes);
      BizTalkMessagePartStream reader =
          new BizTalkMessagePartStream(ms, StreamMode.Read);
     
      // The caller owns the returned stream and disposing it is left to them.
      return reader;
    }

    /// <summary>
    /// Decompress the context, return it as a dictionary
    /// </summary>
    /// <param name="sqlBinary">The byte stream retrieved by the database</param>
    /// <param name="isCompressed">A bool flag to indication the if the context is compressed</param>
    public virtual Dictionary<string, object> DecompressContext(System.Data.SqlTypes.SqlBinary sqlBinary, bool isCompressed)
    {
      // The gzip path ignores the native format entirely; the flag must match how the bytes were
      // stored.
      if (isCompressed)
      {
        return this.DecompressGzipContext(sqlBinary);
      }

      Dictionary<string, object> dict = new Dictionary<string, object>();

      // A null SqlBinary gives an empty dictionary rather than an exception.
      if (sqlBinary == null || sqlBinary.IsNull)
        return dict;

      using (var ms = new MemoryStream(sqlBinary.Value))
      using (var reader = new BizTalkContextReader(ms))
          {
              foreach (var prop in reader.ReadContext())
              {
                  // Keys are "Namespace#Name"; a repeated property with the same namespace and
                  // name makes Add throw.
                  dict.Add(string.Format("{0}#{1}", prop.Namespace, prop.Name), prop.Value);
              }
          }

      return dict;
    }

      private Dictionary<string, object> DecompressGzipContext(System.Data.SqlTypes.SqlBinary sqlBinary)
      {
          Dictionary<string, object> dict = new Dictionary<string, object>();

          var bf = new BinaryFormatter();
          // The binder limits which types the formatter may create while reading stored context.
          bf.Binder = new ContextTypeBinder();

          if (sqlBinary == null || sqlBinary.IsNull)
              return dict;

          // The gzip stream and its source are not disposed here; only the copied buffer is.
          var zip = new GZipStream(new MemoryStream((byte[])sqlBinary), CompressionMode.Decompress);

          using (var ms = new MemoryStream())
          {
              zip.CopyTo(ms);
              // Rewinds the buffer so deserialization starts at the first byte.
              ms.Position = 0;

              // Throws if the payload is not exactly a Dictionary<string, object>.
              dict = (Dictionary<string,object>)bf.Deserialize(ms);
          }

          return dict;
      }

      /// <summary>
      /// Restricts deserialization of a context to simple value types and generic collections of them
      /// </summary>
      private sealed class ContextTypeBinder : SerializationBinder
      {
          private static readonly Type[] AllowedTypes =
          {
              typeof(object), typeof(string), typeof(decimal), typeof(DateTime),
              typeof(DateTimeOffset), typeof(TimeSpan), typeof(Guid)
          };

          public override Type BindToType(string assemblyName, string typeName)
          {
              // Unresolvable names give null and are rejected the same way as disallowed types.
              Type type = Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
              if (type == null || !IsAllowed(type))
                  throw new SerializationException(string.Format("Type '{0}' is not allowed in a message context.", typeName));
              return type;
          }

          private static bool IsAllowed(Type type)
          {
              // Arrays are judged by their element type, so int[][] is allowed and object[] is
              // allowed.
              if (type.IsArray)
                  return IsAllowed(type.GetElementType());
              if (type.IsPrimitive || type.IsEnum || Array.IndexOf(AllowedTypes, type) >= 0)
                  return true;
              // Generic types qualify only from System.Collections.Generic in the core library,
              // and only when every type argument qualifies too.
              if (type.IsGenericType && type.Assembly == typeof(object).Assembly && type.Namespace == "System.Collections.Generic")
              {
                  foreach (Type argument in type.GetGenericArguments())
                  {
                      if (!IsAllowed(argument))
                          return false;
                  }
                  return true;
              }
              return false;
          }
      }

  }
}
