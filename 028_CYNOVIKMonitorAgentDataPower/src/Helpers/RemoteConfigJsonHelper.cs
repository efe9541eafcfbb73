/*
 * Builds a JSON string that describes a form for editing the agent's settings from a remote
 * location. Its root holds two tabs: one with a repeatable list of Data Power SNMP entries and one
 * with general settings. GetSchema is the only public entry point. It calls GetDataPowerSnmps,
 * which pulls in DataPowerRulesSchema and, through it, the tab builders for connection, disk, CPU,
 * memory, services and notification rules. Inside a repeated item, field names are dotted property
 * paths relative to that item, such as HealthCheck.FreeSpaceEncrypted.WarningLimit, and the
 * default objects given to each repeat use the same property names. The nested attribute classes
 * turn a field name and a value into expression strings that decide when a field is shown and
 * required, and since no state is kept between calls, each call builds and serializes a fresh
 * object graph.
 */
using System;
using System.Collections.Generic;
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.AutoFields.Attributes;
using VALRITO.Models.Generic.AutoFields.Attributes.Interfaces;
using VALRITO.Models.Generic.AutoFields.Messages;
using VALRITO.Models.Generic.AutoFields.Schemas;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using VALRITO.Models.Generic.AutoFields.Types;
using Newtonsoft.Json;

using CYNOVIK.MonitorAgent.DataPower.Models.Settings;

namespace CYNOVIK.MonitorAgent.DataPower.Helpers
{
    /// <summary>
    /// Every member is static and every builder returns new lists, so the helpers can be called in
    /// any order and any number of times. Only GetSchema and the attribute classes are public.
    /// </summary>
    public static class RemoteConfigJsonHelper
    {
        /// <summary>
        /// Gets schema describing all parameters to be remotely configured
        /// </summary>
        /// <returns></returns>
        public static string GetSchema()
        {
            // The schema list must be non-null here because AddSchema calls Add on it directly.
            var autoFieldsContainer = new AutoFieldsContainer
            {
                schema = new List<ISchema>(),
                values = new MQStaticValues()
            };

            // Top-level tabs container. Each AddSchemaInContainer call adds one tab from an id, a
            // title and the fields it holds.
            var containers = new SchemaContainers(ContainerType.Tabs);

            // This tab is given the single ISchema returned by GetDataPowerSnmps, a repeat, while
            // the Settings tab below is given a list of fields.
            containers.AddSchemaInContainer("tabDataPowerSnmp", "Data Power SNMP", GetDataPowerSnmps());

            // General settings sit at the top level of the configuration, outside any repeated
            // entry, so their names carry no path prefix.
            var schemaSettings = new List<ISchema>();
            // Free-text field marked required, with its own message for when it is left empty.
            schemaSettings.Add
            (
                new SchemaInputAttrMsgs(
                    name: $"Environment",
                    type: FieldType.text,
                    label: $"Environment",
                    help: $"The Environment (Test/Prod/QA)",
                    attr: new AttributeRequierd
                    {
                        required = true
                    },
                    msgs: new MessageRequierd
                    {
                        required = "Environment is required"
                    }
                )
            );

            // The checkbox gets no default here; its help text states that it starts disabled.
            schemaSettings.Add(new SchemaCheckbox("Debug", "Debug", "When enabled, the agent will write detailed debug information to the local log file. This option is disabled by default"));
            // The options expression takes each key of CultureInfoList as is. The other selects in
            // this file multiply the key by 1 to store a number, so culture names stay as text.
            schemaSettings.Add(new SchemaSelect("CultureInfo", "Culture Information", "Gets or sets the culture information that defines the culturally appropriate format of displaying dates and times", "(key) as value for (key,value) in $AutoField.values.CultureInfoList"));

            // Number field bounded to 1 through 10000, so zero or a negative number of days falls
            // outside the allowed range; it is required with its own message.
            schemaSettings.Add
            (
                new SchemaInputAttrMsgs(
                    name: $"DaysToKeepNotifications",
                    type: FieldType.number,
                    label: $"Days To Keep Notifications",
                    help: $"The number of days before cleanup data used for Notification Rules",
                    attr: new AttributeRequierdMaxMin
                    {
                        required = true,
                        max = 10000,
                        min = 1
                    },
                    msgs: new MessageRequierd
                    {
                        required = "Number of days is required"
                    }
                )
            );
            // Checkbox with no attributes, so it is never required; its help marks it for
            // debugging only.
            schemaSettings.Add(new SchemaCheckbox("SkipObjectStatus", "SkipObjectStatus", "SkipObjectStatus ONLY For debug"));


            // The Settings tab is added after the Data Power SNMP tab.
            containers.AddSchemaInContainer("tabSettings", "Settings", schemaSettings);

            // The tabs container becomes the one top-level entry in the root's schema list.
            autoFieldsContainer.AddSchema(containers);

            // Newtonsoft writes property names unchanged by default, so lowercase names such as
            // schema, values, ngShow and ngRequired appear in the JSON exactly as declared.
            return JsonConvert.SerializeObject(autoFieldsContainer);
        }

