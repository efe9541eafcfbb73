using CYNOVIK.Libraries.Model.Config.Types;
using System;

namespace CYNOVIK.Libraries.Model.Config.Permissions
{
    /// <summary>
    /// Exception for a Permission MOdel bug when a permission needs an object id, but doesn't have it attribute or the attribute is missing in the code.
    /// </summary>
    public class PermissionMissingObjectIdException : Exception
    {
        /// <summary>
        /// The three constructors mirror the standard Exception constructors and pass their
        /// arguments straight to the base class.
        /// </summary>
        public PermissionMissingObjectIdException()
            : base()
        {
        }

        public PermissionMissingObjectIdException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Keeps the underlying exception as InnerException so its stack trace is not lost.
        /// </summary>
        public PermissionMissingObjectIdException(string message,
           Exception inner)
            : base(message, inner)
        {
        }

    }
}
