/*
 * Holds ping and network adapter readings, plus the timestamped statistics derived from them. Each
 * statistic's copying constructor stamps the current UTC time and keeps only part of its source.
 * The ping statistic keeps the response time and status code; the network statistic keeps the link
 * speed and the two transfer rates. The parameterless constructors leave LogDateTime at its
 * default.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data.Interfaces;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Data
{
    public class PingResponseTimeStatistic : PingStatistic 
    {
        public PingResponseTimeStatistic() { }

        public PingResponseTimeStatistic(PingResponseTime pingResponseTime) 
        {
            LogDateTime = DateTime.UtcNow;
            ResponseTime = pingResponseTime.ResponseTime;
            StatusCode = pingResponseTime.StatusCode;
        }

        public double ResponseTime { get; set; }
        public int StatusCode { get; set; }
    }

    public class PingResponseTime
    {
        public string Address { get; set; }
        public double ResponseTime { get; set; }
        /// <summary>
        /// Unlike the other properties, StatusCode can be assigned only from inside this assembly.
        /// </summary>
        public int StatusCode { get; internal set; }
        public int TimeToLive { get; set; }
    }

    public class NetworkUsageStatistic : NetworkStatistic
    {
        public NetworkUsageStatistic() { }

        public NetworkUsageStatistic(NetworkUsage networkUsage) 
        {
            LogDateTime = DateTime.UtcNow;
            Speed = networkUsage.Speed;
            // The transfer rates are copied only when OperationalStatus equals 2; any other value
            // stores NaN in both. Consumers must therefore test them with double.IsNaN, because
            // NaN never compares equal, not even to itself.
            if (networkUsage.OperationalStatus == 2)
            {
                UploadSpeed = networkUsage.UploadSpeed;
                DownloadSpeed = networkUsage.DownloadSpeed;
            }
            else
            {
                UploadSpeed = Double.NaN;
                DownloadSpeed = Double.NaN;
            }
        }

        public double Speed { get; set; }
        public double UploadSpeed { get; set; }
        public double DownloadSpeed { get; set; }
    }

    public class NetworkUsage
    {
        public string Name { get; set; }
        public long Speed { get; set; }
        public List<string> IPAddresses { get; set; }
        public short OperationalStatus { get; set; }
        public long BytesReceived { get; set; }
        public long BytesSent { get; set; }

        public double UploadSpeed { get; set; }
        public double DownloadSpeed { get; set; }
        public DateTime CollectionTime { get; set; }

        public string MACAddress { get; set; }
        public string AdapterType { get; set; }
        public string ProductName { get; set; }
        public string ServiceName { get; set; }
    }
}