        /// <summary>
        /// Builds the repeat that lets the user add any number of Data Power entries. Each new
        /// entry starts from the default object below and is edited through the fields from
        /// DataPowerRulesSchema.
        /// </summary>
        private static ISchema GetDataPowerSnmps()
        {
            // Starting values for a newly added entry. Its nested paths, such as
            // HealthCheck.SystemUsageLimit.WarningLimit, line up with the dotted field names used
            // in the tabs, so those fields open prefilled. Ports 161 and 162 match the defaults
            // quoted in the Port and TrapPort help texts.
            var defaultDataPowerSnmp = new DataPowerSnmp
            {
                Name = "default",
                TrapPort = 162,
                Server = "0.0.0.0",
                Port = 161,
                SnmpVersion = Lextm.SharpSnmpLib.VersionCode.V3,
                ReadCommunity = "public",
                WriteCommunity = "private",
                SecurityName = "",
                SecurityLevel = 0,
                AuthenticationProtocol = 2,
                AuthenticationPassword = "",
                PrivacyProtocol = 1,
                PrivacyPassword = "",
                ContextName = "",
                ContextEngineID = "00",

                Service = new DataPowerServiceRule()
                {
                    IncludeConfigStateDeleted = false
                },
                SpecificServices = new List<DataPowerServiceRuleSpecific>(),
                NotificationRules = new List<DataPowerNotificationRule>(),
                HealthCheck = new DataPowerHealthCheck()
                {
                    SystemUsageLimit = new Limit()
                    {
                        WarningLimit = 80,
                        ErrorLimit = 90
                    },
                    FreeSpaceEncrypted = new FreeLimit()
                    {
                        EvaluationType = FreeEvaluationType.Percent,
                        ErrorLimit = 5,
                        WarningLimit = 10
                    },
                    FreeSpaceInternal = new FreeLimit()
                    {
                        EvaluationType = FreeEvaluationType.Percent,
                        ErrorLimit = 5,
                        WarningLimit = 10
                    },
                    FreeSpaceTemporary = new FreeLimit()
                    {
                        EvaluationType = FreeEvaluationType.Percent,
                        ErrorLimit = 5,
                        WarningLimit = 10
                    }
                }

            };

            // The repeat is bound to the DataPowerSnmps collection, and its per-item schema is
            // rebuilt on every call.
            var schemaRepeat = new SchemaRepeat(name: "DataPowerSnmps", label: "Data Power SNMP Traps", help: "",
                schema: DataPowerRulesSchema(), defValue: defaultDataPowerSnmp);

            // Returned as a single ISchema, which GetSchema places as the whole content of the
            // Data Power SNMP tab.
            return schemaRepeat;
        }

        /// <summary>
        /// Produces the layout for one Data Power entry: six tabs wrapped in an accordion panel
        /// whose heading shows the entry's name. The result is a one-item list that serves as the
        /// repeat's item schema.
        /// </summary>
        private static List<ISchema> DataPowerRulesSchema()
        {
            var schemas = new List<ISchema>();


            // Tabs inside each Data Power entry; field names in these tabs resolve against the
            // current DataPowerSnmps item, not the root.
            var tabContainer = new SchemaContainers(ContainerType.Tabs);

            tabContainer.AddSchemaInContainer("tabConnection", "Connection", GetConnection());
            tabContainer.AddSchemaInContainer("tabDisk", "Disk", FreeDiskSettings());
            tabContainer.AddSchemaInContainer("tabCPU", "CPU", CpuUsageSettings());
            // Memory reuses the free-space builder with the prefix HealthCheck.FreeMemory., which
            // gives fields such as HealthCheck.FreeMemory.WarningLimit.
            tabContainer.AddSchemaInContainer("tabMemory", "Memory", FreeLimitSettings("HealthCheck.FreeMemory.", "memory", ""));
            tabContainer.AddSchemaInContainer("tabServices", "Services", GetServices());
            tabContainer.AddSchemaInContainer("tabNotificationRules", "Notification Rules", GetNotificationRules());



            // The tabs container goes into its own list because the accordion call below takes a
            // list of schemas as the panel's content.
            schemas.Add(tabContainer);

            var tabContainerAccordion = new SchemaContainers(ContainerType.Accordion);
            // The heading is a template in which $index is the current item's position in the
            // DataPowerSnmps repeat. Each panel therefore shows its own entry's Name; a freshly
            // added entry reads "Data Power: default" from the default object.
            tabContainerAccordion.AddSchemaInContainer("accordionSnmpTrap", "Data Power: {{$AutoField.this.DataPowerSnmps[$index].Name}}", schemas);

            // Only the accordion is returned; the tabs reach the repeat solely through it.
            return new List<ISchema> { tabContainerAccordion };

        }

