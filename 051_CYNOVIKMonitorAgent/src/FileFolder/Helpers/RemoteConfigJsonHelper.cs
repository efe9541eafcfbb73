/*
 * Builds the JSON schema that an auto-fields editor uses to render and validate the agent's remote
 * configuration. GetSchema creates one AutoFieldsContainer holding lookup values and a single tab
 * container with three tabs: a repeatable list of web services, a repeatable list of applications,
 * and global settings. Each private builder returns a list of ISchema entries whose dotted keys
 * such as "Request.Timeout" address properties of the template object given to the enclosing
 * SchemaRepeat. The {{...}} titles and "(key*1) as value for..." option strings are plain strings
 * here; they refer to the current repeat $index and to lists under $AutoField.values. The finished
 * tree is serialized once with Newtonsoft.Json.
 */
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.AutoFields.Attributes;
using VALRITO.Models.Generic.AutoFields.Attributes.Interfaces;
using VALRITO.Models.Generic.AutoFields.Messages;
using VALRITO.Models.Generic.AutoFields.Messages.Interfaces;
using VALRITO.Models.Generic.AutoFields.Schemas;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using VALRITO.Models.Generic.AutoFields.Types;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.WebServices.Models;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.FileFolder.Helpers
{
	/// <summary>
	/// The class has to be static and non-generic because AddSchema and AddApplicationIdSchema are
	/// extension methods.
	/// </summary>
	public static class RemoteConfigJsonHelper
	{
		/// <summary>
		/// http://www.jsoneditoronline.org/ use the output from here into jsoneditoronline
		/// </summary>
		public static string GetSchema()
		{
			#region Auto Fields
			// The container carries two things: values, the lookups that the select fields read
			// through $AutoField.values, and schema, the list of form elements.
			var autoFields = new AutoFieldsContainer();
			autoFields.values = new WebServicesStaticValues();
			// The list must exist before AddSchema runs, because AddSchema calls schema.Add
			// directly and would throw on a null list.
			autoFields.schema = new List<ISchema>();
			var containers = new SchemaContainers(ContainerType.Tabs);

			// The last argument is the template for each new entry. Keys in
			// RepeatWebServicesSchema are resolved against a WebService item, so "Request.Method"
			// means that item's Request.Method.
			var autoFieldsWebService = new SchemaRepeat("WebServices", "Web Services", "WebServices are the sites/services the Web Service Monitor Agent are testing", RepeatWebServicesSchema(), WebServiceModel());
			// New application entries start with ApplicationId -1 and empty Name and Description.
			var autoFieldsApplication = new SchemaRepeat("Applications", "Applications", "Use Applications to logically Group your Web Services", RepeatApplicationsSchema(),
				new Application
				{
					ApplicationId = -1,
					Name = string.Empty,
					Description = string.Empty
				});

			containers.AddSchemaInContainer("tabWebServices", "Web Services", autoFieldsWebService);
			containers.AddSchemaInContainer("tabApplication", "Applications", autoFieldsApplication);
			// Settings get a plain list rather than a SchemaRepeat, so their keys ("Environment",
			// "Debug") are not relative to any repeated item.
			containers.AddSchemaInContainer("tabSettings", "Settings", GetSettings());

			// The tab container is the only top-level schema entry.
			autoFields.AddSchema(containers);
			#endregion

			// Serialized with default settings, so the JSON names match the member names, such as
			// values and schema.
			var schema = JsonConvert.SerializeObject(autoFields);

			return schema;
		}

		#region WebService Model
		
		/* Schema Model */
		private static WebService WebServiceModel()
		{
			#region Response
			/* ExpectedHttpStatusCodes */
			var ExpectedHttpStatusCodes = new List<ExpectedHttpStatusCode>();

			// A new web service starts with exactly one expected status code, 200 OK. It matches
			// the template used when a row is added in GetResponseTab.
			ExpectedHttpStatusCodes.Add(new ExpectedHttpStatusCode
			{
				HttpStatusCode = System.Net.HttpStatusCode.OK
			});
			#endregion
			
			#region ResponseBody
			/* BodyEvaluations */
			var BodyEvaluations = new List<BodyEvaluation>();

			#endregion

			/* Build Model */
			WebService webService = new WebService()
			{
				ApplicationId = 0,
				Description = "",
				Name = "Name",
				PollingInterval = 30,
				Uri = "http://localhost/",

				Request = new Request
				{
					Timeout = 120,
					AllowRetries = false,
					RetryCount = 3,
					Method = "GET",
					Body = "",
					Headers = new List<RequestHeader>(),
					Certificate = new Certificate
					{
						Enabled = false,
						File = "",
						SourceType = SourceType.File,
						Store = new Store
						{
							FindType = System.Security.Cryptography.X509Certificates.X509FindType.FindBySerialNumber,
							Location = System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine,
							Value = ""
						}
					},
					Impersonation = new Impersonation(),
					BasicAuthentication = new BasicAuthentication(),
					IsSoapRequest = false
				},

				Response = new Response()
				{
					ErrorTimeEnabled = false,
					ErrorSamplesCount = 5,
					ErrorTime = 2000,

					WarningTimeEnabled = false,
					WarningSamplesCount = 5,
					WarningTime = 1000,

					ExpectedHttpStatusCodes = ExpectedHttpStatusCodes,
					BodyEvaluations = BodyEvaluations
				}
			};

			// Defaults, in the units the field descriptions give: polling every 30 s, request
			// timeout 120 s, warning at 1000 ms and error at 2000 ms with 5 samples each, both
			// disabled. Retries are off but RetryCount is preset to 3, so the retry hint would
			// show 3 × 30 = 90 seconds.
			return webService;
		}
		#endregion

		#region Tabs

		/// <summary>
		/// Builds the Settings tab: Environment is a required string and Debug is an optional
		/// checkbox.
		/// </summary>
		private static List<ISchema> GetSettings()
		{
			var containers = new List<ISchema>();

			#region Environment

			// SchemaInputAttrMsgs pairs the required attribute with the message shown when the
			// field is left empty.
			containers.Add(
				new SchemaInputAttrMsgs(
					"Environment",
					FieldType.String,
					"Environment",
					"The type of Environment (Test/Prod/QA)",
					new AttributeRequierd { required = true },
					new MessageRequierd { required = "Environment is required" }
				)
			);

			#endregion

			#region Debug

			// The checkbox has no required attribute, so Debug can be left unchecked.
			containers.Add(
				new SchemaCheckbox(
					"Debug",
					"Debug",
					"When enabled, the agent will write detailed debug information to the local log file. This option is disabled by default"
				)
			);

			#endregion

			return containers;
		}

		/// <summary>
		/// Builds the item schema for one web service: an accordion panel titled with the item's
		/// Name. The panel holds the shared fields first and then a nested tab set for Request,
		/// Response, body evaluation and authentication.
		/// </summary>
		private static List<ISchema> RepeatWebServicesSchema()
		{
			var containers = new SchemaContainers(ContainerType.Accordion);

			/* Global settings */
			var container = new List<ISchema>();
			container.Add(
				new SchemaInputAttrMsgs(
					"Name",
					FieldType.String,
					"Display name",
					"User friendly resource name for the Web Service",
					new AttributeRequierd { required = true },
					new MessageRequierd { required = "Display name is required" }
				)
			);
			container.Add(
				new SchemaInput(
					"Description",
					FieldType.Text,
					"Description",
					"User friendly description for the Web Service to monitor"
				)
			);
			// Called with no prefix, this adds a required "ApplicationId" integer at the root of
			// each web service item.
			container.AddApplicationIdSchema();
			/* tabs */
			var tabs = new SchemaContainers(ContainerType.Tabs);
			// The tab set is placed in the panel list before its tabs are added, so it appears
			// after Description and ApplicationId.
			container.Add(tabs);

			#region Request

			var tabRequest = GetRequestTab();
			tabs.AddSchemaInContainer("tabRequest", "Request", tabRequest);
			#endregion

			#region Response
			var tabResponse = GetResponseTab();
			tabs.AddSchemaInContainer("tabResponse", "Response", tabResponse);
			#endregion

			#region ResponseBody
			var tabResponseBody = GetResponseBodyTab();
			tabs.AddSchemaInContainer("tabResponseBody", "Evaluation on Response body", tabResponseBody);
			#endregion

			#region Authentication
			// The title appends "(*)" when either authentication mode is enabled for the item at
			// $index. For example, with only BasicAuthentication.Enabled checked it reads
			// "Authentication (*)"; with neither checked it reads "Authentication".
			tabs.AddSchemaInContainer("tabauthentication",
				"Authentication " +
				"{{" +
				"$AutoField.this.WebServices[$index].Request.Impersonation.Enabled||" +
				"$AutoField.this.WebServices[$index].Request.BasicAuthentication.Enabled?" +
				"'(*)':''" +
				"}}",
				GetAuthentication()
			);

			#endregion

			/* Add to container */
			containers.AddSchemaInContainer("accordionWebService",
				"Web Service: {{$AutoField.this.WebServices[$index].Name}}",
				container);

			// SchemaRepeat takes a List<ISchema>, so the single accordion is wrapped in a
			// one-element list.
			List<ISchema> schema = new List<ISchema>();
			schema.Add(containers);

			return schema;
		}

		#region Request
		/// <summary>
		/// Fields for the Request tab. Uri and PollingInterval sit at the item root, while the rest
		/// use keys under "Request.".
		/// </summary>
		private static List<ISchema> GetRequestTab()
		{
			var schema = new List<ISchema>();

			schema.Add(
				new SchemaInputAttrMsgs(
					"Uri",
					FieldType.String,
					"URI",
					"The address for the web service to monitor",
					new AttributeRequierd { required = true },
					new MessageRequierd { required = "URI is required" }
				)
			);

			schema.Add(
				new SchemaInputAttrMsgs(
					"PollingInterval",
					FieldType.Int,
					"Polling Interval",
					"How often in seconds the Web Service will be polled",
					new AttributeRequierd { required = true },
					new MessageRequierd { required = "Polling Interval is required" }
				)
			);

			schema.Add(
				new SchemaInputAttrMsgs(
					"Request.Method",
					FieldType.String,
					"Method",
					"The method used to call the web service most common are (OPTIONS, GET, HEAD, POST, PUT, DELETE, TRACE or CONNECT) from RFC 7232 but you may use others (https://tools.ietf.org/html/rfc7231#section-4.3)",
					new AttributeRequierd { required = true },
					new MessageRequierd { required = "Method is required" }
				)
			);

			#region Request Headers
			// Nested repeat: each header row binds Name and Value on a RequestHeader, and new rows
			// start empty.
			var repeatHeaders = new SchemaRepeat(
				"Request.Headers",
				"Headers",
				"Headers",
				RepeatRequest_HeadersSchema(),
				new RequestHeader
				{
					Name = string.Empty,
					Value = string.Empty
				}
			);
			schema.Add(repeatHeaders);
			#endregion

			schema.Add(
				new SchemaInput(
					"Request.Body",
					FieldType.Text,
					"Body",
					"Body for the request. "
				)
			);

			schema.Add(
				new SchemaCheckbox(
					"Request.IsSoapRequest",
					"SOAP",
					"Whether this Web Service is SOAP based or not"
				)
			);

			#region Advanced

			// Rarely changed request settings sit in a collapsible accordion inside the Request
			// tab.
			var containerAdvanced = new SchemaContainers(ContainerType.Accordion);

			containerAdvanced.AddSchemaInContainer(
				"accordionWebServiceRequestAdvanced",
				"Advanced", GetRequestAdvancedTab()
			);

			schema.Add(containerAdvanced);

			#endregion

			return schema;
		}
		#endregion
		#region Request - Advanced

		/// <summary>
		/// Builds the Advanced panel: timeout, plus retry settings that depend on the AllowRetries
		/// checkbox.
		/// </summary>
		private static List<ISchema> GetRequestAdvancedTab()
		{
			var schema = new List<ISchema>();

			schema.Add(
				new SchemaInputAttrMsgs(
					"Request.Timeout",
					FieldType.Int,
					"Request Timeout",
					"Maximum allowed time before timeout in seconds for the request",
					new AttributeRequierd { required = true },
					new MessageRequierd { required = "Request Timeout is required" }
				)
			);
			schema.Add(
				new SchemaCheckbox(
					"Request.AllowRetries",
					"Allow Retries",
					"Alter the returned Status Code when checked while retrying the Request"
				)
			);
			// AttrShowRequierdOnCheckbox ties this field to Request.AllowRetries. The hint
			// multiplies RetryCount by PollingInterval for the current item, so 3 retries at 30 s
			// shows 90 seconds.
			schema.Add(
				new SchemaInputAttrMsgs(
					"Request.RetryCount",
					FieldType.Int,
					"Number of retries",
					"Number of Request retries before raising Error. Total time for retrying (Polling Interval * Number of retries): " +
					"{{$AutoField.this.WebServices[$index].Request.RetryCount * $AutoField.this.WebServices[$index].PollingInterval}} seconds",
					new AttrShowRequierdOnCheckbox("Request.AllowRetries"),
					new MessageRequierd { required = "Number of retries is required" }
				)
			);

			// SchemaSelect's constructor has no attribute argument, so the checkbox dependency is
			// set through attr. The "key*1" multiplies each lookup key by 1, so the selected value
			// is numeric rather than a string key.
			schema.Add(
				new SchemaSelect(
					"Request.RetryStatusCode",
					"Retry Status Code",
					"Status Code while retrying",
					"(key*1) as value for (key,value) in $AutoField.values.RetryStatusCodes")
				{
					attr = new AttrShowRequierdOnCheckbox("Request.AllowRetries")
				}
			);
			return schema;
		}
		#endregion
		#region Request - Advanced - Authentication
		/// <summary>
		/// Builds the Authentication tab. There are two groups, Windows impersonation and basic
		/// authentication, and each has an Enabled switch followed by credentials that depend on
		/// that switch.
		/// </summary>
		private static List<ISchema> GetAuthentication()
		{
			var authSchema = new List<ISchema>();

			#region Impersonation
			// This Enabled key is the one read by the tab title expression and by the
			// AttrShowRequierdOnCheckbox entries below.
			authSchema.Add(
				new SchemaInput(
					"Request.Impersonation.Enabled",
					FieldType.Bool,
					"Use Windows authentication",
					"Check to use a Windows account to authenticate the Request with the Web Service"
				)
			);
			// The C# escape "\\" yields one backslash, so the hint shows DOMAIN\User.
			authSchema.Add(
				new SchemaInputAttrMsgs(
					"Request.Impersonation.DomainUser",
					FieldType.String,
					"Domain User",
					"Format: DOMAIN\\User",
					new AttrShowRequierdOnCheckbox("Request.Impersonation.Enabled"),
					new MessageRequierd { required = "Domain User is required" }
				)
			);
			// FieldType.Password marks this input as a password field, unlike the string fields
			// around it.
			authSchema.Add(
				new SchemaInputAttrMsgs(
					"Request.Impersonation.Password",
					FieldType.Password,
					"Password",
					"The password for the account",
					new AttrShowRequierdOnCheckbox("Request.Impersonation.Enabled"),
					new MessageRequierd { required = "Password is required" }
				)
			);
			#endregion

			#region BasicAuthentication
			// Same pattern as impersonation, but under Request.BasicAuthentication.
			authSchema.Add(
				new SchemaInput(
					"Request.BasicAuthentication.Enabled",
					FieldType.Bool,
					"Use basic authentication",
					"Check to use basic authenticate to authenticate the Request with the Web Service"
				)
			);
			authSchema.Add(
				new SchemaInputAttrMsgs(
					"Request.BasicAuthentication.User",
					FieldType.String,
					"User",
					"The username for the account",
					new AttrShowRequierdOnCheckbox("Request.BasicAuthentication.Enabled"),
					new MessageRequierd { required = "User is required" }
				)
			);
			authSchema.Add(
				new SchemaInputAttrMsgs(
					"Request.BasicAuthentication.Password",
					FieldType.Password,
					"Password",
					"The password for the account",
					new AttrShowRequierdOnCheckbox("Request.BasicAuthentication.Enabled"),
					new MessageRequierd { required = "Password is required" }
				)
			);
			#endregion

			return authSchema;
		}
		#endregion
		#region Request - Headers Repeat

		/// <summary>
		/// Item schema for one header row: Name is required and Value may be empty.
		/// </summary>
		private static List<ISchema> RepeatRequest_HeadersSchema()
		{
			var schemaAttAndMsg = new List<ISchema>();

			schemaAttAndMsg.Add(
				new SchemaInputAttrMsgs(
						"Name",
						FieldType.String,
						"Name",
						"Name/Key of the header",
						new AttributeRequierd { required = true },
						new MessageRequierd { required = "Name is required" }
					)
			);

			schemaAttAndMsg.Add(
				new SchemaInput(
						"Value",
						FieldType.String,
						"Value",
						"Value for this header"
					)
			);

			return schemaAttAndMsg;
		}
		#endregion

		/* Response */
		#region Response
		private static List<ISchema> GetResponseTab()
		{
			// Builds the Response tab: expected status codes, then the warning and error
			// response-time thresholds.
			var schema = new List<ISchema>();

			#region Response - ExpectedHttpStatusCodes Repeat
			// New rows default to 200 OK, which matches the WebService template.
			var repeatResponse_ExpectedHttpStatusCodes = new SchemaRepeat(
				"Response.ExpectedHttpStatusCodes",
				"Expected Http Status Response Codes",
				"",
				RepeatResponse_ExpectedHttpStatusCodesSchema(),
				new ExpectedHttpStatusCode
				{
					HttpStatusCode = System.Net.HttpStatusCode.OK
				});
			schema.Add(repeatResponse_ExpectedHttpStatusCodes);
			#endregion

			#region Warning
			// WarningTime and WarningSamplesCount below depend on this flag through
			// AttrShowRequierdOnCheckbox.
			schema.Add(
				new SchemaInput(
					"Response.WarningTimeEnabled",
					FieldType.Bool,
					"Use Warning Time",
					"Whether the Response time shall be evaluated"
				)
			);

			schema.Add(
				new SchemaInputAttrMsgs(
					"Response.WarningTime",
					FieldType.Int,
					"Warning Time",
					"Maximum allowed Response time in milliseconds",
					new AttrShowRequierdOnCheckbox("Response.WarningTimeEnabled"),
					new MessageRequierd { required = "Warning Time is required" }
				)
			);
			// The number of samples allowed above WarningTime before a Warning alert is raised.
			schema.Add(
				new SchemaInputAttrMsgs(
					"Response.WarningSamplesCount",
					FieldType.Int,
					"Warning samples count",
					"Number of samples allowed above threshold before raising a Warning alert",
					new AttrShowRequierdOnCheckbox("Response.WarningTimeEnabled"),
					new MessageRequierd { required = "Warning Samples Count is required" }
				)
			);
			#endregion

			#region Error
			// Same structure as the warning block, but gating the error threshold fields.
			schema.Add(
				new SchemaInput(
					"Response.ErrorTimeEnabled",
					FieldType.Bool,
					"Use Error Time",
					"Whether the Response time shall be evaluated"
				)
			);

			schema.Add(
				new SchemaInputAttrMsgs(
					"Response.ErrorTime",
					FieldType.Int,
					"Error Time",
					"Maximum allowed Response time in milliseconds",
					new AttrShowRequierdOnCheckbox("Response.ErrorTimeEnabled"),
					new MessageRequierd { required = "Error Time is required" }
				)
			);
			// The number of samples allowed above ErrorTime before an Error alert is raised.
			schema.Add(
				new SchemaInputAttrMsgs(
					"Response.ErrorSamplesCount",
					FieldType.Int,
					"Error samples count",
					"Number of samples allowed above threshold before raising an Error alert",
					new AttrShowRequierdOnCheckbox("Response.ErrorTimeEnabled"),
					new MessageRequierd { required = "Error Samples Count is required" }
				)
			);
			#endregion

			return schema;
		}
		#region Response - ExpectedHttpStatusCodes Repeat
		/// <summary>
		/// Each expected-code row is a single select whose options come from
		/// $AutoField.values.HttpStatusCodes, with numeric keys.
		/// </summary>
		private static List<ISchema> RepeatResponse_ExpectedHttpStatusCodesSchema()
		{
			var schema = new List<ISchema>();

			schema.Add(
				new SchemaSelect(
						"HttpStatusCode",
						"Status Code",
						"Expected Status Code(s) for the Response",
						"(key*1) as value for (key,value) in $AutoField.values.HttpStatusCodes"
					)
			);

			return schema;
		}
		#endregion

		#endregion
		#region Response - Body

		/// <summary>
		/// Builds the body-evaluation tab as a repeat of BodyEvaluation rows.
		/// </summary>
		private static List<ISchema> GetResponseBodyTab()
		{
			var schema = new List<ISchema>();

			// New rows start as ExpressionType RegEx, Expression "*", an empty ExpectedResult and
			// the AND operator.
			var repeatResponseBodyTab = new SchemaRepeat(
				"Response.BodyEvaluations",
				"Evaluations on body",
				"Evaluations on the body of the Response",
				RepeatResponse_ResponseEvaluationsSchema(),
				new BodyEvaluation
				{
					ExpressionType = ExpressionType.RegEx,
					Expression = "*",
					ExpectedResult = string.Empty,
					LogicalOperator = LogicalOperator.AND
				});
			schema.Add(repeatResponseBodyTab);

			return schema;
		}
		#region Response - Body - Repeat

		/// <summary>
		/// Item schema for one body evaluation. The two selects read ExpressionTypes and
		/// LogicalOperators from $AutoField.values.
		/// </summary>
		private static List<ISchema> RepeatResponse_ResponseEvaluationsSchema()
		{
			var schema = new List<ISchema>();

			schema.Add(
				new SchemaSelect(
					"ExpressionType",
					"Expression Type",
					"",
					"(key*1) as value for (key,value) in $AutoField.values.ExpressionTypes")
			);
			schema.Add(
				new SchemaInput(
					  "Expression",
					  FieldType.String,
					  "Expression",
					  "Evaluation expression of the selected 'Expression Type' to use on the Response body"
				  )
			);
			// According to its description, an empty ExpectedResult matches any value as long as
			// the value exists.
			schema.Add(
				new SchemaInput(
						"ExpectedResult",
						FieldType.String,
						"Expected Result",
						"Value to match. Empty fields matches any value (value must exist)"
					)
			);
			// The operator lets several evaluations on one web service be combined.
			schema.Add(
				new SchemaSelect(
						"LogicalOperator",
						"Logical Operator",
						"Add 'Logical Operator' to nest multiple Evaluations",
						"(key*1) as value for (key,value) in $AutoField.values.LogicalOperators")
			);

			return schema;
		}
		#endregion
		#endregion
		/// <summary>
		/// Item schema for the Applications tab: a required integer id, a required name and an
		/// optional description.
		/// </summary>
		private static List<ISchema> RepeatApplicationsSchema()
		{
			var schemaApplicationId = new List<ISchema>();
			// The required message asks for a unique positive id, but no range attribute is
			// attached here.
			schemaApplicationId.Add(
					new SchemaInputAttrMsgs(
						"ApplicationId",
						FieldType.Int,
						"ApplicationId",
						"A unique Id",
						new AttributeRequierd { required = true },
						new MessageRequierd { required = "Unique positive id for the Application" }
					)
				);
			schemaApplicationId.Add(
				new SchemaInputAttrMsgs(
						"Name",
						FieldType.String,
						"Name",
						"Name of the Application",
						new AttributeRequierd { required = true },
						new MessageRequierd { required = "Application name is required" }
					)
				);
			schemaApplicationId.Add(
				new SchemaInput(
						"Description",
						FieldType.Text,
						"Description",
						"User friendly description for the Application"
					)
				);

			return schemaApplicationId;
		}
		#endregion

		#region Schema Helpers
		/// <summary>
		/// Appends to the container's schema list. The list must be initialized first, as GetSchema
		/// does.
		/// </summary>
		private static void AddSchema(this AutoFieldsContainer container, ISchema schema)
		{
			container.schema.Add(schema);
		}

		/// <summary>
		/// The prefix is joined to "ApplicationId" with no separator, so a caller must include the
		/// trailing dot. "Request." gives "Request.ApplicationId", while null, empty or whitespace
		/// gives "ApplicationId".
		/// </summary>
		private static void AddApplicationIdSchema(this List<ISchema> schema,string parrentObjectName = null)
		{
			string objectName = string.Empty;
			if (!string.IsNullOrWhiteSpace(parrentObjectName))
			{
				// Formatting with "{0}" yields the prefix unchanged.
				objectName = string.Format("{0}", parrentObjectName);
			}

			// The field is always required as an integer, whatever prefix is used.
			schema.Add(
				new SchemaInputAttrMsgs(
						objectName+"ApplicationId",
						FieldType.Int,
						"Application Id",
						"",
						new AttributeRequierd { required = true },
						new MessageRequierd { required = "Application Id is required" }
					)
				);
		}

		#endregion
	}
}
