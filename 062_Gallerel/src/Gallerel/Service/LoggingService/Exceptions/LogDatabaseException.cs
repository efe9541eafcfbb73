/*
 * Exception that can carry the LogDatabase it concerns in a settable property, alongside the
 * standard parameterless, message and message-plus-inner-exception constructors.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using CYNOVIK.Libraries.Model.Config;


namespace Gallerel.Service.LoggingService.Exceptions
{
    public class LogDatabaseException : Exception
    {
        /// <summary>
        /// No constructor sets this; callers assign it after construction.
        /// </summary>
        public LogDatabase LogDatabase { get; set; }
      

        public LogDatabaseException()
        {
        }

        public LogDatabaseException(string message) : base(message)
        { }

        public LogDatabaseException(string message, Exception inner) : base(message, inner)
        { }

    }
}
