namespace CYNOVIK.MonitorAgent.WebServices.Helpers
{
    using Models;
    using Models.Data.Interfaces;
    using VALRITO.Models.Generic.Metrics.DataSet;
    using System;

    #region internal wrappers

    /// <summary>
    /// class for data dependent methods
    /// </summary>
    internal class WebServicesHelper
    {
        #region internal methods

        /// <summary>
        /// Converts the response time history list to a DataSet
        /// </summary>
        /// <param name="_settings">The ServiceSettings to create the DataSet from</param>
        /// <param name="history">the set of data as DataStatistics</param>
        /// <returns>The LineDoubleDataSet of the response time history</returns>
        internal static LineDoubleDataSet ConvertFreeToLineIntDataSet(ref ExtendedServiceSettings _settings,
                                                                   System.Collections.Generic.List<IStatistic> history)
        {
            // One entry is added per history item, in order, so chart positions line up with the
            // history.
            LineDoubleDataSet dataSet = new LineDoubleDataSet();
            dataSet.label = "Response time (ms)";
            dataSet.data = new System.Collections.Generic.List<double>();

            // Convert the history to the appropriate dataset
            foreach (Models.Data.ResponseTimeStatistic data in history)
            {                
                // NaN fails the >= 0 test too, so both NaN and negative times end up as NaN.
                if (data.Milliseconds != Double.NaN && data.Milliseconds >= 0)
                {
                    // Times are rounded to two decimals, e.g. 123.4567 becomes 123.46.
                    dataSet.data.Add(Math.Round(data.Milliseconds, 2));
                }
                else
                {
                    // NaN is added rather than skipped, so the point count still matches the
                    // history and the chart shows a gap there.
                    dataSet.data.Add(Double.NaN);
                }
            }

            return dataSet;
        }

        #endregion
    }

    #endregion
}
