// Part of the stand-in for XrmTooling's CrmServiceClient: one CRM organization kept in a folder.
// The folder is <root>/<host of the organization Url>, where <root> is the app setting
// "CrmOrganizationsFolder" (default "CrmOrganizations" beside the program). It holds
// organization.json {Username, Password, Version, LicenseType, AvailableCount} and one JSON array
// per entity, named after its logical name (systemuser.json, audit.json, workflow.json,
// solution.json, sdkmessageprocessingstep.json, asyncoperation.json). In a record, a value named
// *id that reads as a Guid is a Guid, one the entity's early-bound class reads as a date is a date,
// an integer is an option value, an object {"LogicalName","Id","Name"} is an entity reference.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Xrm.Tooling.Connector
{
    internal class CrmOrganization
    {
        internal class OrganizationInfo
        {
            public string Username { get; set; }
            public string Password { get; set; }
            public string Version { get; set; }
            public string LicenseType { get; set; }
            public int AvailableCount { get; set; }
        }

        private readonly string _folder;

        private CrmOrganization(string folder)
        {
            _folder = folder;
            Info = JsonConvert.DeserializeObject<OrganizationInfo>(File.ReadAllText(Path.Combine(folder, "organization.json")));
        }

        public OrganizationInfo Info { get; private set; }

        public static string Root
        {
            get
            {
                string root = ConfigurationManager.AppSettings["CrmOrganizationsFolder"] ?? "CrmOrganizations";
                return Path.IsPathRooted(root) ? root : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, root);
            }
        }

        public static CrmOrganization Open(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new ArgumentException("The connection string names no Url");
            }
            string folder = Path.Combine(Root, new Uri(url).Host);
            if (!File.Exists(Path.Combine(folder, "organization.json")))
            {
                throw new InvalidOperationException(string.Format("No organization answers at {0}", url));
            }
            return new CrmOrganization(folder);
        }

        public bool Authenticate(string username, string password)
        {
            return string.Equals(Info.Username, username, StringComparison.OrdinalIgnoreCase) && Info.Password == password;
        }

        public List<Entity> Users()
        {
            return Entities("systemuser");
        }

        public List<Entity> Entities(string logicalName)
        {
            string file = Path.Combine(_folder, logicalName + ".json");
            var result = new List<Entity>();
            if (!File.Exists(file))
            {
                return result;
            }
            Type earlyBound = FindEarlyBoundType(logicalName);
            foreach (JObject record in JArray.Parse(File.ReadAllText(file)).OfType<JObject>())
            {
                Entity entity = earlyBound != null ? (Entity)Activator.CreateInstance(earlyBound) : new Entity(logicalName);
                foreach (var property in record.Properties())
                {
                    entity[property.Name] = ToAttributeValue(property.Name, property.Value, earlyBound);
                }
                if (entity.Attributes.TryGetValue(logicalName + "id", out object id) && id is Guid)
                {
                    entity.Id = (Guid)id;
                }
                result.Add(entity);
            }
            return result;
        }

        private static object ToAttributeValue(string name, JToken value, Type earlyBound)
        {
            switch (value.Type)
            {
                case JTokenType.Null:
                    return null;
                case JTokenType.Boolean:
                    return value.Value<bool>();
                case JTokenType.Integer:
                    return new OptionSetValue(value.Value<int>());
                case JTokenType.Date:
                    return value.Value<DateTime>().ToUniversalTime();
                case JTokenType.Object:
                    return new EntityReference((string)value["LogicalName"], Guid.Parse((string)value["Id"])) { Name = (string)value["Name"] };
                default:
                    string text = value.ToString();
                    if (name.EndsWith("id") && Guid.TryParse(text, out Guid guid))
                    {
                        return guid;
                    }
                    if (earlyBound?.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.PropertyType == typeof(DateTime?) && DateTime.TryParse(text, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime date))
                    {
                        return DateTime.SpecifyKind(date, DateTimeKind.Utc);
                    }
                    return text;
            }
        }

        /// <summary>
        /// The early-bound class of the entity in the caller's assemblies, as the real client
        /// returns with proxy types enabled.
        /// </summary>
        private static Type FindEarlyBoundType(string logicalName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); } catch { continue; }
                foreach (var type in types)
                {
                    if (typeof(Entity).IsAssignableFrom(type) && !type.IsAbstract)
                    {
                        var attribute = (EntityLogicalNameAttribute)Attribute.GetCustomAttribute(type, typeof(EntityLogicalNameAttribute));
                        if (attribute != null && attribute.LogicalName == logicalName)
                        {
                            return type;
                        }
                    }
                }
            }
            return null;
        }
    }
}
