/*
 * Pairs a key string with the string shown for it.
 */
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Core
{
	public class SystemParameterProtectedContextValuesObject
	{
		public string Key { get; set; }
		public string DisplayValue { get; set; }
	}
}
