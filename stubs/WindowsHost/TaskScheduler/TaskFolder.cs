// Stand-in for Microsoft.Win32.TaskScheduler.TaskFolder (Windows Task Scheduler).
using System.Collections.Generic;

namespace Microsoft.Win32.TaskScheduler
{
    public class TaskFolder
    {
        public TaskFolder(string path, List<Task> tasks)
        {
            Path = path;
            Tasks = tasks;
        }

        public string Path { get; private set; }

        public IEnumerable<Task> Tasks { get; private set; }
    }
}
