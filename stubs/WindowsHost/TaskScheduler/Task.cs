// Stand-in for Microsoft.Win32.TaskScheduler.Task (Windows Task Scheduler): Enabled and Run
// change the task in WindowsHost/ScheduledTasks.json.
using System;
using WindowsHost;

namespace Microsoft.Win32.TaskScheduler
{
    public class Task
    {
        private readonly string _path;

        public Task(ScheduledTaskData data)
        {
            _path = data.Path;
            Name = data.Name;
        }

        public string Name { get; private set; }

        public bool Enabled
        {
            get { return StandInFolder.Read<ScheduledTaskData>("ScheduledTasks.json").Find(t => t.Path == _path).Enabled; }
            set { ScheduledTaskData.Update(_path, t => t.Enabled = value); }
        }

        public void Run()
        {
            // Unlike the real Run, which starts the task and returns a RunningTask, this records a
            // finished run at once.
            ScheduledTaskData.Update(_path, t =>
            {
                t.LastRunTime = DateTime.Now;
                t.LastTaskResult = t.RunResult;
            });
        }
    }
}
