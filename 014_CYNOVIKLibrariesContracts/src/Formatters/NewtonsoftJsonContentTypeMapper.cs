using System;
using System.ServiceModel.Channels;

namespace CYNOVIK.Libraries.Contracts.Formatters
{
    /// <summary>
    /// Maps a request's content type to how its body is read: JSON types (also text/json and with
    /// a charset) as JSON, XML types as XML, anything else raw. It never answers Default, which
    /// Mono's web encoder cannot handle.
    /// </summary>
    public class NewtonsoftJsonContentTypeMapper : WebContentTypeMapper
    {
        public override WebContentFormat GetMessageFormatForContentType(string contentType)
        {
            if (!string.IsNullOrEmpty(contentType)
                && (contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase)
                    || contentType.StartsWith("text/json", StringComparison.OrdinalIgnoreCase)))
            {
                return WebContentFormat.Json;
            }

            if (!string.IsNullOrEmpty(contentType) && contentType.IndexOf("xml", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return WebContentFormat.Xml;
            }

            return WebContentFormat.Raw;
        }
    }
}
