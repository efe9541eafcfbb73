/*
 * Produces the JSON form description of the plugin-wide settings, which EmailAlarm.SettingsSchema
 * returns. GetSettingsSchema fills a container with one schema entry per SettingsModel property,
 * in display order, and then serializes the container. The values member is left null, so only
 * field definitions are sent. Field keys are the SettingsModel property names, so renaming a
 * property means changing its key here as well. MailTo is a repeating group whose rows are
 * described by RepeatMailToSchema.
 */
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.AutoFields.Attributes;
using VALRITO.Models.Generic.AutoFields.Attributes.Interfaces;
using VALRITO.Models.Generic.AutoFields.Messages;
using VALRITO.Models.Generic.AutoFields.Messages.Interfaces;
using VALRITO.Models.Generic.AutoFields.Schemas;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using VALRITO.Models.Generic.AutoFields.Types;
using CYNOVIK.Plugin.Alarm.EmailOptions.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Plugin.Alarm.Email.Helpers
{
    public static class SchemaJsonHelper
    {
        public static String GetSettingsSchema()
        {
            AutoFieldsContainer autoFieldsContainer = new AutoFieldsContainer()
            {
                values = null,
                schema = new List<ISchema>(),
            };

            autoFieldsContainer.AddSchema(new SchemaInputAttrMsgs("WebClientURL", FieldType.Text, "Web Client URL", "The URL to Integration Manager, use a DNS name or IP-adress of the server to allow links in mail to work correct", new AttributeRequierd { required = true }, new MessageRequierd { required = "Web Client URL is required" }));
            // The placeholders named in this help text are the three that the execute methods
            // replace in the subject.
            autoFieldsContainer.AddSchema(new SchemaInputAttrMsgs("Subject", FieldType.Text, "Subject", "The subject pattern of the email. Available are variables are {Customer}, {Environment} and {Version}", new AttributeRequierd { required = true }, new MessageRequierd { required = "Subject is required" }));

            // Repeating list field. A MailTo with an empty Address is passed alongside the row
            // schema.
            SchemaRepeat mailToSchema = new SchemaRepeat("MailTo", "Mail To", "List with mail addresses that should be used as receive mail alarms, if left empty default email(s) will be used", RepeatMailToSchema(), new MailTo { Address = String.Empty });
            autoFieldsContainer.AddSchema(mailToSchema);
            autoFieldsContainer.AddSchema(new SchemaInputAttrMsgs("From", FieldType.Text, "From", "The email address that should be used as sender for mail alarms", new AttributeRequierd { required = true }, new MessageRequierd { required = "From is required" }));
            autoFieldsContainer.AddSchema(new SchemaInputAttrMsgs("Server", FieldType.Text, "Server", "SMTP server, DNS name or IP-adress", new AttributeRequierd { required = true }, new MessageRequierd { required = "Server is required" }));
            // The range 1 to 65535 is the valid TCP port range; SettingsModel defaults to 25.
            autoFieldsContainer.AddSchema(new SchemaInputAttrMsgs("Port", FieldType.Number, "Port", "The port used to connect to the SMTP server default is 25 or 465 for SSL", new AttributeRequierdMaxMin { required = true, min = 1, max = 65535 }, new MessageRequierd { required = "Port is required" }));
            autoFieldsContainer.AddSchema(new SchemaCheckbox("EnableSSL", "Enable SSL", "If an SSL connection should be used to connect to SMTP server"));

            autoFieldsContainer.AddSchema(new SchemaCheckbox("UseAuthentication", "Use Authentication", "If the server requires authentication to allow mails to be sent"));
            // Both credential fields reference the UseAuthentication key, so that string must
            // match the checkbox key added above.
            autoFieldsContainer.AddSchema(new SchemaInputAttrMsgs("UserName", FieldType.Text, "User name", "User name used for authentication with STMP server", new AttrShowRequierdOnCheckbox("UseAuthentication"), new MessageRequierd { required = "User name is required" }));
            autoFieldsContainer.AddSchema(new SchemaInputAttrMsgs("Password", FieldType.Password, "Password", "Password used for authentication with STMP server", new AttrShowRequierdOnCheckbox("UseAuthentication"), new MessageRequierd { required = "Password is required" }));
            
            // These five keys are the settings flags that SendOnCheck pairs with status codes 0 to
            // 4 when a view uses the default send-on setting.
            autoFieldsContainer.AddSchema(new SchemaCheckbox("SendOnOK", "Send Alarm on OK", "If alarms for Monitor Views with status OK should be sent"));
            autoFieldsContainer.AddSchema(new SchemaCheckbox("SendOnWarning", "Send Alarm on Warning", "If alarms for Monitor Views with status Warning should be sent"));
            autoFieldsContainer.AddSchema(new SchemaCheckbox("SendOnError", "Send Alarm on Error", "If alarms for Monitor Views with status Error should be sent"));
            autoFieldsContainer.AddSchema(new SchemaCheckbox("SendOnUnavailable", "Send Alarm on Unavailable", "If alarms for Monitor Views with status Unavailable should be sent"));
            autoFieldsContainer.AddSchema(new SchemaCheckbox("SendOnSourceError", "Send Alarm on Source Error", "If alarms for Monitor Views with status Source Error should be sent"));

            // Serialized with default Json.NET settings, in the order the entries were appended.
            string jsonSchema = JsonConvert.SerializeObject(autoFieldsContainer);
            return jsonSchema;
        }
        /// <summary>
        /// Describes one row of the MailTo group: a required text field whose key matches
        /// MailTo.Address.
        /// </summary>
        private static List<ISchema> RepeatMailToSchema()
        {
            return new List<ISchema>()
            {
                 new SchemaInputAttrMsgs("Address", FieldType.Text, "Address","Mail addresses that should be used as receive mail alarms", new AttributeRequierd{ required = true }, new MessageRequierd { required="Address is requierd" }),
            };
        }
        /// <summary>
        /// Private extension method, usable only inside this class. It appends, so the call order
        /// sets the field order.
        /// </summary>
        private static void AddSchema(this AutoFieldsContainer container, ISchema schema)
        {
            container.schema.Add(schema);
        }
    }
}
