/*
 * Wraps a sequence of ints in a one-column DataTable whose column is named Value and adds it under
 * "@" plus the given name, either to Dapper DynamicParameters or as a structured SqlParameter.
 */
namespace CYNOVIK.Libraries.DAL.TableTypes
{
  using System.Data;
  using System.Collections.Generic;
  using System.Linq;
  using Dapper;
  using System.Data.SqlClient;

  internal static class IntArrayTableType
  {
    internal static DataTable CreateEmpty()
    {
      var dataTable = new DataTable
      {
        Columns = { new DataColumn("Value", typeof(int)) }
      };

      return dataTable;
    }

    internal static DataTable Create(List<int> values)
    {
      var dataTable = CreateEmpty();
      values.ForEach(value =>
      {
        var dr = dataTable.NewRow();
        dr["Value"] = value;
        dataTable.Rows.Add(dr);
      });

      return dataTable;
    }

    /// <summary>
    /// Null or empty input still adds a parameter, with an empty table of the same shape; otherwise
    /// there is one row per element in input order, with duplicates kept.
    /// </summary>
    internal static void AddIntTable(this DynamicParameters p, IEnumerable<int> intList, string name)
    {
      if (intList != null && intList.Count() > 0)
      {
        p.Add("@" + name, Create(intList.Select(value => value).ToList()));
      }
      else
      {
        p.Add("@" + name, CreateEmpty());
      }
    }

    /// <summary>
    /// SqlDbType.Structured marks the value as a table-valued parameter; no type name is set here.
    /// </summary>
    internal static void AddIntTable(this List<SqlParameter> p, IEnumerable<int> intList, string name)
    {
      if (intList != null && intList.Count() > 0)
      {
        var sp = new SqlParameter("@" + name, SqlDbType.Structured);
        sp.Value = Create(intList.Select(value => value).ToList());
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
