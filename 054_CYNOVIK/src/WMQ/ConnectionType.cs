using System;
using System.Runtime.Serialization;

namespace WMQ
{
	/// <summary>
	/// Enumeration of different queue manager connection types
	/// </summary>
	[Serializable()]
	public enum ConnectionType
	{
		/// <summary>
		/// GetConnection rejects None, DefaultClientXA and ManagedServer.
		/// </summary>
		[EnumMember()]
		None = 0,
		[EnumMember()]
		Server = 1,
		[EnumMember()]
		Client = 2,
		[EnumMember()]
		DefaultClient = 3,
		[EnumMember()]
		ClientXA = 4,
		[EnumMember()]
		DefaultClientXA = 5,
		[EnumMember()]
		ManagedClient = 6,
		[EnumMember()]
		ManagedServer = 7,
	}
}
