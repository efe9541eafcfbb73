namespace CYNOVIK.Libraries.ServiceApi.Models
{
	using System.Collections.Generic;

	public class IProtectedSettingsModel
	{
		public Dictionary<string, string> ProtectedValues { get; set; }
	}
}
