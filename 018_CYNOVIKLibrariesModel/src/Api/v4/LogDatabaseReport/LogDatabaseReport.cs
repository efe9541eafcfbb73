/*
 * Report on a log database: backups, general information with file details, server facts, index
 * fragmentation and per-message-type event statistics. LogDatabaseReport only groups these parts,
 * and LogDatabaseReportInformation nests its file list. SpaceFree and DaysLeft are computed on
 * read, so they have getters only. Newtonsoft.Json writes them out when serializing but cannot set
 * them when reading.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Config;


namespace CYNOVIK.Libraries.Model.Api.v4.LogDatabaseReport
{
    public class LogDatabaseReport
    {
        public List<LogDatabaseReportBackup> Backups { get; set; }
        public LogDatabaseReportInformation Information { get; set; }
        public LogDatabaseReportServer Server { get; set; }
        public List<LogDatabaseReportIndex> Indexes { get; set; }
        public List<LogDatabaseReportEventCount> EventCount { get; set; }
    }

    public class LogDatabaseReportBackup
    {
        /// <summary>
        /// Backups link by Guid: LastFull_LogDatabaseReportBackupId points to another backup's id,
        /// and it is null when there is nothing to link.
        /// </summary>
        public Guid LogDatabaseReportBackupId { get; set; }

        public string Type { get; set; }
        /// <summary>
        /// Plain DateTime, unlike the DateTimeOffset used for events, so no offset is stored.
        /// </summary>
        public DateTime Datetime { get; set; }
        public long Size { get; set; }
        public Guid? LastFull_LogDatabaseReportBackupId { get; set; }
    }

    /// <summary>
    /// Statistics for one message type. The comments mark how the fields group into columns.
    /// </summary>
    public class LogDatabaseReportEventCount
    {
        //Type
        public MessageType MessageType { get; set; }

        //Count
        public Int64 Count { get; set; }

        //Avg.Time
        public Int64 AverageProcessingTime { get; set; }

        //First Event 
        public DateTimeOffset FirstEvent { get; set; }
        public DateTimeOffset LastEvent { get; set; }

        //Msg Size
        public Int64 MinSize { get; set; }
        public Int64 MaxSize { get; set; }
        public Int64 AverageSize { get; set; }
        /// <summary>
        /// All counts and sizes are Int64; no relation between Min, Max, Average and Total is
        /// enforced here.
        /// </summary>
        public Int64 TotalSize { get; set; }

        //Events by Type
        public Int64 ReindexingCount { get; set; }
        public Int64 UnprocessedCount { get; set; }
        public Int64 CountedCount { get; set; }
        public Int64 ProcessedCount { get; set; }
        public Int64 CompletedWithWarningsCount { get; set; }
        public Int64 FailedCount { get; set; }
    }

    public class LogDatabaseReportFile
    {
        public string Name { get; set; }

        /// <summary>
        /// Name and Filename are separate strings.
        /// </summary>
        public string Filename { get; set; }

        /// <summary>
        /// Which filegroup the file belongs to
        /// </summary>
        public string Filegroup { get; set; }

        /// <summary>
        /// Represented (normally) in MB
        /// </summary>
        public Int64 Size { get; set; }

        /// <summary>
        /// Represented (normally) in MB
        /// </summary>
        public Int64 SpaceUsed { get; set; }

        /// <summary>
        /// Represented (normally) in MB
        /// </summary>
        public Int64 SpaceFree { get { return this.Size - this.SpaceUsed; } }

        /// <summary>
        /// Represented (normally) in MB
        /// </summary>
        public Int64? MaxSize { get; set; }

        /// <summary>
        /// Kept as a preformatted string rather than a number.
        /// </summary>
        public string AutoGrowth { get; set; }

        /// <summary>
        /// Values ( ROWS or LOG )
        /// </summary>
        public string FileType { get; set; }
    }

    public class LogDatabaseReportIndex
    {
        public string Table { get; set; }
        public string Index { get; set; }

        //HEAP, BTREE, NONCLUSTERED
        public string IndexType { get; set; }

        /// <summary>
        /// Stored as a double, so fractional percentages are kept.
        /// </summary>
        public double AvgFragInPercent { get; set; }

        public Int64 FragmentCount { get; set; }

        public double AvgFragmentSizeInPages { get; set; }

        public Int64 PageCount { get; set; }

    }

    /// <summary>
    /// General database facts. Size and space are in MB, and there are day counters used to decide
    /// when to split the database.
    /// </summary>
    public class LogDatabaseReportInformation
    {
        public string Name { get; set; }
        public string Owner { get; set; }
        public string RecoveryModel { get; set; }
        public DateTime Created { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }

        /// <summary>
        /// MB
        /// </summary>
        public Int64 Size { get; set; }

        /// <summary>
        /// MB
        /// </summary>
        public Int64 SpaceUsed { get; set; }

        /// <summary>
        /// MB           
        /// </summary>
        public Int64 SpaceFree { get { return this.Size - this.SpaceUsed; } }

        /// <summary>
        /// MB
        /// </summary>
        public Int64 SizeToSplitDatabaseOn { get; set; }

        public Int64 Days { get; set; }

        /// <summary>
        /// Derived on each read, for example DaysToSplitDatabaseOn 30 and Days 12 give 18. It is
        /// negative once Days passes the threshold.
        /// </summary>
        public Int64 DaysLeft { get { return DaysToSplitDatabaseOn - Days; } }

        public Int64 DaysToSplitDatabaseOn { get; set; }

        public int CompatibilityLevel { get; set; }

        public List<LogDatabaseReportFile> Files { get; set; }
    }

    /// <summary>
    /// Server facts as plain strings and ints. No unit is given except where a name includes one,
    /// as TotalPhysicalMemoryInMB does.
    /// </summary>
    public class LogDatabaseReportServer
    {
        public string MachineName { get; set; }
        public string ServerName { get; set; }
        public string InstanceName { get; set; }
        public string Edition { get; set; }
        public string ProductVersion { get; set; }
        public string ProductLevel { get; set; }
        public int MaxDegreeOfParallelism { get; set; }
        public int MaxServerMemory { get; set; }
        public int NumberOfLogicalCPU { get; set; }
        public int NumberOfHyperthreads { get; set; }
        public int NumberOfPhysicalCPU { get; set; }
        public int TotalPhysicalMemoryInMB { get; set; }
        public DateTime Started { get; set; }
    }

}
