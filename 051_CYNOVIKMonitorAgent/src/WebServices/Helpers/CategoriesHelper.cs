namespace CYNOVIK.MonitorAgent.WebServices.Helpers
{
    using System.Collections.Generic;
    using MonitorAgent.WebServices.Models;
    using Libraries.Contracts.DataContracts;

    /// <summary>
    /// class for data independent methods
    /// </summary>
    public static class CategoriesHelper
    {
        #region internal methods

        /// <summary>
        /// Method to create the categories for the web service monitor agent
        /// </summary>
        /// <returns>List of categories</returns>
        internal static List<Category> CreateCategories()
        {                 
            // The list holds only the single web service category.
            List<Category> categories = new List<Category>();
            // Description is left empty on purpose; the category id comes from
            // WebServicesCategories.
            categories.Add(new Category() { CategoryId = WebServicesCategories.WebService, Name = "Web Service", Description = "" });            

            return categories;
        }

        #endregion
    }
}
