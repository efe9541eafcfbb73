/*
 * Builds the list of five monitor categories, pairing each id from NonEventsCategories with a
 * display name and a description.
 */
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.NonEvents.Models;

namespace CYNOVIK.MonitorAgent.NonEvents.Helpers
{
    public static class CategoriesHelper
    {
        /// <summary>
        /// Returns a new list on every call, so a caller may change it without affecting later
        /// calls; the order is full, partial, partial floating, monthly, then ACK/NAK.
        /// </summary>
        public static List<Category> CreateCategories()
        {
            var categories = new List<Category>();

            // The object initializers set only id, name and description, so any other Category
            // members keep their default values.
            categories.Add(new Category {
                CategoryId = NonEventsCategories.FullInterval,
                Name = "Non Events - Full Interval",
                Description = @"Evaluate range checks (Min/Max) on the number of logged messages from a log view on a user defined time interval."
            });

            categories.Add(new Category {
                CategoryId = NonEventsCategories.PartialInterval,
                Name = "Non Events - Partial Interval",
                Description = @"Evaluate additional checks on partial intervals within a full interval configuration."
            });

            categories.Add(new Category {
                CategoryId = NonEventsCategories.PartialFloatingInterval,
                Name = "Non Events - Partial Floating Interval",
                Description = @"Evaluate additional checks on a floating interval within a partial interval configuration."
            });

            categories.Add(new Category {
                CategoryId = NonEventsCategories.MonthlyInterval,
                Name = "Non Events - Monthly Interval",
                Description = @"Evaluate checks on monthly intervals."
            });

            // The ACK/NAK category takes id 8 from NonEventsCategories rather than the next number
            // after the interval categories.
            categories.Add(new Category {
                CategoryId = NonEventsCategories.AckNak,
                Name = "Non Events - ACK/NAK",
                Description = @"Use positive acknowledgment (ACK) to indicate successful transmission and/or handling of a message and a negative acknowledgment (NAK) to indicate transmission and/or failure to handle message."
            });

            return categories;
        }
    }
}
