using System.Collections.Generic;

namespace VALRITO.Libraries.Common.EDI
{
    /// <summary>
    /// Reads the message header (UNH) of an EDIFACT interchange. The separators come from the
    /// nine-character UNA service string advice given to the constructor, or are EDIFACT's
    /// defaults (":+.? '") when it is empty.
    /// </summary>
    public class EDIParser
    {
        private static readonly string[] UnhFields =
        {
            "MessageReferenceNumber", "MessageType", "MessageVersionNumber", "MessageReleaseNumber", "ControllingAgencyCoded",
            "AssociationAssignedCode", "CodeListDirectoryVersionNumber", "MessageTypeSubFunctionIdentification"
        };

        private readonly char componentSeparator = ':';
        private readonly char elementSeparator = '+';
        private readonly char releaseCharacter = '?';
        private readonly char segmentTerminator = '\'';

        public EDIParser(string serviceStringAdvice)
        {
            if (!string.IsNullOrEmpty(serviceStringAdvice) && serviceStringAdvice.Length == 9)
            {
                componentSeparator = serviceStringAdvice[3];
                elementSeparator = serviceStringAdvice[4];
                releaseCharacter = serviceStringAdvice[6];
                segmentTerminator = serviceStringAdvice[8];
            }
        }

        /// <summary>
        /// The fields of the first UNH segment by name (reference number, then the message
        /// identifier's components; missing ones are empty), or null when the text holds no UNH.
        /// </summary>
        public IDictionary<string, string> ParseEdifactUnhHeader(string interchange)
        {
            foreach (var segment in Split(interchange, segmentTerminator))
            {
                var elements = Split(segment.TrimStart('\r', '\n', ' '), elementSeparator);
                if (elements.Count < 3 || elements[0] != "UNH") continue;

                var values = new List<string> { elements[1] };
                values.AddRange(Split(elements[2], componentSeparator));
                var header = new Dictionary<string, string>();
                for (var i = 0; i < UnhFields.Length; i++)
                    header[UnhFields[i]] = i < values.Count ? values[i].Replace(releaseCharacter.ToString(), string.Empty) : string.Empty;
                return header;
            }

            return null;
        }

        /// <summary>
        /// Splits on the separator except where the release character escapes it; released
        /// characters keep their release character for the caller to remove.
        /// </summary>
        private List<string> Split(string text, char separator)
        {
            var parts = new List<string>();
            var start = 0;
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == releaseCharacter) { i++; continue; }
                if (text[i] != separator) continue;
                parts.Add(text.Substring(start, i - start));
                start = i + 1;
            }

            parts.Add(text.Substring(start));
            return parts;
        }
    }
}
