/*
 * Builds the four-column resource key table (ResourceId, MonitorAgentId, CategoryId,
 * ApplicationId) in one of two forms: as a DataTable from either search resources or full Resource
 * objects, or as SQL text that declares and fills a [dbo].[ResourcesIdsTableType] variable.
 * Category and application ids are optional and become database null when absent. The empty table
 * is private, so callers only get tables through Create.
 */
namespace CYNOVIK.Libraries.DAL.TableTypes
{
  using System.Data;
  using System.Collections.Generic;
  using Dapper;
  using System.Data.SqlClient;
  using System.Text;
  using CYNOVIK.Libraries.Model.Log.MonitorSearch;
  using CYNOVIK.Libraries.Model.Config;
  using System = global::System;

  internal class ResourcesIdsTableType
  {
    private static DataTable CreateEmpty()
    {
      var dataTable = new DataTable
      {
        Columns = { 
          new DataColumn("ResourceId", typeof(int)),
          new DataColumn("MonitorAgentId", typeof(int)),
          new DataColumn("CategoryId", typeof(int)) {AllowDBNull = true},
          new DataColumn("ApplicationId", typeof(int)) {AllowDBNull = true}
        }
      };

      return dataTable;
    }

    internal static StringBuilder CreateRaw(List<SearchResources> resources, string parameterName)
    {
      var sb = new StringBuilder();
      sb.AppendLine(string.Format("DECLARE {0} [dbo].[ResourcesIdsTableType]", parameterName));
      resources.ForEach(resource =>
      {
        sb.AppendLine(string.Format("insert into {0} values({1},{2},{3},{4})", parameterName, resource.ResourceId, resource.MonitorAgentId,
          resource.CategoryId.HasValue ? resource.CategoryId.Value.ToString() : "null",
          resource.ApplicationId.HasValue ? resource.ApplicationId.Value.ToString() : "null"));
      });

      sb.AppendLine();
      return sb;
    }

    internal static DataTable Create(List<SearchResources> resources)
    {
      var dataTable = CreateEmpty();
      resources.ForEach(resource =>
      {
        var dr = dataTable.NewRow();
        dr["ResourceId"] = resource.ResourceId;
        dr["MonitorAgentId"] = resource.MonitorAgentId;
        if (resource.CategoryId.HasValue)
        {
          dr["CategoryId"] = resource.CategoryId.Value;
        }
        else
        {
          dr["CategoryId"] = System.DBNull.Value;
        }

        if (resource.ApplicationId.HasValue)
        {
          dr["ApplicationId"] = resource.ApplicationId.Value;
        }
        else
        {
          dr["ApplicationId"] = System.DBNull.Value;
        }

        dataTable.Rows.Add(dr);
      });

      return dataTable;
    }

    /// <summary>
    /// Reads the ids from nested objects, so MonitorAgent must be set, while a null Category or
    /// Application gives DBNull in that column.
    /// </summary>
    internal static DataTable Create(List<Resource> resources)
    {
      var dataTable = CreateEmpty();
      resources.ForEach(resource =>
      {
        var dr = dataTable.NewRow();
        dr["ResourceId"] = resource.ResourceId;
        dr["MonitorAgentId"] = resource.MonitorAgent.MonitorAgentId;
        if (resource.Category != null)
        {
          dr["CategoryId"] = resource.Category.CategoryId;
        }
        else
        {
          dr["CategoryId"] = System.DBNull.Value;
        }

        if (resource.Application != null)
        {
          dr["ApplicationId"] = resource.Application.ApplicationId;
        }
        else
        {
          dr["ApplicationId"] = System.DBNull.Value;
        }

        dataTable.Rows.Add(dr);
      });

      return dataTable;
    }
  }
}
