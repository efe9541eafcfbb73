/*
 * Get reads one block of up to 512 bytes and, if asked and the stream can seek, moves the position
 * back to where it was. It then checks the bytes in a fixed order: four binary signatures first,
 * then the first character of the text for XML or JSON, then whether every byte read is a text
 * byte.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace VALRITO.Libraries.Common.MIME
{
    /// <summary>
    /// The content type of a message body, from its first bytes: text/xml, application/json,
    /// image/x-compressed (zip), application/pdf, application/png, application/gif, text/plain, or
    /// application/octet-stream for anything else.
    /// </summary>
    public static class ContentType
    {
        public static string Get(Stream stream, bool resetPosition)
        {
            long start = stream.CanSeek ? stream.Position : 0;
            var head = new byte[512];
            // A single Read may fill fewer than 512 bytes even when more remain, so every check
            // below looks only at the first read bytes.
            int read = stream.Read(head, 0, head.Length);
            if (resetPosition && stream.CanSeek)
            {
                stream.Position = start;
            }

            if (StartsWith(head, read, 0x50, 0x4B, 0x03, 0x04)) return "image/x-compressed";
            if (StartsWith(head, read, 0x25, 0x50, 0x44, 0x46)) return "application/pdf";
            if (StartsWith(head, read, 0x89, 0x50, 0x4E, 0x47)) return "application/png";
            if (StartsWith(head, read, 0x47, 0x49, 0x46, 0x38)) return "application/gif";

            // A leading byte-order mark, spaces or line breaks before the first character do not
            // stop XML or JSON from being recognised.
            var text = Encoding.UTF8.GetString(head, 0, read).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            if (text.StartsWith("<")) return "text/xml";
            if (text.StartsWith("{") || text.StartsWith("[")) return "application/json";
            // Bytes from 0x80 up pass this test, so UTF-8 text in any language counts as plain; an
            // empty stream (read 0) gives application/octet-stream.
            if (read > 0 && head.Take(read).All(b => b >= 0x20 || b == 0x09 || b == 0x0A || b == 0x0D)) return "text/plain";
            return "application/octet-stream";
        }

        private static bool StartsWith(byte[] head, int read, params byte[] magic)
        {
            // A read shorter than the signature can never match, so index i stays within the read
            // bytes.
            return read >= magic.Length && magic.Select((b, i) => head[i] == b).All(equal => equal);
        }
    }
}