        /// <summary>
        /// Gathers three free-space groups for the Disk tab in the order encrypted, temporary,
        /// internal. Each group comes from FreeLimitSettings with its own HealthCheck path prefix.
        /// </summary>
        private static List<ISchema> FreeDiskSettings()
        {
            var values = new List<ISchema>();

            // The prefix ends with a dot, so FreeLimitSettings can append EvaluationType,
            // WarningLimit or ErrorLimit to reach paths such as
            // HealthCheck.FreeSpaceEncrypted.WarningLimit.
            values.AddRange(FreeLimitSettings("HealthCheck.FreeSpaceEncrypted.", "encrypted space", "Encrypted space"));
            values.AddRange(FreeLimitSettings("HealthCheck.FreeSpaceTemporary.", "temporary space", "Temporary space"));
            values.AddRange(FreeLimitSettings("HealthCheck.FreeSpaceInternal.", "internal space", "Internal space"));

            return values;
        }
        /// <summary>
        /// Two load thresholds for the CPU tab, bound under HealthCheck.SystemUsageLimit. The
        /// default entry sets them to 80 for warning and 90 for error.
        /// </summary>
        private static List<ISchema> CpuUsageSettings()
        {
            var values = new List<ISchema>();

            // Bounded to 0 through 100, since the value is a percentage of load.
            values.Add
                 (
                     new SchemaInputAttrMsgs(
                         name: $"HealthCheck.SystemUsageLimit.WarningLimit",
                         type: FieldType.number,
                         label: $"Load Warning Threshold %",
                         help: $"When the load been over this threshold a Warning will be raised",
                         attr: new AttributeRequierdMaxMin
                         {
                             max = 100,
                             min = 0
                         },
                         msgs: new MessageRequierd
                         {
                             required = "Laod Warning Threshold is required"
                         }
                     )
                 );

            // Same bounds as the warning threshold; each field is checked on its own range.
            values.Add
                (
                    new SchemaInputAttrMsgs(
                        name: $"HealthCheck.SystemUsageLimit.ErrorLimit",
                        type: FieldType.number,
                        label: $"Load Error Threshold %",
                        help: $"When the load been over this threshold a Error will be raised",
                        attr: new AttributeRequierdMaxMin
                        {
                            max = 100,
                            min = 0
                        },
                        msgs: new MessageRequierd
                        {
                            required = "Load Error Threshold is required"
                        }
                    )
                );

            return values;
        }

