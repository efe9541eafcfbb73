namespace CYNOVIK.Libraries.Model.Config
{
    public enum RestrictionType
    {
        /// <summary>
        /// Unrestricted is 0, so an unset RestrictionType grants full access.
        /// </summary>
        Unrestricted, // Full Access
        Restricted
    }
}
