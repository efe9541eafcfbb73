namespace CYNOVIK.Libraries.DAL.TableTypes
{
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.Data.Common;
  using System.Linq;

  using CYNOVIK.Libraries.Model.Config;

  internal class MetricValuesTableType
  {
    internal static DataTable CreateEmpty()
    {
      var dataTable = new DataTable
      {
        Columns = 
          {
            new DataColumn("MetricId", typeof(int)),
            new DataColumn("MetricDataType", typeof(int)),
            new DataColumn("MetricIntervalType", typeof(int)),
            new DataColumn("DateTime", typeof(DateTime)),
            new DataColumn("Value", typeof(byte[]))
          }
      };
      
      return dataTable;
    }

    /// <summary>
    /// One row per stored value, so a metric with three MetricValues adds three rows. Each metric's
    /// MetricId must have a value.
    /// </summary>
    internal static DataTable Create(List<Metric> metrics)
    {
      var dataTable = CreateEmpty();
      foreach (Metric metric in metrics)
      {
        foreach (var metricValue in metric.MetricValues)
        {
          var dr = dataTable.NewRow();
          dr["MetricId"] = metric.MetricId.Value;
          dr["MetricDataType"] = metric.MetricDataType;
          dr["MetricIntervalType"] = metricValue.Value.MetricIntervalType;
          dr["DateTime"] = metricValue.Value.DateTime;
          var encoding = metricValue.Value.Value;

          // Check if this is little endian machine, then we need to reverse the byte array.
          if (BitConverter.IsLittleEndian)
          {
            // Reversed here and again in ReadValue, so a value read back has its original order:
            // 01 02 03 04 is stored as 04 03 02 01. Both reversals have to change together.
            encoding = (byte[])encoding.Clone();
            Array.Reverse(encoding);  
          }

          dr["Value"] = encoding;
          dataTable.Rows.Add(dr);
        }
      }

      return dataTable;
    }

    /// <summary>
    /// Populates metric values from a datatable to a list of Metrics. This function accepts a list of metrics instead of a list of just metric id ie List of ints because it is expected that the caller validated that the database returned
    /// a valid subset of the metrics required.
    /// </summary>
    /// <param name="metrics">The list of metrics to be populated</param>
    /// <param name="data">The data to read from</param>
    /// <param name="metricIntervalType">The interval type of the values being read</param>
    /// <returns>The list of metrics populated with real metric values</returns>
    internal static List<Metric> GetMetrics(List<Metric> metrics, DataTable data, MetricIntervalTypes metricIntervalType)
    {
      if (VALRITO.Libraries.Common.Data.DataTable.HasData(data))
      {
        Metric metric = null;
        using (var rdr = new DataTableReader(data))
        {
          // Every result set is read, and metric carries over from one set to the next.
          do
          {
            while (rdr.Read())
            {
              // Columns are read by position: 0 is the metric id, 1 the DateTime, 2 the value
              // bytes.
              int metricId = rdr.GetInt32(0);

              // This is the first run of the loop or we encountered a different metric, create a new dictionary
              if (metric == null || metric.MetricId != metricId)
              {
                // Rows of one metric must arrive together, because each change of id replaces that
                // metric's dictionary. Single throws unless the id matches exactly one metric in
                // the list.
                metric = metrics.Single(m => m.MetricId == metricId);
                metric.MetricValues = new Dictionary<KeyValuePair<MetricIntervalTypes, DateTime>, MetricValue>();
              }

              var dateTime = rdr.GetDateTime(1);           // This parameter is guaranteed.
              var metricIntervalCurrentValue = new KeyValuePair<MetricIntervalTypes, DateTime>(metricIntervalType, dateTime);
              var metricValue = MetricValuesTableType.ReadValue(rdr, 2);
              // Add throws if the same DateTime appears twice for one metric within a run.
              metric.MetricValues.Add(metricIntervalCurrentValue, new MetricValue { Value = metricValue, MetricIntervalType = metricIntervalType, DateTime = dateTime});
            }
          }
          while (rdr.NextResult());
        }
      }

      // Metrics without rows keep their previous MetricValues. If HasData is false, the list comes
      // back untouched.
      return metrics;
    }

    internal static byte[] ReadValue(DbDataReader reader, int i)
    {
      // A null buffer makes GetBytes return only the field length, e.g. 8 for an 8-byte value. The
      // second call then copies that many bytes.
      var count = reader.GetBytes(i, 0, null, 0, 0);
      var newValue = new byte[count];
      reader.GetBytes(i, 0, newValue, 0, (int)count);
      // Check if this is little endian machine, then we need to reverse the byte array.
      if (BitConverter.IsLittleEndian) 
      {  
        Array.Reverse(newValue);  
      }

      return newValue;
    }
  }
}