        /// <summary>
        /// Connection tab fields. The first four are always shown and required. The rest depend on
        /// the chosen SNMP version, and the credential fields also on the security level, through
        /// expressions built by the attribute classes at the end of this class.
        /// </summary>
        private static List<ISchema> GetConnection()
        {
            var values = new List<ISchema>();

            // Bound to Name, which also feeds the accordion heading of the entry.
            values.Add
            (
                new SchemaInputAttrMsgs(
                    name: $"Name",
                    type: FieldType.text,
                    label: $"Display name",
                    help: $"Display name of the Data Power",
                    attr: new AttributeRequierd
                    {
                        required = true
                    },
                    msgs: new MessageRequierd
                    {
                        required = "SNMP Trap name is required"
                    }
                )
            );

            // Local listening port for traps; the new-entry object defaults it to 162.
            values.Add
            (
                new SchemaInputAttrMsgs(
                    name: $"TrapPort",
                    type: FieldType.number,
                    label: $"SNMP Trap Port",
                    help: $"Local port for the monitor agent to receive traps on, port default (162)",
                    attr: new AttributeRequierd
                    {
                        required = true
                    },
                    msgs: new MessageRequierd
                    {
                        required = "Trap Port is required"
                    }
                )
            );

            values.Add
            (
                new SchemaInputAttrMsgs(
                    name: $"Server",
                    type: FieldType.text,
                    label: $"Server",
                    help: $"Address to the Data Power",
                    attr: new AttributeRequierd
                    {
                        required = true
                    },
                    msgs: new MessageRequierd
                    {
                        required = "Address is required"
                    }
                )
            );
            // Port on the Data Power side; the new-entry object defaults it to 161.
            values.Add
            (
                new SchemaInputAttrMsgs(
                    name: $"Port",
                    type: FieldType.number,
                    label: $"Port",
                    help: $"Port default (161)",
                    attr: new AttributeRequierd
                    {
                        required = true
                    },
                    msgs: new MessageRequierd
                    {
                        required = "Port is required"
                    }
                )
            );

            // The version select stores key*1, a number, so the show expressions below can compare
            // $data.SnmpVersion with bare numbers such as 3.
            values.Add(new SchemaSelect("SnmpVersion", "SNMP Version", "The version of used to connect to data power", "(key*1) as value for (key,value) in $AutoField.values.SnmpVersionCode"));




            // With three values, AttributeShowOnSelect yields "$data.SnmpVersion == 0 ||
            // $data.SnmpVersion == 1 || $data.SnmpVersion == 2". That one string drives both
            // showing and requiring the field, so the community is required only for those
            // versions.
            values.Add(
                new SchemaInputAttrMsgs(
                    name: $"ReadCommunity",
                    type: FieldType.text,
                    label: $"Read Community",
                    help: "",
                    attr: new AttributeShowOnSelect
                        (
                            "SnmpVersion",
                            "0",
                            "1",
                            "2"
                        ),
                    msgs: new MessageRequierd
                    {
                        required = "Read Community is required"
                    }
                )
            );

            // Same condition as the read community, so the two community fields appear and become
            // required together.
            values.Add(
                new SchemaInputAttrMsgs(
                    name: $"WriteCommunity",
                    type: FieldType.text,
                    label: $"Write Community",
                    help: "",
                    attr: new AttributeShowOnSelect
                    (
                        "SnmpVersion",
                        "0",
                        "1",
                        "2"
                    ),
                    msgs: new MessageRequierd
                    {
                        required = "Write Community is required"
                    }
                )
            );

            // Shown and required only while "$data.SnmpVersion == 3" holds; the version-3 fields
            // further down use the same condition.
            values.Add(
                new SchemaInputAttrMsgs(
                    name: $"SecurityName",
                    type: FieldType.text,
                    label: $"Security Name",
                    help: "",
                    attr: new AttributeShowOnSelect
                        (
                            "SnmpVersion",
                            "3"
                        ),
                    msgs: new MessageRequierd
                    {
                        required = "Security Name is required"
                    }
                )
            );

            // The select is built with its positional constructor and then given attr and msgs
            // through the initializer; that is how a select gets a visibility rule here.
            values.Add(new SchemaSelect("SecurityLevel", "Security Level", "The security level used to connect to data power", "(key*1) as value for (key,value) in $AutoField.values.SnmpSecurityLevel")
            {
                attr = new AttributeShowOnSelect
                (
                    "SnmpVersion",
                    "3"
                ),
                msgs = new MessageRequierd
                {
                    required = "Security Level is required"
                }
            });


            // The five-argument constructor yields "$data.SnmpVersion == 3 && ($data.SecurityLevel
            // == 1 || $data.SecurityLevel == 2)". The select therefore appears only for version 3
            // with security level 1 or 2.
            values.Add(new SchemaSelect("AuthenticationProtocol", "Authentication Protocol", "The security level used to connect to data power", "(key*1) as value for (key,value) in $AutoField.values.SnmpAuthenticationProtocol")
            {
                attr = new AttributeShowOnSelectBoth
                (
                   "SnmpVersion",
                   "3",
                   "SecurityLevel",
                   "1",
                   "2"
                ),
                msgs = new MessageRequierd
                {
                    required = "Authentication Protocol is required"
                }
            });

            // Password input with the same version and security-level condition as the
            // authentication protocol, so the two appear together.
            values.Add(
                  new SchemaInputAttrMsgs(
                      name: $"AuthenticationPassword",
                      type: FieldType.password,
                      label: $"Authentication Password",
                      help: "",
                      attr: new AttributeShowOnSelectBoth
                      (
                         "SnmpVersion",
                         "3",
                         "SecurityLevel",
                         "1",
                         "2"
                      ),
                      msgs: new MessageRequierd
                      {
                          required = "Authentication Password is required"
                      }
                  )
              );

            // The four-argument constructor yields "$data.SnmpVersion == 3 && $data.SecurityLevel
            // == 2". This is narrower than the authentication condition, so the privacy fields
            // show for level 2 only.
            values.Add(new SchemaSelect("PrivacyProtocol", "Privacy Protocol", "The security level used to connect to data power", "(key*1) as value for (key,value) in $AutoField.values.SnmpPrivacyProtocol")
            {
                attr = new AttributeShowOnSelectBoth
                (
                   "SnmpVersion",
                   "3",
                   "SecurityLevel",
                   "2"
                ),
                msgs = new MessageRequierd
                {
                    required = "Privacy Protocol is required"
                }
            });

            // Same condition as the privacy protocol, so protocol and password appear together.
            values.Add(
                   new SchemaInputAttrMsgs(
                       name: $"PrivacyPassword",
                       type: FieldType.password,
                       label: $"Privacy Password",
                       help: "",
                       attr: new AttributeShowOnSelectBoth
                       (
                        "SnmpVersion",
                        "3",
                        "SecurityLevel",
                        "2"
                       ),
                       msgs: new MessageRequierd
                       {
                           required = "Privacy Password is required"
                       }
                   )
               );

            // Version-3-only field; the default entry supplies an empty context name and a context
            // engine ID of "00".
            values.Add(
                new SchemaInputAttrMsgs(
                    name: $"ContextName",
                    type: FieldType.text,
                    label: $"Context Name",
                    help: "",
                    attr: new AttributeShowOnSelect
                        (
                            "SnmpVersion",
                            "3"
                        ),
                    msgs: new MessageRequierd
                    {
                        required = "Context Name is required"
                    }
                )
            );

            values.Add(
                new SchemaInputAttrMsgs(
                    name: $"ContextEngineID",
                    type: FieldType.text,
                    label: $"Context Engine ID",
                    help: "",
                    attr: new AttributeShowOnSelect
                    (
                        "SnmpVersion",
                        "3"
                    ),
                    msgs: new MessageRequierd
                    {
                        required = "Context Engine ID is required"
                    }
                )
            );

            return values;

        }

