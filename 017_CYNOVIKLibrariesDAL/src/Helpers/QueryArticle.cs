namespace CYNOVIK.Libraries.DAL.Helpers
{
    /// <summary>
    /// Query Article predicate class.
    /// </summary>
    internal class QueryArticle
    {
        #region :[Constructor(s)]:

        /// <summary>
        /// Parameterless constructor with nothing to initialise, since the class declares no
        /// members.
        /// </summary>
        public QueryArticle()
		{

		}

        #endregion [Constructor(s)]
    }
}
