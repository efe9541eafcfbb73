/*
 * Exception carrying a caller-supplied message and the exception that caused it.
 */
using System;

namespace CYNOVIK.Libraries.Core.Exceptions
{
	public class InvalidSearchFieldExpressionException : Exception
	{
		public InvalidSearchFieldExpressionException(string msg, Exception ex)
			: base(msg, ex)
		{
		}
	}
}
