// Stand-in for Microsoft.Win32.TaskScheduler.TaskService (the TaskScheduler package, a wrapper of
// the Windows Task Scheduler COM service, which this machine lacks): the tasks in
// WindowsHost/ScheduledTasks.json.
using System;
using System.Linq;
using WindowsHost;

namespace Microsoft.Win32.TaskScheduler
{
    public class TaskService : IDisposable
    {
        public TaskService(string targetServer, string userName, string accountDomain, string password, bool forceV1)
        {
            TargetServer = targetServer;
        }

        public string TargetServer { get; private set; }

        /// <summary>The folder, or null when no task lies in or below it.</summary>
        public TaskFolder GetFolder(string folderName)
        {
            var path = folderName.TrimEnd('\\') + "\\";
            var tasks = StandInFolder.Read<ScheduledTaskData>("ScheduledTasks.json");
            if (path != "\\" && !tasks.Any(t => t.Folder.StartsWith(path, StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }
            return new TaskFolder(path, tasks.Where(t => string.Equals(t.Folder, path, StringComparison.OrdinalIgnoreCase)).Select(t => new Task(t)).ToList());
        }

        public void Dispose()
        {
        }
    }
}
