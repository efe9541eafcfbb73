/*
 * Exception with a caller-supplied message, wrapping the exception that caused it.
 */
using System;

namespace CYNOVIK.Libraries.Core.Exceptions
{
	public class LogAPIException : Exception
	{
		public LogAPIException(string msg, Exception ex)
			: base(msg, ex)
		{
		}
	}
}
