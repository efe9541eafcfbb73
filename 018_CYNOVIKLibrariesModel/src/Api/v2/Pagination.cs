/*
 * Paging details returned with a Collection: the total number of items available, the current
 * page, and the number of items on that page.
 */
using System.ComponentModel.DataAnnotations;
using CYNOVIK.Libraries.Model.Api.v1_0;
using CYNOVIK.Libraries.Model.Api.v2;

namespace CYNOVIK.Libraries.Model.Api.v2
{
    public class Pagination
    {
        public Pagination()
        {

        }
        /// <summary>
        /// The parameters share the property names, so "this." is needed to target the properties;
        /// without it, each parameter would be assigned to itself.
        /// </summary>
        public Pagination(long TotalNumberOfItemsAvailable, int Page, int NumberOfItems)
        {
            this.TotalNumberOfItemsAvailable = TotalNumberOfItemsAvailable;
            this.Page = Page;
            this.NumberOfItems = NumberOfItems;
        }


        [Required]
        public long TotalNumberOfItemsAvailable { get; set; }


        [Required]
        public int Page { get; set; }


        [Required]
        public int NumberOfItems { get; set; }
    }
}
