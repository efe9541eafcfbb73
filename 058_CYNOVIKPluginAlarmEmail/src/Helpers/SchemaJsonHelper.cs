/*
 * Builds the JSON form description from which the host renders the plugin's settings editor.
 * GetSettingsSchema adds ten field schemas to an AutoFieldsContainer in a fixed order through the
 * private AddSchema extension and serializes the container with Json.NET. Each field key matches a
 * token LoadEmailSettings reads and a SettingsModel property, so renaming one requires renaming
 * all three.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.AutoFields;
using CYNOVIK.Libraries.Model.AutoFields.Interfaces;
using Newtonsoft.Json;

namespace CYNOVIK.Plugin.Alarm.Email.Helpers
{
    public static class SchemaJsonHelper
    {
        public static string GetSettingsSchema()
        {
            #region Setting up the Form for an AutoForm
			// values is left null, so the serialized form carries only field definitions and no
			// current values.
			AutoFieldsContainer container = new AutoFieldsContainer()
            {
                values = null,
                schema = new List<ISchema>()
            };
            #region WebClient URL Setting
            // Required here; LoadEmailSettings reads the last character of this value and cannot
            // handle an empty one.
            container.AddSchema(new SchemaInputAttrMsgs(
                 "WebClientURL",
                 FieldType.STRING,
                 "Web Client URL",
                 "The URL to Integration Manager, use a DNS name or IP-adress of the server to allow links in mail to work correct",
                 new AttrRequierd { required = true },
                 new MsgsRequierd { required = "Web Client URL is required" }
            ));
            #endregion
            #region Subject Settings
            // The placeholders named in the help text are the three that ExecuteAlarm and
            // ExecuteTestAlarm replace.
            container.AddSchema(new SchemaInputAttrMsgs(
                    "Subject",
                    FieldType.STRING,
                    "Subject",
                    "The subject pattern of the email. Available are variables are {Customer}, {Environment} and {Version}",
                    new AttrRequierd { required = true },
                    new MsgsRequierd { required = "Subject is required" }
            ));
            #endregion
            #region TestMailTo Setting
            container.AddSchema(new SchemaInputAttrMsgs(
                    $"TestMailTo",
                    FieldType.STRING,
                    "Test Mail To",
                    "The email address that should be used as receiver for test mails",
                    new AttrRequierd { required = true },
                    new MsgsRequierd { required = "Test Mail To is required" }
            ));
            #endregion
            #region From Setting
            container.AddSchema(new SchemaInputAttrMsgs(
                $"From",
                FieldType.STRING,
                "From",
                "The email address that should be used as sender for mail alarms",
                new AttrRequierd { required = true },
                new MsgsRequierd { required = "From is required" }
            ));
            #endregion
            #region Server Setting
            container.AddSchema(new SchemaInputAttrMsgs(
                $"Server",
                FieldType.STRING,
                "Server",
                "SMTP server, DNS name or IP-adress",
                new AttrRequierd { required = true },
                new MsgsRequierd { required = "Server is required" }
            ));
            #endregion
            #region Port Setting
            // Bounded to 1 through 65535, the range of TCP port numbers; LoadEmailSettings casts
            // the value straight to int.
            container.AddSchema(new SchemaInputAttrMsgs(
                $"Port",
                FieldType.NUMBER,
                "Port",
                "SMTP server port",
                new AttrRequierdMaxMin { required = true, min = 1, max = 65535 },
                new MsgsRequierd { required = "Port is required" }
            ));
            #endregion
            #region EnableSSL Setting
            // Checkboxes carry no required marker; LoadEmailSettings treats a missing or unchecked
            // value as false.
            container.AddSchema(new SchemaCheckbox(
                $"EnableSSL",
                $"Enable SSL",
                $"If an SSL connection should be used to connect to SMTP server"

            ));
            #endregion
            #region UseAuthentication Setting
            container.AddSchema(new SchemaCheckbox(
                $"UseAuthentication",
                $"Use Authentication",
                $"If a user name and password should be used to authenticate with SMTP server"

            ));
            #endregion
            #region UserName Setting
            // Shown and required only while the UseAuthentication checkbox is checked, through
            // expressions bound to that key; when it is off, LoadEmailSettings ignores this value.
            container.AddSchema(new SchemaInputAttrMsgs(
                $"UserName",
                FieldType.STRING,
                "User name",
                "User name used for authentication with STMP server",
                new AttrShowRequierdOnCheckbox("UseAuthentication"),
                new MsgsRequierd { required = "User name is required" }
            ));
            #endregion
            #region Password Setting
            // Typed as PASSWORD rather than STRING; otherwise it follows the same checkbox rule as
            // the user name.
            container.AddSchema(new SchemaInputAttrMsgs(
                $"Password",
                FieldType.PASSWORD,
                "Password",
                "Password used for authentication with STMP server",
                new AttrShowRequierdOnCheckbox("UseAuthentication"),
                new MsgsRequierd { required = "Password is required" }
            ));
            #endregion
			#endregion
			// Serialized with default Json.NET settings, so property names appear as declared on
			// the container and schema classes.
			return JsonConvert.SerializeObject(container);
        }

        /// <summary>
        /// Private extension used only to append to the container's schema list; the list must be
        /// non-null, as set in the initializer above.
        /// </summary>
        private static void AddSchema(this AutoFieldsContainer container, ISchema schema)
        {
            container.schema.Add(schema);
        }
    }
}
