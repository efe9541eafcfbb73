/*
 * Computes ETag strings by serializing a value and hashing the serialized bytes with SHA-1. The
 * API collection is serialized to UTF-8 JSON, while any other object is serialized to XML with a
 * DataContractSerializer. Both paths Base64-encode the 20-byte digest and wrap it in double
 * quotes, so equal serialized output always yields an equal tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using CYNOVIK.Libraries.Model.Api.v2;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Utils
{
    public static class ETagCreator
    {
        #region 公有方法

        /// <summary>
        /// 根据API返回的结果集来创建ETag
        /// </summary>
        /// <param name="apiCollection">API返回的结果集</param>
        /// <returns>ETag</returns>
        public static string CreateETag(ApiCollection apiCollection)
        {
            // Tags match only if JSON.NET writes byte-identical output, so property order and
            // value formatting both count.
            string jsonString = JsonConvert.SerializeObject(apiCollection);
            byte[] jsonData = Encoding.UTF8.GetBytes(jsonString);
            //SHA1摘要算法生成ETag
            SHA1CryptoServiceProvider sha1Provider = new SHA1CryptoServiceProvider();
            string eTag = string.Empty;
            using (MemoryStream ms = new MemoryStream())
            {
                // ComputeHash also leaves the digest in the Hash property, which the next line
                // reads; 20 bytes encode to 28 Base64 characters.
                sha1Provider.ComputeHash(jsonData);
                eTag = Convert.ToBase64String(sha1Provider.Hash);
            }
            // The surrounding quotes give the quoted form HTTP expects for an ETag value.
            eTag = "\"" + eTag + "\"";

            return eTag;
        }

        /// <summary>
        /// 根据任意对象创建ETag(需要把对象转为DataContractSerializer 能够解析的格式)
        /// </summary>
        /// <typeparam name="T">对象类型</typeparam>
        /// <param name="item">对象</param>
        /// <returns>ETag</returns>
        public static string CreateETag<T>(T item)
        {
            //把当前对象的类型、子类型集合以及相关子类型集合加入已知类型集
            List<Type> knowTypes = new List<Type>();
            knowTypes.Add(typeof(string[]));
            // A null item keeps object as the root type, and the serializer writes a nil element.
            Type itemType = typeof(object);
            if (item != null)
            {
                itemType = item.GetType();
                if (!knowTypes.Contains(itemType))
                {
                    knowTypes.Add(itemType);
                }
                // For a List<Foo>, Foo becomes known; only direct type arguments are added, not
                // nested ones.
                if (itemType.IsGenericType)
                {
                    Type type1 = itemType.GetGenericTypeDefinition();
                    Type[] type2 = itemType.GetGenericArguments();
                    foreach (Type type in type2)
                    {
                        if (!knowTypes.Contains(type))
                        {
                            knowTypes.Add(type);
                        }
                    }
                }
            }

            // The root is the runtime type, so a derived instance passed as a base T serializes as
            // itself.
            DataContractSerializer serializer = new DataContractSerializer(itemType, knowTypes.ToArray());
            //SHA1摘要算法生成ETag
            SHA1CryptoServiceProvider sha1Provider = new SHA1CryptoServiceProvider();
            string eTag = string.Empty;
            using (MemoryStream ms = new MemoryStream())
            {
                serializer.WriteObject(ms, item);
                sha1Provider.ComputeHash(ms.ToArray());
                eTag = Convert.ToBase64String(sha1Provider.Hash);
            }
            eTag = "\"" + eTag + "\"";

            return eTag;
        }
        #endregion
    }
}