        /// <summary>
        /// Services tab: one checkbox followed by the repeat of specific service rules.
        /// </summary>
        private static List<ISchema> GetServices()
        {
            var values = new List<ISchema>();

            // The dotted name reaches into the entry's Service object, whose default sets
            // IncludeConfigStateDeleted to false.
            values.Add
            (
                new SchemaCheckbox(
                    name: $"Service.IncludeConfigStateDeleted",
                    label: $"Include Deleted",
                    help: $"Include deleted services"
                )
            );
            // Uses AddRange because GetServiceRules returns a list, even though that list holds a
            // single repeat.
            values.AddRange(GetServiceRules());

            return values;
        }

        /// <summary>
        /// Wraps the specific-service rule editor in a repeat bound to the entry's SpecificServices
        /// list, which the default entry starts empty.
        /// </summary>
        private static List<ISchema> GetServiceRules()
        {
            var values = new List<ISchema>();

            // Default for a newly added rule: an empty name and event code, and each of the three
            // states set to its None member.
            var newRepeat = new DataPowerServiceRuleSpecific
            {
                Name = "",
                AdminState = DataPower.Models.Data.DpStatusObjectStatusAdminState.None,
                ConfigState = DataPower.Models.Data.DpObjectStatusConfigState.None,
                OpState = DataPower.Models.Data.DpStatusObjectStatusOpState.None,
                EventCode=""
            };
           
            // Each call to RepeatServiceRulesSchema returns a new accordion, so this repeat shares
            // no schema objects with any other.
            var schemaRepeat = new SchemaRepeat(name: "SpecificServices", label: "Specific Services", help: "", schema: RepeatServiceRulesSchema(), defValue: newRepeat);
            values.Add(schemaRepeat);

            return values;
        }

        /// <summary>
        /// Fields for one specific-service rule, wrapped in an accordion panel titled with the
        /// rule's name.
        /// </summary>
        private static List<ISchema> RepeatServiceRulesSchema()
        {
            var containers = new SchemaContainers(ContainerType.Accordion);

            var schemaSettings = new List<ISchema>();
            // Only the name carries a required flag; the state, operator, event code and domain
            // fields have none.
            schemaSettings.Add
            (
                new SchemaInputAttrMsgs(
                    name: $"Name",
                    type: FieldType.text,
                    label: $"Display Name",
                    help: $"Name of the Rule",
                    attr: new AttributeRequierd
                    {
                        required = true
                    },
                    msgs: new MessageRequierd
                    {
                        required = "Name is required"
                    }
                )
            );

            // The state selects store numeric keys through key*1, and each one reads its own list
            // under $AutoField.values.
            schemaSettings.Add(new SchemaSelect("OpState", "Op State", "The operational stat to match", "(key*1) as value for (key,value) in $AutoField.values.OpState"));
            schemaSettings.Add(new SchemaSelect("AdminState", "Admin State", "The administrative stat to match", "(key*1) as value for (key,value) in $AutoField.values.AdminState"));
            schemaSettings.Add(new SchemaSelect("ConfigState", "Config State", "The config stat to match", "(key*1) as value for (key,value) in $AutoField.values.ConfigState"));
            // The three operator selects, for config state, event code and domain, all share the
            // Operator value list.
            schemaSettings.Add(new SchemaSelect("ConfigStateOperator", "Config State Operator", "The operator used to evaluate config state to match", "(key*1) as value for (key,value) in $AutoField.values.Operator"));
            schemaSettings.Add(new SchemaInput("EventCode", FieldType.text, "Event Code", "Event Code to match"));
            schemaSettings.Add(new SchemaSelect("EventCodeOperator", "Event Code Operator", "The operator used to evaluate event code to match", "(key*1) as value for (key,value) in $AutoField.values.Operator"));
            schemaSettings.Add(new SchemaInput("Domain", FieldType.text, "Domain", "Domain to match"));
            schemaSettings.Add(new SchemaSelect("DomainOperator", "Domain Operator", "The operator used to evaluate domain to match", "(key*1) as value for (key,value) in $AutoField.values.Operator"));

            // Nested template: $parent.$index is the index of the enclosing Data Power entry and
            // $index the index of this rule. For example, the second rule of the first entry reads
            // DataPowerSnmps[0].SpecificServices[1].Name.
            containers.AddSchemaInContainer("accordionServiceRules", "Name: {{$AutoField.this.DataPowerSnmps[$parent.$index].SpecificServices[$index].Name}}", schemaSettings);

            return new List<ISchema> { containers };
        }
        
