/*
 * Implements the Task Scheduler service interfaces over the task records read from
 * ScheduledTasks.json. Folders come from the records' Folder paths, tasks are listed per folder,
 * and setting Enabled writes back through ScheduledTaskData.Update. Every folder path is kept with
 * exactly one trailing backslash, and the prefix and equality checks below depend on that.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TaskScheduler
{
    /// <summary>
    /// The Task Scheduler service object (the COM class Schedule.Service, which the interop
    /// declarations in TaskSchedule.cs describe). Windows hosts it; here it reads the tasks of
    /// the Task Scheduler stand-in (Microsoft.Win32.TaskScheduler in stubs/WindowsHost).
    /// </summary>
    public class TaskScheduler : ITaskService
    {
        public string TargetServer { get; private set; }

        public void Connect(object serverName, object user, object domain, object password)
        {
            // User, domain and password are ignored. A server name that is not a string leaves
            // TargetServer null.
            TargetServer = serverName as string;
        }

        void ITaskService._VtblGap1_2() { }

        void ITaskService._VtblGap2_1() { }

        public ITaskFolder GetFolder(string Path)
        {
            // Normalizes the path to exactly one trailing backslash, e.g. "\Sub\\" becomes
            // "\Sub\".
            return new Folder(Path.TrimEnd('\\') + "\\");
        }

        private class Folder : ITaskFolder
        {
            public Folder(string path)
            {
                Path = path;
            }

            public string Path { get; private set; }

            /// <summary>
            /// The last path segment: for "\A\B\", trimming and splitting gives "", "A" and "B", so
            /// the name is "B".
            /// </summary>
            public string Name { get { return Path.TrimEnd('\\').Split('\\').Last(); } }

            void ITaskFolder._VtblGap1_1() { }

            void ITaskFolder._VtblGap2_3() { }

            public ITaskFolderCollection GetFolders(int flags)
            {
                // Only direct children are returned. For Path "\A\" and a record folder "\A\B\C\",
                // the part after the prefix is "B\C\", and its first segment gives "\A\B\".
                // Distinct, ignoring case, merges records that share a subfolder. The length check
                // leaves out the folder itself.
                var folders = WindowsHost.StandInFolder.Read<WindowsHost.ScheduledTaskData>("ScheduledTasks.json")
                    .Where(t => t.Folder.Length > Path.Length && t.Folder.StartsWith(Path, StringComparison.OrdinalIgnoreCase))
                    .Select(t => Path + t.Folder.Substring(Path.Length).Split('\\')[0] + "\\")
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(f => (object)new Folder(f)).ToList();
                return new Collection(folders);
            }

            public IRegisteredTaskCollection GetTasks(int flags)
            {
                // Only records whose Folder equals this path, ignoring case, so tasks in
                // subfolders are not included. The file is read again on each call.
                var tasks = WindowsHost.StandInFolder.Read<WindowsHost.ScheduledTaskData>("ScheduledTasks.json")
                    .Where(t => string.Equals(t.Folder, Path, StringComparison.OrdinalIgnoreCase))
                    .Select(t => (object)new RegisteredTask(t)).ToList();
                return new Collection(tasks);
            }
        }

        /// <summary>
        /// One list-backed class serves as both the folder collection and the task collection.
        /// Items are stored as object and handed back by the non-generic enumerator.
        /// </summary>
        private class Collection : ITaskFolderCollection, IRegisteredTaskCollection
        {
            private readonly List<object> _items;

            public Collection(List<object> items)
            {
                _items = items;
            }

            public int Count { get { return _items.Count; } }

            void ITaskFolderCollection._VtblGap1_2() { }

            void IRegisteredTaskCollection._VtblGap1_1() { }

            public IEnumerator GetEnumerator()
            {
                return _items.GetEnumerator();
            }
        }

        private class RegisteredTask : IRegisteredTask
        {
            private readonly WindowsHost.ScheduledTaskData _task;

            public RegisteredTask(WindowsHost.ScheduledTaskData task)
            {
                _task = task;
            }

            public string Name { get { return _task.Name; } }

            public string Path { get { return _task.Path; } }

            /// <summary>
            /// Only two states are reported: an enabled task reads as ready, a disabled one as
            /// disabled.
            /// </summary>
            public _TASK_STATE State { get { return _task.Enabled ? _TASK_STATE.TASK_STATE_READY : _TASK_STATE.TASK_STATE_DISABLED; } }

            public bool Enabled
            {
                get { return _task.Enabled; }
                // The setter writes through ScheduledTaskData.Update, keyed by the task's Path.
                set { WindowsHost.ScheduledTaskData.Update(_task.Path, t => t.Enabled = value); }
            }

            void IRegisteredTask._VtblGap1_3() { }

            public DateTime LastRunTime { get { return _task.LastRunTime; } }

            public int LastTaskResult { get { return _task.LastTaskResult; } }

            void IRegisteredTask._VtblGap2_1() { }

            public DateTime NextRunTime { get { return _task.NextRunTime; } }
        }
    }
}
