// Stand-in for a task registered in a Windows Task Scheduler: one line of
// WindowsHost/ScheduledTasks.json. Path is the folder and name, e.g. "\Backup\Nightly".
using System;

namespace WindowsHost
{
    public class ScheduledTaskData
    {
        public string Path { get; set; }
        public bool Enabled { get; set; }
        public DateTime LastRunTime { get; set; }
        public int LastTaskResult { get; set; }
        public DateTime NextRunTime { get; set; }
        // The exit code a run ends with.
        public int RunResult { get; set; }

        public string Name { get { return Path.Substring(Path.LastIndexOf('\\') + 1); } }

        public string Folder { get { return Path.Substring(0, Path.LastIndexOf('\\') + 1); } }

        public static void Update(string path, Action<ScheduledTaskData> change)
        {
            var tasks = StandInFolder.Read<ScheduledTaskData>("ScheduledTasks.json");
            var task = tasks.Find(t => t.Path == path);
            if (task == null)
            {
                throw new System.IO.FileNotFoundException("The task does not exist: " + path);
            }
            change(task);
            StandInFolder.Write("ScheduledTasks.json", tasks);
        }
    }
}
