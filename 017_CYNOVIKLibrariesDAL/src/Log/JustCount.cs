/*
 * Holds the total number of groups and the largest and smallest item count in a group.
 */
using CYNOVIK.Libraries.Model.Log;
using System;

namespace CYNOVIK.Libraries.DAL.Log
{
    internal class JustCount
    {
        public Int64 TotalNumberOfGroupsAvailable { get; set; }

        public Int64 MaxNumberOfItemsPerGroup { get; set; }

        public Int64 MinNumberOfItemsPerGroup { get; set; }

    }
}
