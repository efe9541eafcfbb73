/*
 * Changes the Swagger document the API exposes: one filter rewrites each documented path whose key
 * has uppercase letters to its lowercase form, and the other drops audit fields from model
 * schemas. Both implement Swagger.Net filter interfaces and change the document or schema they are
 * given in place.
 */
namespace Gallerel.LogApiHost.App_Start
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Http.Description;
    using Swagger.Net;
    using Newtonsoft.Json.Linq;

    public class SwaggerGallerelStyle
    {
        /// <summary>
        /// Converts all documented paths to lowercase
        /// </summary>
        public class LowercaseDocumentFilter : IDocumentFilter
        {
            /// <summary>
            /// Two passes are needed because a dictionary cannot be changed while it is being
            /// enumerated, so renames are gathered first; keys already in lowercase are left
            /// untouched.
            /// </summary>
            public void Apply(SwaggerDocument swaggerDoc,
                SchemaRegistry schemaRegistry, IApiExplorer apiExplorer)
            {
                IDictionary<string, PathItem> oldPaths = swaggerDoc.paths;
                Dictionary<string, PathItem> newPaths = new Dictionary<string, PathItem>();
                List<string> removePaths = new List<string>();

                foreach (KeyValuePair<string, PathItem> pair in oldPaths)
                {
                    var lowercaseKey = pair.Key.ToLower();
                    if (lowercaseKey != pair.Key)
                    {
                        removePaths.Add(pair.Key);
                        // If two keys lowercase to the same string, such as /api/IsAlive and
                        // /api/ISALIVE, this Add throws ArgumentException.
                        newPaths.Add(lowercaseKey, pair.Value);
                    }
                }


                foreach (KeyValuePair<string, PathItem> pair in newPaths)
                {
                    swaggerDoc.paths.Add(pair.Key, pair.Value);
                }
                foreach (var path in removePaths)
                {
                    // The old mixed-case key is removed after its lowercase copy is added, so
                    // /api/IsAlive becomes /api/isalive with the same PathItem.
                    swaggerDoc.paths.Remove(path);
                }
            }
        }



        /// <summary>
        /// Removes CreatedBy, Created, Changed, ChangedBy, Timestamp, TimeStamp from Model
        /// </summary>
        public class ApplySkipCreatedChangedTimestapSchemaFilters : ISchemaFilter
        {
            public void Apply(Schema schema, SchemaRegistry schemaRegistry, System.Type type)
            {
                // LogAudit keeps its audit fields, every other schema with properties loses them,
                // and schemas without properties are skipped.
                if (schema.properties != null 
                    && type != typeof(CYNOVIK.Libraries.Model.Log.LogAudit)
                    )
                {
                    // Exact property names; both the Timestamp and TimeStamp spellings are listed.
                    var propsToRemove = new[] { "CreatedBy", "Created", "Changed", "ChangedBy", "Timestamp", "TimeStamp" };

                    foreach (var prop in propsToRemove)
                    {
                        if (schema.properties.ContainsKey(prop))
                        {
                            schema.properties.Remove(prop);
                        }
                    }
                }
            }
        }
    }
}
