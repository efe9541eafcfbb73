/*
 * Builds the Id table for a list of ints, either as a DataTable to pass as a parameter or as SQL
 * text that declares and fills a [dbo].[IdArrayTableType] variable.
 */
namespace CYNOVIK.Libraries.DAL.TableTypes
{
  using System.Data;
  using System.Collections.Generic;
  using System.Linq;
  using Dapper;
  using System.Data.SqlClient;
  using System.Text;

  internal static class IdArrayTableType
  {
    internal static DataTable CreateEmpty()
    {
      var dataTable = new DataTable
      {
        Columns = { new DataColumn("Id", typeof(int)) }
      };

      return dataTable;
    }

    internal static StringBuilder CreateRaw(this List<int> ids, string parameterName)
    {
      var sb = new StringBuilder();
      sb.AppendLine(string.Format("DECLARE {0} [dbo].[IdArrayTableType]", parameterName));
      ids.ForEach(id => {
        sb.AppendLine(string.Format("insert into {0} values({1})", parameterName, id));
      });

      sb.AppendLine();
      return sb;
    }

    internal static DataTable Create(List<int> values)
    {
      var dataTable = CreateEmpty();
      values.ForEach(value =>
      {
        var dr = dataTable.NewRow();
        dr["Id"] = value;
        dataTable.Rows.Add(dr);
      });

      return dataTable;
    }

    /// <summary>
    /// Null or empty input adds an empty table rather than leaving the parameter out.
    /// </summary>
    internal static void AddIdTable(this DynamicParameters p, IEnumerable<int> idList, string name)
    {
      if (idList != null && idList.Count() > 0)
      {
        p.Add("@" + name, Create(idList.ToList()));
      }
      else
      {
        p.Add("@" + name, CreateEmpty());
      }
    }

    internal static void AddIdTable(this List<SqlParameter> p, IEnumerable<int> idList, string name)
    {
      if (idList != null && idList.Count() > 0)
      {
        var sp = new SqlParameter("@" + name, SqlDbType.Structured);
        sp.Value = Create(idList.ToList());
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
