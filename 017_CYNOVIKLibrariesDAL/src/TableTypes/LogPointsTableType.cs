namespace CYNOVIK.Libraries.DAL.TableTypes
{
  using System;
  using System.Collections.Generic;
  using System.Data;

  using CYNOVIK.Libraries.Model.Config;

  /// <summary>
  /// Builds values of [dbo].[LogPointsTableType]: one row per log point seen in a processing batch,
  /// with the number of events and the first and last time one was seen. Column order has to match
  /// the server type.
  /// </summary>
  internal static class LogPointsTableType
  {
    internal static DataTable CreateEmpty()
    {
      var dataTable = new DataTable
      {
        Columns =
          {
            new DataColumn("EndPointId", typeof(int)),
            new DataColumn("MessageTypeId", typeof(int)),
            new DataColumn("Count", typeof(long)),
            new DataColumn("FirstSeen", typeof(DateTime)) { AllowDBNull = true },
            new DataColumn("LastSeen", typeof(DateTime)) { AllowDBNull = true }
          }
      };

      return dataTable;
    }

    /// <summary>
    /// EndPoint and MessageType must carry their ids; a missing first or last seen becomes NULL.
    /// </summary>
    internal static DataTable Create(List<LogPoint> logPoints)
    {
      var dataTable = CreateEmpty();
      logPoints.ForEach(logPoint =>
      {
        var dr = dataTable.NewRow();
        dr["EndPointId"] = logPoint.EndPoint.EndPointId.Value;
        dr["MessageTypeId"] = logPoint.MessageType.MessageTypeId.Value;
        dr["Count"] = logPoint.Count;
        dr["FirstSeen"] = (object)logPoint.FirstSeen ?? DBNull.Value;
        dr["LastSeen"] = (object)logPoint.LastSeen ?? DBNull.Value;
        dataTable.Rows.Add(dr);
      });

      return dataTable;
    }
  }
}
