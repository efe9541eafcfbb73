/*
 * Wraps a sequence of strings in a one-column DataTable named Value and adds it under "@" plus the
 * given name, either to Dapper DynamicParameters or as a structured SqlParameter.
 */
namespace CYNOVIK.Libraries.DAL.TableTypes
{
  using System.Data;
  using System.Collections.Generic;
  using System.Linq;
  using Dapper;
  using System.Data.SqlClient;

  internal static class StringArrayTableType
  {
    internal static DataTable CreateEmpty()
    {
      var dataTable = new DataTable
      {
        Columns = { new DataColumn("Value", typeof(string)) }
      };

      return dataTable;
    }

    internal static DataTable Create(List<string> values)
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
    /// Null or empty input still adds a parameter holding an empty table of the same shape;
    /// otherwise there is one row per string in input order, with duplicates kept.
    /// </summary>
    internal static void AddStringTable(this DynamicParameters p, IEnumerable<string> stringList, string name)
    {
      if (stringList != null && stringList.Count() > 0)
      {
        p.Add("@" + name, Create(stringList.Select(value => value).ToList()));
      }
      else
      {
        p.Add("@" + name, CreateEmpty());
      }
    }

    /// <summary>
    /// Both branches build a Structured parameter and differ only in whether the table has rows.
    /// </summary>
    internal static void AddStringTable(this List<SqlParameter> p, IEnumerable<string> stringList, string name)
    {
      if (stringList != null && stringList.Count() > 0)
      {
        var sp = new SqlParameter("@" + name, SqlDbType.Structured);
        sp.Value = Create(stringList.Select(value => value).ToList());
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
