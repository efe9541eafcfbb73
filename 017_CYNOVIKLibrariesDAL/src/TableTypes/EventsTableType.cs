/*
 * Turns a sequence of Guids into a one-column EventId DataTable and adds it, under the given name
 * prefixed with "@", either to Dapper DynamicParameters or to a list of structured SqlParameters.
 */
namespace CYNOVIK.Libraries.DAL.TableTypes
{
  using System.Data;
  using System.Collections.Generic;
  using System.Linq;
  using System.Data.SqlClient;
  using Dapper;


  internal static class EventsTableType
  {
    internal static DataTable CreateEmpty()
    {
      var dataTable = new DataTable
      {
        Columns = { new DataColumn("EventId", typeof(System.Guid)) }
      };

      return dataTable;
    }

    internal static DataTable Create(List<System.Guid> eventIds)
    {
      var dataTable = CreateEmpty();
      eventIds.ForEach(value =>
      {
        var dr = dataTable.NewRow();
        dr["EventId"] = value;
        dataTable.Rows.Add(dr);
      });

      return dataTable;
    }

    /// <summary>
    /// A null or empty sequence still adds a parameter, holding an empty table with the same
    /// EventId column, so the call always has a value for it; otherwise the sequence is enumerated
    /// twice, once by Count and once by ToList.
    /// </summary>
    internal static void AddEventsTable(this DynamicParameters p, IEnumerable<System.Guid> eventIds, string name)
    {
      if (eventIds != null && eventIds.Count() > 0)
      {
        p.Add("@" + name, Create(eventIds.Select(value => value).ToList()));
      }
      else
      {
        p.Add("@" + name, CreateEmpty());
      }
    }

    internal static void AddEventsTable(this List<SqlParameter> p, IEnumerable<System.Guid> eventIds, string name)
    {
      if (eventIds != null && eventIds.Count() > 0)
      {
        var sp = new SqlParameter("@" + name, SqlDbType.Structured);
        sp.Value = Create(eventIds.Select(value => value).ToList());
        p.Add(sp);
      }
      else
      {
        var sp = new SqlParameter("@" + name, SqlDbType.Structured);
        sp.Value = CreateEmpty();
        p.Add(sp);
      }
    }
  }
}
