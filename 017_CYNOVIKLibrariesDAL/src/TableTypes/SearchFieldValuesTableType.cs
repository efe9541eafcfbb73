/*
 * Expands one event's search field values into rows that each hold the event id, a search field id
 * and one value.
 */
namespace CYNOVIK.Libraries.DAL.TableTypes
{
  using System.Data;
  using System.Collections.Generic;
  using System.Data.SqlClient;
  using Dapper;
  using System;

  internal class SearchFieldValuesTableType
  {
    internal static DataTable CreateEmpty()
    {
      var dataTable = new DataTable
      {
        Columns = { 
          new DataColumn("EventId", typeof(Guid)),
          new DataColumn("SearchFieldID", typeof(int)),
          new DataColumn("Value", typeof(string))
        }
      };

      return dataTable;
    }

    /// <summary>
    /// Each string in each set becomes its own row with the same eventId, so {4: {"a","b"}, 7:
    /// {"c"}} gives three rows, and an empty dictionary or empty sets give an empty table.
    /// </summary>
    internal static DataTable Create(Guid eventId, Dictionary<int, HashSet<string>> searchFieldValuesToInsert)
    {
      var dataTable = CreateEmpty();
      foreach (var searchField in searchFieldValuesToInsert)
      {
        foreach (var value in searchField.Value)
        {
          var dr = dataTable.NewRow();
          dr["EventId"] = eventId;
          dr["SearchFieldID"] = searchField.Key;
          dr["Value"] = value;

          dataTable.Rows.Add(dr);
        }
      }

      return dataTable;
    }
  }
}
