using System;


namespace CYNOVIK.Libraries.Model.Config.Types
{
    /// <summary>
    /// Attribute class for indicating that a property implements the ISDeleted interface 
    /// Used for finding out repositories that can be deleted and permantly removed from the database
    /// </summary>
    public class ImplementsIsDeletedAttribute : Attribute
    {
        /// <summary>
        /// A marker attribute with no data; only its presence matters.
        /// </summary>
        public ImplementsIsDeletedAttribute()
        {
        }
    }
}
