namespace CYNOVIK.Libraries.Model.Config
{
    public enum RestrictionType
    {
        /// <summary>
        /// Unrestricted is 0, so an unset RestrictionType grants full access.
        /// </summary>
        Unrestricted, // Full Access
        Restricted,

        /// <summary>
        /// The filter group kinds of a view: search filters restrict nothing, restrictions do.
        /// </summary>
        Search = Unrestricted,
        SearchFields = Unrestricted,
        Restriction = Restricted,
        Restrictions = Restricted
    }
}
