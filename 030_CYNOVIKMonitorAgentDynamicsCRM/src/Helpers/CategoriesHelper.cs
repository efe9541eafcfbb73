/*
 * Builds the fixed set of nine monitoring categories for the Dynamics CRM agent. Each category
 * pairs an id from Models.DynamicsCRMCategories with a display name and an empty description. No
 * other member is involved, so CreateCategories is the only source of these entries.
 */
using CYNOVIK.Libraries.Contracts.DataContracts;
using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Helpers
{
    public static class CategoriesHelper
    {

        /// <summary>
        /// Makes a new list on every call, so a caller can add, remove or edit entries without
        /// changing what the next caller receives. Entries come out in the order they are added
        /// below, with the instance category first and processing step last.
        /// </summary>
        internal static List<Category> CreateCategories()
        {
            var lista = new List<Category>();

            // Description stays empty on every entry, so consumers should rely on Name for any
            // readable label.
            lista.Add(new Category()
            {
                CategoryId = Models.DynamicsCRMCategories.DynamicsCRMInstance,
                Name = "Dynamics CRM Instance",
                Description = ""
            });

            lista.Add(new Category()
            {
                CategoryId = Models.DynamicsCRMCategories.ResourcesInUse,
                Name = "Resources in use",
                Description = ""
            });

            lista.Add(new Category()
            {
                CategoryId = Models.DynamicsCRMCategories.Audit,
                Name = "Audit",
                Description = ""
            });

            lista.Add(new Category()
            {
                CategoryId = Models.DynamicsCRMCategories.Workflow,
                Name = "Workflow",
                Description = ""
            });

            lista.Add(new Category()
            {
                CategoryId = Models.DynamicsCRMCategories.Dialog,
                Name = "Dialog",
                Description = ""
            });

            lista.Add(new Category()
            {
                CategoryId = Models.DynamicsCRMCategories.BusinessRule,
                Name = "Business Rule",
                Description = ""
            });

            lista.Add(new Category()
            {
                CategoryId = Models.DynamicsCRMCategories.Action,
                Name = "Action",
                Description = ""
            });

            lista.Add(new Category()
            {
                CategoryId = Models.DynamicsCRMCategories.BusinessProcessFlow,
                Name = "Business Process Flow",
                Description = ""
            });

            lista.Add(new Category()
            {
                CategoryId = Models.DynamicsCRMCategories.ProcessingStep,
                Name = "Processing step",
                Description = ""
            });
            // The list always holds exactly nine categories, one for each id used above, with no
            // duplicates.
            return lista;
        }
    }
}