        /// <summary>
        /// Notification-rule repeat bound to the entry's NotificationRules list, which the default
        /// entry starts empty.
        /// </summary>
        private static List<ISchema> GetNotificationRules()
        {
            var values = new List<ISchema>();

            // TimeSpan(0, 0, 15, 0) means days, hours, minutes, seconds, so new rules start with a
            // 15-minute warning span and a 30-minute error span. Newtonsoft writes these as
            // "00:15:00" and "00:30:00", which fits the days.hours:minutes:seconds format the help
            // text asks for.
            var defaultValue = new DataPowerNotificationRule
            {
                WarningTimeSpan = new TimeSpan(0, 0, 15, 0),
                ErrorTimeSpan = new TimeSpan(0, 0, 30, 0),
                ErrorLimit = 5,
                WarningLimit = 1
            };

            var schemaRepeat = new SchemaRepeat(name: "NotificationRules", label: "Notification Rules", help: "", schema: RepeatNotificationRulesSchema(), defValue: defaultValue);
            values.Add(schemaRepeat);

            return values;
        }

        /// <summary>
        /// Fields for one notification rule: a required display name followed by the filter and
        /// limit fields from LimitSettings, inside an accordion panel titled with that name.
        /// </summary>
        private static List<ISchema> RepeatNotificationRulesSchema()
        {
            var containers = new SchemaContainers(ContainerType.Accordion);

            var schemaSettings = new List<ISchema>();
            schemaSettings.Add
            (
                new SchemaInputAttrMsgs(
                    name: $"DisplayName",
                    type: FieldType.text,
                    label: $"Display Name",
                    help: $"Name of the Rule",
                    attr: new AttributeRequierd
                    {
                        required = true
                    },
                    msgs: new MessageRequierd
                    {
                        required = "Name is required"
                    }
                )
            );

            // The LimitSettings fields use plain names, so they bind directly to properties of the
            // current notification rule.
            schemaSettings.AddRange(LimitSettings(""));

            // The heading uses DisplayName, the field added above, reached through $parent.$index
            // for the Data Power entry and $index for the rule.
            containers.AddSchemaInContainer("accordionNotificationRules", "Name: {{$AutoField.this.DataPowerSnmps[$parent.$index].NotificationRules[$index].DisplayName}}", schemaSettings);

            return new List<ISchema> { containers };
        }

        /// <summary>
        /// Builds the filter fields followed by warning and error limits for a notification rule.
        /// Each limit has a span, a count and an optional log text.
        /// </summary>
        private static List<ISchema> LimitSettings(string name)
        {
            var values = new List<ISchema>();


            // The help text makes this the lowest severity included; key*1 stores it as a number.
            values.Add(new SchemaSelect("Severity", "Minimum severity", "The minimum severity to include", "(key*1) as value for (key,value) in $AutoField.values.Severity"));
            values.Add(new SchemaInput("Domain", FieldType.text, "Domain", "Domain to match"));
            values.Add(new SchemaSelect("DomainOperator", "Domain Operator", "The operator used to evaluate domain to match", "(key*1) as value for (key,value) in $AutoField.values.Operator"));
            values.Add(new SchemaInput("EventCode", FieldType.text, "Event Code", "Event Code to match"));
            values.Add(new SchemaSelect("EventCodeOperator", "Event Code Operator", "The operator used to evaluate event code to match", "(key*1) as value for (key,value) in $AutoField.values.Operator"));
            // The help text describes a LIKE-style pattern in which % stands for any run of
            // characters, so '%expired%' matches text that contains "expired" anywhere.
            values.Add(new SchemaInput("Text", FieldType.text, "Text", "Like filter on text to match. Use '%expired%' to match any text that contains expired"));

            // A text field rather than a time picker, so the span is typed in the form the help
            // shows. For example, 7.12:30:59 means 7 days, 12 hours, 30 minutes and 59 seconds.
            values.Add
            (
                new SchemaInputAttrMsgs(
                    name: $"WarningTimeSpan",
                    type: FieldType.text,
                    label: $"Warning Time Span",
                    help: $"The longest allowed timespan since last run (days.hours:minutes:seconds e.g 7.12:30:59)",
                    attr: new AttributeRequierd
                    {
                        required = true
                    },
                    msgs: new MessageRequierd

                    {
                        required = "Warning Time Span"
                    }
                )
            );

            // Per the help text, going above this message count triggers a warning alert; new
            // rules default to 1.
            values.Add
            (
                new SchemaInputAttrMsgs(
                    name: $"WarningLimit",
                    type: FieldType.number,
                    label: $"Warning Count",
                    help: $"The number of messages to go above on the queue to trigger Warning alert.",
                    attr: new AttributeRequierd
                    {
                        required = true
                    },
                    msgs: new MessageRequierd

                    {
                        required = "Warning Count is required."
                    }
                )
            );

            // A plain SchemaInput with no attributes, so the log text stays optional.
            values.Add
            (
                new SchemaInput(
                    name: $"WarningLogText",
                    type: FieldType.text,
                    label: $"Warning Log Text",
                    help: $"Log Text To Display on warning (optional)"
                )
            );

            // Same text format as the warning span; new rules default to 30 minutes.
            values.Add
            (
                new SchemaInputAttrMsgs(
                    name: $"ErrorTimeSpan",
                    type: FieldType.text,
                    label: $"Error Time Span",
                    help: $"The longest allowed timespan since last run (days.hours:minutes:seconds e.g 7.12:30:59)",
                    attr: new AttributeRequierd
                    {
                        required = true
                    },
                    msgs: new MessageRequierd

                    {
                        required = "Error Time Span"
                    }
                )
            );

            // Error count; new rules default to 5, against a warning count of 1.
            values.Add
            (
                new SchemaInputAttrMsgs(
                    name: $"ErrorLimit",
                    type: FieldType.number,
                    label: $"Error Count",
                    help: $"The number of messages to go above on the queue to trigger Error alert.",
                    attr: new AttributeRequierd
                    {
                        required = true
                    },
                    msgs: new MessageRequierd

                    {
                        required = "Error Count is required."
                    }
                )
            );

            // Optional, like the warning log text.
            values.Add
            (
                new SchemaInput(
                    name: $"ErrorLogText",
                    type: FieldType.text,
                    label: $"Error Log Text",
                    help: $"Log Text To Display on error (optional)"
                )
            );

            return values;
        }

