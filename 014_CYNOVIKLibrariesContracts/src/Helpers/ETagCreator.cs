using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Contracts.Helpers
{
    /// <summary>
    /// Tags a reply by the SHA-1 of its JSON text, the form it is sent in, so an unchanged reply
    /// gets the same tag and a client's If-None-Match can be answered with 304.
    /// </summary>
    public static class ETagCreator
    {
        public static ETag CreateETag(object item)
        {
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(item));
            using (var sha1 = SHA1.Create())
            {
                return new ETag { Tag = "\"" + Convert.ToBase64String(sha1.ComputeHash(json)) + "\"" };
            }
        }
    }
}
