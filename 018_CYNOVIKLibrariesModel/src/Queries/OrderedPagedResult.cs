namespace CYNOVIK.Libraries.Model.Queries
{
    /// <summary>
    /// Paging and ordering of a query result. Page is 1-based; a NumberOfItems or Page below 1
    /// means all rows. OrderBy is "column [ASC|DESC]" terms separated by commas.
    /// </summary>
    public class OrderedPagedResult
    {
        public int NumberOfItems { get; set; }

        public int Page { get; set; }

        public string OrderBy { get; set; }
    }
}