        /// <summary>
        /// Added the jsonschemaform settings for Free space settings
        /// </summary>
        /// <param name="name"></param>
        /// <param name="text"></param>
        /// <returns></returns>
        private static List<ISchema> FreeLimitSettings(string name, string text, string title)
        {
            // Builds five fields per call: one evaluation-type select and two warning/error pairs
            // that share the same names. One pair is in megabytes and applies for evaluation type
            // 1; the other is in percent and applies for type 2.
            var values = new List<ISchema>();


            // The select's name is the prefix plus EvaluationType, the same path each limit
            // field's condition reads. For example, the condition becomes
            // "$data.HealthCheck.FreeSpaceEncrypted.EvaluationType == 1".
            values.Add(new SchemaSelect($"{name}EvaluationType", $"{title} Evaluation Type", $"The type of Evaluation for the free {text}", "(key*1) as value for (key,value) in $AutoField.values.FreeEvaluationType"));

            // AttributeIfOnSelect writes ngIf rather than ngShow, and ngRequired gets the same
            // string, so this megabyte field applies only while evaluation type 1 is selected.
            values.Add(
                  new SchemaInputAttrMsgs(
                      name: $"{name}WarningLimit",
                      type: FieldType.number,
                      label: $"{title} Warning Limit (MB)",
                      help: $"The minimum of free {text} in Megabyte before an Warning alert is triggered",
                      attr: new AttributeIfOnSelect($"{name}EvaluationType", "1"),
                      msgs: new MessageRequierd
                      {
                          required = "Warning Limit is required"
                      }
                  )
              );

            values.Add(
                  new SchemaInputAttrMsgs(
                      name: $"{name}ErrorLimit",
                      type: FieldType.number,
                      label: $"{title} Error Limit (MB)",
                      help: $"The minimum of free {text} in Megabyte before an Error alert is triggered",
                      attr: new AttributeIfOnSelect($"{name}EvaluationType", "1"),
                      msgs: new MessageRequierd
                      {
                          required = "Error Limit is required"
                      }
                  )
              );
            // Same name as the megabyte warning field above, with the condition on type 2. Both
            // fields edit one stored property, and the evaluation type decides which label and
            // unit are in effect.
            values.Add(
                  new SchemaInputAttrMsgs(
                      name: $"{name}WarningLimit",
                      type: FieldType.number,
                      label: $"{title} Warning Limit %",
                      help: $"The minimum of free {text} in percent before an Warning alert is triggered",
                      attr: new AttributeIfOnSelect($"{name}EvaluationType", "2"),
                      msgs: new MessageRequierd
                      {
                          required = "Warning Limit is required"
                      }
                  )
              );

            // Percent error limit, active together with the percent warning limit under type 2.
            values.Add(
                  new SchemaInputAttrMsgs(
                      name: $"{name}ErrorLimit",
                      type: FieldType.number,
                      label: $"{title} Error Limit %",
                      help: $"The minimum of free {text} in percent before an Error alert is triggered",
                      attr: new AttributeIfOnSelect($"{name}EvaluationType", "2"),
                      msgs: new MessageRequierd
                      {
                          required = "Error Limit is required"
                      }
                  )
              );

            return values;
        }
        private static List<ISchema> RepeatExcludeFilterSchema()
        {
            var values = new List<ISchema>();

            values.Add
            (
                new SchemaInputAttrMsgs(
                    name: $"Filter",
                    type: FieldType.text,
                    label: $"Filter expression",
                    help: $"RegEx filter to exclude will remove all with a matched queue name",
                    attr: new AttributeRequierd
                    {
                        required = true
                    },
                    msgs: new MessageRequierd
                    {
                        required = "Filter is required"
                    }
                )
            );

            return values;
        }

