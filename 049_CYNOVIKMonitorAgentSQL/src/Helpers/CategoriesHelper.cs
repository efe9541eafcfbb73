/*
 * Builds the category list the SQL agent reports its resources under. Each of the thirteen entries
 * pairs a SqlCategoryId member, cast to int, with the SqlCategoryName member of the same name and
 * an empty description.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.SQL.Models;

namespace CYNOVIK.MonitorAgent.SQL.Helpers
{
    /// <summary>
    /// The categories the SQL agent reports resources under, by SqlCategoryId and SqlCategoryName.
    /// </summary>
    public static class CategoriesHelper
    {
        /// <summary>
        /// A new list on every call.
        /// </summary>
        internal static List<Category> CreateCategories()
        {
            // Entries are added one by one, so the list's order is the order of the calls below.
            var categories = new List<Category>();
            // The id and the name come from the same member name in both types. A new category
            // needs a matching pair, or its id and name will not line up.
            categories.Add(new Category { CategoryId = (int)SqlCategoryId.BACKUPS, Name = SqlCategoryName.BACKUPS, Description = "" });
            categories.Add(new Category { CategoryId = (int)SqlCategoryId.JOBS, Name = SqlCategoryName.JOBS, Description = "" });
            categories.Add(new Category { CategoryId = (int)SqlCategoryId.SIZECHECKS, Name = SqlCategoryName.SIZECHECKS, Description = "" });
            categories.Add(new Category { CategoryId = (int)SqlCategoryId.STATEMENTS, Name = SqlCategoryName.STATEMENTS, Description = "" });
            categories.Add(new Category { CategoryId = (int)SqlCategoryId.SPECIFICBACKUPS, Name = SqlCategoryName.SPECIFICBACKUPS, Description = "" });
            categories.Add(new Category { CategoryId = (int)SqlCategoryId.SPECIFICJOBS, Name = SqlCategoryName.SPECIFICJOBS, Description = "" });
            categories.Add(new Category { CategoryId = (int)SqlCategoryId.SPECIFICSIZECHECKS, Name = SqlCategoryName.SPECIFICSIZECHECKS, Description = "" });
            categories.Add(new Category { CategoryId = (int)SqlCategoryId.SQL_INSTANCE, Name = SqlCategoryName.SQL_INSTANCE, Description = "" });
            categories.Add(new Category { CategoryId = (int)SqlCategoryId.AZURESQL_SIZECHECKS, Name = SqlCategoryName.AZURESQL_SIZECHECKS, Description = "" });
            categories.Add(new Category { CategoryId = (int)SqlCategoryId.AZURESQL_STATEMENTS, Name = SqlCategoryName.AZURESQL_STATEMENTS, Description = "" });
            categories.Add(new Category { CategoryId = (int)SqlCategoryId.SSIS, Name = SqlCategoryName.SSIS, Description = "" });
            categories.Add(new Category { CategoryId = (int)SqlCategoryId.SSISPROJECT, Name = SqlCategoryName.SSISPROJECT, Description = "" });
            categories.Add(new Category { CategoryId = (int)SqlCategoryId.SSIS_INSTANCE, Name = SqlCategoryName.SSIS_INSTANCE, Description = "" });

            // The caller gets exactly thirteen categories, with no duplicates among the member
            // names used.
            return categories;
        }
    }
}
