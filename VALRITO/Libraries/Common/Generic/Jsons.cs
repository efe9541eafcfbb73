using System.Collections.Generic;
using Newtonsoft.Json;
using VALRITO.Models.Generic.Communication.Http.Errors;

namespace VALRITO.Libraries.Common.Generic
{
    /// <summary>
    /// JSON helpers.
    /// </summary>
    public static class Jsons
    {
        /// <summary>
        /// Tries to read the JSON as a T. Every problem the reader meets becomes an Error titled
        /// with the given name and the JSON path; reading goes on past each one. When there were
        /// problems, body holds the JSON text, otherwise it is null. True when there were none.
        /// </summary>
        public static bool TryDeserializeObject<T>(string json, string name, out string body, out List<Error> errors)
        {
            var found = new List<Error>();
            var settings = new JsonSerializerSettings
            {
                Error = (sender, args) =>
                {
                    found.Add(new Error { Title = string.IsNullOrEmpty(args.ErrorContext.Path) ? name : name + "." + args.ErrorContext.Path, Message = args.ErrorContext.Error.Message });
                    args.ErrorContext.Handled = true;
                }
            };

            try
            {
                JsonConvert.DeserializeObject<T>(json, settings);
            }
            catch (JsonException ex)
            {
                found.Add(new Error { Title = name, Message = ex.Message });
            }

            errors = found;
            body = found.Count > 0 ? json : null;
            return found.Count == 0;
        }
    }
}
