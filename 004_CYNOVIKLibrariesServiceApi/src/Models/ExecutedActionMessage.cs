/*
 * Serializable pair of a success flag and a text message.
 */
namespace CYNOVIK.Libraries.ServiceApi.Models
{
	using System;

	[Serializable]
	public class ExecutedActionMessage
	{
		public bool StatusOk { get; set; }
		public string Message { get; set; }
	}
}