        #region Extensions
        /// <summary>
        /// Extension on the root container, used by GetSchema. It relies on the schema list set in
        /// GetSchema's initializer, since calling Add on a null list would throw.
        /// </summary>
        private static void AddSchema(this AutoFieldsContainer container, ISchema schema)
        {
            container.schema.Add(schema);
        }
        #endregion

        #region Attributes

        /// <summary>
        /// Condition on two selects: the field is shown and required only when the first select
        /// equals its value and the second equals one value, or, in the five-argument form, either
        /// of two values.
        /// </summary>
        public class AttributeShowOnSelectBoth : IAttribute
        {
            public AttributeShowOnSelectBoth(string select, string selectValue, string select2, string selectValue2)
            {
                // Values are inserted without quotes, so "3" becomes the bare literal 3 in the
                // expression.
                ngShow = $"$data.{select} == {selectValue} && $data.{select2} == {selectValue2}";
                // Required only while visible, as in the other attribute classes.
                ngRequired = ngShow;
            }
            public AttributeShowOnSelectBoth(string select, string selectValue, string select2, string selectValue2, string selectValue3)
            {
                // The parentheses keep the || inside the second condition. Without them, && binds
                // tighter, so with SnmpVersion 2 and SecurityLevel equal to selectValue3 the whole
                // expression would still be true.
                ngShow = $"$data.{select} == {selectValue} && ($data.{select2} == {selectValue2} || $data.{select2} == {selectValue3})";
                ngRequired = ngShow;
            }

            /// <summary>
            /// Serialized under this exact name, next to ngRequired.
            /// </summary>
            public string ngShow { get; set; }
            public string ngRequired { get; set; }
        }

        /// <summary>
        /// Same shape as AttributeShowOnSelect but writes the condition to ngIf; the free-space
        /// fields use it to pick one of two fields that share a name.
        /// </summary>
        public class AttributeIfOnSelect : IAttribute
        {
            public AttributeIfOnSelect(string select, string selectValue)
            {
                // Example: ("HealthCheck.FreeMemory.EvaluationType", "2") gives
                // "$data.HealthCheck.FreeMemory.EvaluationType == 2".
                ngIf = $"$data.{select} == {selectValue}";
                ngRequired = ngIf;
            }
            public AttributeIfOnSelect(string select, string selectValue, string selectValue2)
            {
                ngIf = $"$data.{select} == {selectValue} || $data.{select} == {selectValue2}";
                ngRequired = ngIf;
            }
            public AttributeIfOnSelect(string select, string selectValue, string selectValue2, string selectValue3)
            {
                ngIf = $"$data.{select} == {selectValue} || $data.{select} == {selectValue2} || $data.{select} == {selectValue3}";
                ngRequired = ngIf;
            }
            public string ngIf { get; set; }
            public string ngRequired { get; set; }
        }

        /// <summary>
        /// Visibility driven by one select: each value passed after the select name becomes one
        /// comparison, the comparisons are joined by ||, and the same expression becomes
        /// ngRequired.
        /// </summary>
        public class AttributeShowOnSelect : IAttribute
        {
            /// <summary>
            /// Used with "SnmpVersion" and "3" for the connection fields that apply only to version
            /// 3.
            /// </summary>
            public AttributeShowOnSelect(string select, string selectValue)
            {
                ngShow = $"$data.{select} == {selectValue}";
                ngRequired = ngShow;
            }
            public AttributeShowOnSelect(string select, string selectValue, string selectValue2)
            {
                ngShow = $"$data.{select} == {selectValue} || $data.{select} == {selectValue2}";
                ngRequired = ngShow;
            }
            /// <summary>
            /// Used for the community fields with the values 0, 1 and 2.
            /// </summary>
            public AttributeShowOnSelect(string select, string selectValue, string selectValue2, string selectValue3)
            {
                ngShow = $"$data.{select} == {selectValue} || $data.{select} == {selectValue2} || $data.{select} == {selectValue3}";
                ngRequired = ngShow;
            }
            public string ngShow { get; set; }
            public string ngRequired { get; set; }
        }

        public class AttributeMaxMinShowOnSelect : IAttribute
        {
            public AttributeMaxMinShowOnSelect(string select, string selectValue)
            {
                ngShow = $"$data.{select} == {selectValue}";
                required = true;
            }
            public string ngShow { get; set; }
            public bool required { get; set; }
            public int max { get; set; }
            public int min { get; set; }
        }
        #endregion
    }
}
