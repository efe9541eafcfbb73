/*
 * Describes one search field on an event detail: its id, name, renaming, description and website,
 * its links, its state flags, its data type, a value total and a list of values.
 */
using System.Collections.Generic;

using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Model.Api.v4.FlowEventDetails
{
    public class FlowEventDetailsSearchField
    {
        public int SearchFieldId { get; set; }

        public string Name { get; set; }

        public string ArtifactRenaming { get; set; }

        public string Description { get; set; }

        public string WebSite { get; set; }

        public List<FlowEventDetailsSearchFieldLink> SearchFieldLinks { get; set; }

        /// <summary>
        /// A [Flags] enum, so states combine; for example Warning | Optional gives 2 + 32 = 34.
        /// </summary>
        public FlowEventDetailsSearchFieldState SearchFieldState { get; set; }

        public KnownSearchFieldDataTypes KnownSearchFieldDataType { get; set; }

        /// <summary>
        /// Kept apart from SearchFieldValues, so a total can be reported whatever the list holds.
        /// </summary>
        public int TotalNumberOfSearchFieldValues { get; set; }

        public List<FlowEventDetailsSearchFieldValue> SearchFieldValues { get; set; }
    }
}
