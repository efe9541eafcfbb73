using System;
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.MonitorAgent.WebServices.Contracts;
using CYNOVIK.MonitorAgent.WebServices.Helpers;
using CYNOVIK.MonitorAgent.WebServices.Models;
using CYNOVIK.MonitorAgent.WebServices.Models.Data.Interfaces;
using CYNOVIK.MonitorAgent.WebServices.Models.Metrics;
using VALRITO.Models.Generic.Metrics.DataSet;
using VALRITO.Models.Generic.Metrics.Interfaces;

namespace CYNOVIK.MonitorAgent.WebServices
{
    /// <summary>
    /// The web services' response times: those the web requests measured and the averages
    /// MetricsWorkerItem archives of them.
    /// </summary>
    public partial class ServiceApi : IWebServicesContract
    {
        /// <summary>
        /// Each called web service's past hour, day and week of response times; the filter, when
        /// given, names one service.
        /// </summary>
        public ApiCollection Metrics(string filter)
        {
            if (!IsAuthenticated())
                return Response_Unauthorized();

            MetricsModel metrics = new MetricsModel();
            lock (_sourceManager.ResponseTimes)
            {
                foreach (MonitoredService service in _sourceManager.MonitoredServices.Where(s => _sourceManager.ResponseTimeMetrics.ContainsKey(s.Name) && (string.IsNullOrEmpty(filter) || s.Name == filter)))
                    metrics.Metrics.Add(new MetricsInFile { Name = service.Name, Uri = service.Address, ResponseTime = new ResponseTimeMetricsInFile(_sourceManager.ResponseTimeMetrics[service.Name]) });
            }
            return Response_Ok_WithEtag(CreateCollection_MultipleOk(metrics.Metrics));
        }

        /// <summary>
        /// A service's last response times as a line graph; labels are the calls' minutes before
        /// now.
        /// </summary>
        public ApiCollection Metrics_Graph(string resourceName, string categoryName, string applicationName)
        {
            if (!IsAuthenticated())
                return Response_Unauthorized();

            List<IStatistic> history;
            lock (_sourceManager.ResponseTimes)
            {
                if (resourceName == null || !_sourceManager.ResponseTimes.ContainsKey(resourceName))
                    return Response_NotFound("404", "Not found", string.Format("No response times of '{0}'", resourceName));
                history = _sourceManager.ResponseTimes[resourceName].GetData();
            }

            ExtendedServiceSettings settings = (ExtendedServiceSettings)_settings;
            LineDoubleDataSet dataSet = DataSetHelper.SetColor(WebServicesHelper.ConvertFreeToLineIntDataSet(ref settings, history), DefaultColors.Blue);
            DateTime now = DateTime.UtcNow;
            GraphLineResponse graph = new GraphLineResponse { Name = resourceName, Labels = history.Select(h => Math.Round((now - h.LogDateTime).TotalMinutes, 1)).ToList(), Datasets = new List<ILineDataSet> { dataSet } };
            return Response_Ok_WithEtag(CreateCollection_SingleOk(graph));
        }
    }
}
