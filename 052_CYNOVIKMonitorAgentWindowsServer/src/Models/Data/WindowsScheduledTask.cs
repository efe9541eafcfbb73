using System;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Data
{
    /// <summary>
    /// Plain record of one scheduled task; State is kept as text rather than an enum.
    /// </summary>
    public class WindowsScheduledTask
    {
        //Name of the task
        public string Name { get; set; }

        //Folder within task scheduler where the task is stored
        public string Folder { get; set; }

        //Indicates if the task is enabled
        public bool Enabled { get; set; }

        //The date and time at which the task next runs
        public DateTime NextRunTime { get; set; }

        //The date and time of the last time the task ran
        public DateTime LastRunTime { get; set; }

        //The task state, enum: unknown, disabled, queued, ready, running
        public string State { get; set; }

        //The result of the last run
        public int LastTaskResult { get; set; }
    }
}
