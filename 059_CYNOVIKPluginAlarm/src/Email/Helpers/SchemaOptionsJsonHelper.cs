/*
 * Produces the JSON form description of per-view options, which EmailAlarm.SpecificOptionsSchema
 * returns. It follows the same container-and-append pattern as the settings schema. It holds only
 * the recipient list, the UseDefaultSendOn switch and the five send-on flags, with keys matching
 * the OptionsModel properties.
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
using System.Collections.Generic;

namespace CYNOVIK.Plugin.Alarm.Email.Helpers
{
    public static class SchemaOptionsJsonHelper
    {
        public static string GetSettingsSchema()
        {
            AutoFieldsContainer autoFieldsContainer = new AutoFieldsContainer()
            {
                values = null,
                schema = new List<ISchema>(),
            };

            // Leaving this list empty makes both execute methods fall back to the recipients in
            // the plugin-wide settings.
            SchemaRepeat mailToSchema = new SchemaRepeat("MailTo", "Mail To", "List with mail addresses that should be used as receive mail alarms, if left empty default email(s) will be used", RepeatMailToSchema(), new MailTo { Address = string.Empty });
            autoFieldsContainer.AddSchema(mailToSchema);
            // While this box is checked, SendOnCheck ignores the five checkboxes below and uses
            // the settings-level flags.
            autoFieldsContainer.AddSchema(new SchemaCheckbox("UseDefaultSendOn", "Use default send Alarm on status", "If checked default Send Alarm on status in plugin settings will be used"));               
            autoFieldsContainer.AddSchema(new SchemaCheckbox("SendOnOK", "Send Alarm on OK", "If alarms for this Monitor View with status OK should be sent"));
            autoFieldsContainer.AddSchema(new SchemaCheckbox("SendOnWarning", "Send Alarm on Warning", "If alarms for this Monitor View with status Warning should be sent"));
            autoFieldsContainer.AddSchema(new SchemaCheckbox("SendOnError", "Send Alarm on Error", "If alarms for this Monitor View with status Error should be sent"));
            autoFieldsContainer.AddSchema(new SchemaCheckbox("SendOnUnavailable", "Send Alarm on Unavailable", "If alarms for this Monitor View with status Unavailable should be sent"));
            autoFieldsContainer.AddSchema(new SchemaCheckbox("SendOnSourceError", "Send Alarm on Source Error", "If alarms for this Monitor View with status Source Error should be sent"));

            string jsonSchema = JsonConvert.SerializeObject(autoFieldsContainer);
            return jsonSchema;
        }
        /// <summary>
        /// Identical to the row schema in SchemaJsonHelper; each helper keeps its own private copy.
        /// </summary>
        private static List<ISchema> RepeatMailToSchema()
        {
            return new List<ISchema>()
            {
                 new SchemaInputAttrMsgs("Address", FieldType.Text, "Address","Mail addresses that should be used as receive mail alarms", new AttributeRequierd{ required = true }, new MessageRequierd { required="Address is requierd" }),
            };
        }
        private static void AddSchema(this AutoFieldsContainer container, ISchema schema)
        {
            container.schema.Add(schema);
        }
    }
}
