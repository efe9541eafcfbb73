/*
 * Concrete class that implements IProtectedModel and has one member, the ProtectedValues
 * dictionary from string keys to string values.
 */
namespace CYNOVIK.Libraries.ServiceApi.Models
{
	using System.Collections.Generic;
	using VALRITO.Models.Generic.Converters;

	public class IProtectedSettingsModel : IProtectedModel
	{
		public Dictionary<string, string> ProtectedValues { get; set; }
	}
}
