/*
 * Adds generic configuration export and import endpoints to the shared REST base, plus static
 * helpers that turn settings models into JSON and back. Export and import both check the X-ApiKey
 * header first. They then read the settings file into a model of type T and return it serialized
 * as a single-item collection with an ETag. Import runs the derived class's SaveConfiguration
 * before reading the file back, so its reply shows the file as it stands after saving. Any
 * exception is logged and becomes a 500 reply.
 */
namespace CYNOVIK.Libraries.ServiceApi
{
	using VALRITO.Libraries.Api;
	using VALRITO.Libraries.Api.Extentions;
	using VALRITO.Libraries.Common.Generic;
	using VALRITO.Libraries.Service.Contracts;
	using VALRITO.Models.Generic;
	using CYNOVIK.Libraries.Model.Api.v2;
	using VALRITO.Models.Generic.Artifacts;
	using Newtonsoft.Json;
	using System;
	using System.IO;
	using System.Text;
	using CYNOVIK.Libraries.Contracts.DataContracts;
	using CYNOVIK.Libraries.Contracts.ServiceContracts;
	using VALRITO.Models.Generic.Converters;

	public abstract class MonitoringAgentServiceApiBase : ServiceApiBase, IMonitorAgentService
	{
		#region constructors

		public MonitoringAgentServiceApiBase(string version, ref ApiConnection apiConnection, string currentUser, ref IServiceSettings settings, Type executingDllType)
			: base(version, ref apiConnection, currentUser, ref settings, executingDllType) { }

		#endregion

		#region public methods

		public ApiCollection ExportConfiguration<T>()
		{
			try
			{
				if (!this.IsAuthenticated())
					return this.Response_Unauthorized();

				var settingsModel = ReadFromSettingsFileJson<T>();
				return this.ReturnSettingsModel<T>(settingsModel);
			}
			catch (Exception ex)
			{
				this.LogError("Failed to export configuration", ex);
				return this.Response_InternalServerError("500", "Error", ex.Message);
			}
		}

		private ApiCollection ReturnSettingsModel<T>(T settingsModel)
		{
			// The model is serialized to a JSON string first, so the collection item's Data is
			// text, not the model object.
			var settingsJson = SettingsToJson<T>(settingsModel);
			var collection = base.CreateCollection_SingleOk(settingsJson);
			return this.Response_Ok_WithEtag(collection);
		}

		/// <summary>
		/// Handles converting Settings Model to a Json string. 
		/// This method adds a custom Convert to handle protect strings in <typeparamref name="T"/> Settings Model.
		/// </summary>
		/// <typeparam name="T">Settings model type</typeparam>
		/// <param name="settingsModel"></param>
		/// <param name="formatting"></param>
		/// <param name="settings"></param>
		/// <returns>Settings <typeparamref name="T"/> Model converted to JSON string.</returns>
		public static string SettingsToJson<T>(T settingsModel, Formatting? formatting = null, ProtectedStringConverterSettings settings = ProtectedStringConverterSettings.IgnoreProtectAttribute)
		{
			using (var memoryStream = new MemoryStream())
			{
				// Passing four arguments selects the internal overload, so the given converter
				// mode is used rather than the public overload's Decrypt. Disposing the
				// JsonTextWriter closes this StreamWriter, which flushes it into the MemoryStream,
				// and ToArray still works on the closed stream.
				WriteSettings<T>(new StreamWriter(memoryStream), settingsModel, formatting, settings);
				var bytes = memoryStream.ToArray();
				return Encoding.UTF8.GetString(bytes);
			}
		}

		/// <summary>
		/// Convert a Json string to Settings Model
		/// <remarks>
		/// This method adds a custom Convert to handle protect strings.
		/// </remarks>
		/// </summary>
        public static T JsonToSettings<T>(string json, ProtectedStringConverterSettings settings = ProtectedStringConverterSettings.IgnoreProtectAttribute)
        {
			using (StreamReader streamReader = new StreamReader(Strings.GenerateStreamFromString(json)))
			{
				// Only the replacement-dictionary mode builds a
				// ProtectedModelReplacementDictionary, from the same JSON text. Every other mode
				// passes null and relies on the mode alone.
				if (settings == ProtectedStringConverterSettings.UseReplacementDictionary)
				{
					return ReadSettings<T>(streamReader, settings, new ProtectedModelReplacementDictionary(json));
				}

				return ReadSettings<T>(streamReader, settings, null);
				
			}	
        }

		public ApiCollection ImportConfiguration<T>(string settings)
		{
			try
			{
				if (!this.IsAuthenticated())
					return this.Response_Unauthorized();

				// Saving comes before the read, so the returned model is the settings file read
				// back after the derived SaveConfiguration. A failure in either step lands in the
				// catch below.
				this.SaveConfiguration(settings);

				var settingsModel = ReadFromSettingsFileJson<T>();
				return this.ReturnSettingsModel<T>(settingsModel);
			}
			catch (Exception ex)
			{
				this.LogError("ImportConfiguration(): Failed to import configuration", ex);
				return this.Response_InternalServerError("500", "Error in ImportConfiguration", ex.Message);
			}
		}

		#endregion

		#region abstract methods

		/// <summary>
		/// Abstract counterparts of the generic methods above. Each derived class supplies its own,
		/// plus the Source it reports.
		/// </summary>
		public abstract ApiCollection ExportConfiguration();

		public abstract ApiCollection ImportConfiguration(string settings);

		public abstract Source Source();

        #endregion
    }
}
