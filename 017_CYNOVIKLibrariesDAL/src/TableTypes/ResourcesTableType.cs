/*
 * Flattens Resource objects into a ten-column DataTable, one row per resource in list order,
 * carrying ids, name and description, status, error code and log text. Optional references and
 * values become DBNull rather than being left out.
 */
namespace CYNOVIK.Libraries.DAL.TableTypes
{
  using System.Data;
  using System.Collections.Generic;
  using Dapper;
  using System.Data.SqlClient;
  using CYNOVIK.Libraries.Model.Config;
  using System = global::System;
  using CYNOVIK.Libraries.Model.Config.Interfaces;

  internal class ResourcesTableType
  {
    private static DataTable CreateEmpty()
    {
      var dataTable = new DataTable
      {
        Columns = { 
          new DataColumn("ResourceId", typeof(int)){AllowDBNull = true},
          new DataColumn("Name", typeof(string)),
          new DataColumn("Description", typeof(string)),
          new DataColumn("MonitorAgentId", typeof(int)),
          new DataColumn("CategoryId", typeof(int)) {AllowDBNull = true},
          new DataColumn("ApplicationId", typeof(int)) {AllowDBNull = true},
          new DataColumn("StatusCode", typeof(int)),
          new DataColumn("ExpectedStatusCode", typeof(int)) {AllowDBNull = true},
          new DataColumn("ErrorCode", typeof(int)),
          new DataColumn("LogText", typeof(string))
        }
      };

      return dataTable;
    }

    internal static DataTable Create(List<Resource> resources)
    {
      var dataTable = CreateEmpty();
      resources.ForEach(resource =>
      {
        var dr = dataTable.NewRow();
        // A resource without a ResourceId is written with DBNull in that column.
        if (resource.ResourceId.HasValue)
        {
          dr["ResourceId"] = resource.ResourceId.Value;
        }
        else
        {
          dr["ResourceId"] = System.DBNull.Value;
        }

        // Name and Description are read through a cast to MonitorItem rather than directly from
        // resource.
        dr["Name"] = ((MonitorItem)resource).Name;
        dr["Description"] = ((MonitorItem)resource).Description;
        // MonitorAgent must not be null here, while a null Category or Application only gives
        // DBNull.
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

        dr["StatusCode"] = (int)resource.StatusCode;
        // The expected code is stored only when it differs from the actual one: StatusCode 2 with
        // ExpectedStatusCode 2 stores null, while 2 with 3 stores 3.
        if (resource.StatusCode != resource.ExpectedStatusCode)
        {
          dr["ExpectedStatusCode"] = resource.ExpectedStatusCode;
        }
        else
        {
          dr["ExpectedStatusCode"] = System.DBNull.Value;
        }

        dr["ErrorCode"] = resource.ErrorCode;
        // A null LogText is stored as an empty string rather than DBNull.
        dr["LogText"] = resource.LogText ?? string.Empty;
        dataTable.Rows.Add(dr);
      });

      return dataTable;
    }
  }
}
