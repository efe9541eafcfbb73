using System;
using System.Runtime.Serialization;

namespace Gallerel.Service.LoggingService.Models
{
    /// <summary>
    /// PluginExtractException
    /// </summary>
    [Serializable]
    public class PluginExtractException : Exception
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="PluginExtractException"/> class.
        /// </summary>
        public PluginExtractException() : base() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="PluginExtractException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public PluginExtractException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="PluginExtractException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="inner">The inner.</param>
        public PluginExtractException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="PluginExtractException"/> class.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo" /> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext" /> that contains contextual information about the source or destination.</param>
        protected PluginExtractException(
           SerializationInfo info,
           StreamingContext context) : base(info, context) { }
    }
}
