using CYNOVIK.MonitorAgent.WindowsServer.Models.Data;
using CYNOVIK.MonitorAgent.WindowsServer.Models;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Settings;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Settings.Interfaces;
using Microsoft.Win32.TaskScheduler;
using VALRITO.Libraries.Common.Generic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using VALRITO.Models.Generic.Mustache.Actions;
using VALRITO.Models.Generic.Mustache.Fields;
using TaskScheduler;
using System.Runtime.InteropServices;
using Action = VALRITO.Models.Generic.Mustache.Actions.Action;

namespace CYNOVIK.MonitorAgent.WindowsServer.Helpers
{
	class WindowsScheduledTaskHelper
	{
		/// <summary>
		/// Gets a list of Windows Scheduled Tasks from a remote computer.
		/// </summary>
		/// <param name="address">DNS or IP Address of remote server</param>
		/// <param name="includeMicrosoftWindows">If true, include any references to "\Microsoft\Windows\" in task folder name.</param>
		/// <returns></returns>
		internal static List<WindowsScheduledTask> GetWindowsScheduledTasks(String address, bool includeMicrosoftWindows)
		{
			List<WindowsScheduledTask> windowsScheduledTasks = new List<WindowsScheduledTask>();
			try
			{
				ITaskService ts = new TaskScheduler.TaskScheduler();
				ts.Connect(address, System.Type.Missing, System.Type.Missing, System.Type.Missing);

				ITaskFolder rootFolder = ts.GetFolder("\\");

				windowsScheduledTasks = Loop(rootFolder, "\\", includeMicrosoftWindows);
			}
			catch
			{
				throw;
			}

			return windowsScheduledTasks;
		}

		private static List<WindowsScheduledTask> Loop(ITaskFolder rootfolder, String path, bool includeMicrosoftWindows)
		{
			List<WindowsScheduledTask> windowsScheduledTasks = new List<WindowsScheduledTask>();

			// read subfolders - recursively
			foreach (ITaskFolder subFolder in rootfolder.GetFolders(0))
			{
				string subFolderName = subFolder.Name;
				// skip this folder and all child folders if it's "\Microsoft\Windows\" and we're not including these
				if (includeMicrosoftWindows == false && Strings.Compare(path + subFolderName + "\\", "\\Microsoft\\Windows\\", true))
				{
					continue;
				}

				// Child paths always end with a backslash, so Folder plus Name gives a full path
				// like \Folder\Name.
				windowsScheduledTasks.AddRange(Loop(subFolder, path + subFolderName + "\\", includeMicrosoftWindows));
			}

			IRegisteredTaskCollection tasks = rootfolder.GetTasks(0);
			int taskCount = tasks.Count;

			if (taskCount > 0)
			{
				foreach (IRegisteredTask task in tasks)
				{
					IRegisteredTask t = task;

					windowsScheduledTasks.Add(new WindowsScheduledTask()
					{
						Name = t.Name,
						Folder = path,
						Enabled = t.Enabled,
						LastRunTime = t.LastRunTime.ToUniversalTime(),
						LastTaskResult = t.LastTaskResult,
						NextRunTime = t.NextRunTime.ToUniversalTime(),
						State = t.State.ToString()
					});
				}
			}

			// Releases the COM collection as soon as the folder is read instead of waiting for
			// finalization; the folder objects themselves are not released here.
			// Only a COM collection has a reference to release (the stand-in service object is managed).
			if (Marshal.IsComObject(tasks)) Marshal.ReleaseComObject(tasks);
			return windowsScheduledTasks;
		}

		/// <summary>
		/// Runs a Windows Scheduled Task
		/// </summary>
		/// <param name="windowsServer"></param>
		/// <param name="taskName">Full path name of task</param>
		internal static void RunTask(WindowsServerObject windowsServer, string taskName)
		{
			// The task is looked up and changed while the connection is open; disposing the
			// service afterwards closes it.
			using (TaskService tasksrvc = new TaskService(windowsServer.Address, null, null, null, false))
			{
				// Get the task
				Task myTask = GetTaskOnServer(taskName, tasksrvc);

				// Manually run the task
				myTask.Run();
			}
		}

		/// <summary>
		/// Enables a Windows Scheduled Task
		/// </summary>
		/// <param name="windowsServer"></param>
		/// <param name="taskName">Full path of task</param>
		internal static void EnableTask(WindowsServerObject windowsServer, string taskName)
		{
			using (TaskService tasksrvc = new TaskService(windowsServer.Address, null, null, null, false))
			{
				// Get the task
				Task myTask = GetTaskOnServer(taskName, tasksrvc);

				// Enable the task
				myTask.Enabled = true;
			}
		}

		/// <summary>
		/// Disables a Windows Scheduled Task
		/// </summary>
		/// <param name="windowsServer"></param>
		/// <param name="taskName">Full path of task</param>
		internal static void DisableTask(WindowsServerObject windowsServer, string taskName)
		{
			using (TaskService tasksrvc = new TaskService(windowsServer.Address, null, null, null, false))
			{
				// Get the task
				Task myTask = WindowsScheduledTaskHelper.GetTaskOnServer(taskName, tasksrvc);

				// Disable the task
				myTask.Enabled = false;
			}

		}

		/// <summary>
		/// Gets a task on the remote server
		/// </summary>
		/// <param name="taskName">For example: \Folder\TaskName</param>
		/// <param name="tasksrvc">TaskService object</param>
		/// <returns></returns>
		private static Task GetTaskOnServer(string taskName, TaskService tasksrvc)
		{
			int lastSlash = taskName.LastIndexOf(@"\");
			// Everything before the last backslash is the folder, so "\Name" gives an empty folder
			// string and "\A\Name" gives "\A".
			string folder = taskName.Substring(0, lastSlash);
			TaskFolder taskFolder = tasksrvc.GetFolder(folder);
			if (taskFolder == null) { throw new Exception(String.Format("Could not locate the folder '{0}'",taskName)); }

			string name = taskName.Substring(lastSlash + 1);
			Task taskOnServer = taskFolder.Tasks.FirstOrDefault(t => t.Name == name);

			// Returns null when the folder exists but holds no task with that name, so callers
			// calling Run or Enabled on it fail with a NullReferenceException.
			return taskOnServer;
		}

		private static Boolean IsWindowsScheduledTaskFiltered(List<WindowsScheduledTaskFilter> filters, String name)
		{
			Boolean result = false;
			try
			{
				// Any filter that matches hides the task; a filter with an invalid pattern makes
				// the whole check return false, so the task is not hidden.
				if (filters.Any(f => Regex.IsMatch(name, f.Filter)))
				{
					result = true;
				}
			}
			catch
			{
			}

			return result;
		}

		internal static IList<CYNOVIK.Libraries.Contracts.DataContracts.Resource> ConvertToResources(WindowsServerObject windowsServer)
		{
			List<CYNOVIK.Libraries.Contracts.DataContracts.Resource> resources = new List<CYNOVIK.Libraries.Contracts.DataContracts.Resource>();

			foreach (WindowsScheduledTask windowsScheduledTask in windowsServer.WindowsScheduledTasks)
			{
				// Disabled tasks are dropped unless IncludeDisabled is set; when kept, they are
				// always reported as Error.
				if (windowsServer.WindowsScheduledTaskOptions.IncludeDisabled == false && windowsScheduledTask.Enabled == false)
				{
					continue;
				}
				// Resource name is the path to the task and the name:
				// \Folder\SubFolder\Name
				string resourceName = String.Format("{0}{1}", windowsScheduledTask.Folder, windowsScheduledTask.Name);

				if (IsWindowsScheduledTaskFiltered(windowsServer.WindowsScheduledTaskFilters, resourceName))
				{
					continue;
				}

				var resource = new CYNOVIK.Libraries.Contracts.DataContracts.Resource()
				{
					ApplicationId = windowsServer.ApplicationId,
					CategoryId = WindowsServerCategories.WindowsScheduledTask,
					Name = resourceName,
					Description = String.Format("Enabled: {0}, Folder: {1}", windowsScheduledTask.Enabled, windowsScheduledTask.Folder),
					StatusCode = CYNOVIK.Libraries.Contracts.DataContracts.ResourceStatusCode.Unknown
				};
				if (windowsScheduledTask.Enabled == false)
				{
					resource.StatusCode = CYNOVIK.Libraries.Contracts.DataContracts.ResourceStatusCode.Error;
					resource.LogText = "Disabled";
				}
				else
				{
					// Task Scheduler reports a last run time far in the past for a task that has
					// never run, so any time before 2000 is taken to mean no run yet rather than a
					// stale run.
					if (windowsScheduledTask.LastRunTime < new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc))
					{

						resource.StatusCode = CYNOVIK.Libraries.Contracts.DataContracts.ResourceStatusCode.Warning;
						resource.LogText = "Scheduled Task has never run";
					}
					else
					{
						ITime itimes = windowsServer.WindowsScheduledTaskOptions;

						// check to see if we have any specific times defined. If so, use that instead of the overall defaults.
						var specific = windowsServer.WindowsScheduledTaskSpecifics.FirstOrDefault(s => Strings.Compare(s.Name, resource.Name));
						if (specific != null)
						{
							itimes = specific;
						}

						// The error window is checked before the warning window, so a task past
						// both limits is reported as Error with the error span in the log text,
						// never as Warning.
						if (windowsScheduledTask.LastRunTime < DateTime.UtcNow.Subtract(itimes.ErrorTimeSpan))
						{
							resource.StatusCode = CYNOVIK.Libraries.Contracts.DataContracts.ResourceStatusCode.Error;
							resource.LogText = String.Format("Scheduled Task has not run within defined time of {0}", TimeSpans.ToReadableString(itimes.ErrorTimeSpan));
						}
						else if (windowsScheduledTask.LastRunTime < DateTime.UtcNow.Subtract(itimes.WarningTimeSpan))
						{
							resource.StatusCode = CYNOVIK.Libraries.Contracts.DataContracts.ResourceStatusCode.Warning;
							resource.LogText = String.Format("Scheduled Task has not run within defined time of {0}", TimeSpans.ToReadableString(itimes.WarningTimeSpan));
						}

						resource.ErrorCode = windowsScheduledTask.LastTaskResult;

						// Expected exit codes replace the default list only when a specific entry
						// for this task is found and lists at least one code; a specific entry
						// with an empty list still uses the defaults.
						if (specific == null || specific.ExpectedExitCodes == null || specific.ExpectedExitCodes.Count == 0)
						{
							// default options - exit codes that are not treated as failures
							switch (windowsScheduledTask.LastTaskResult)
							{
								case 0: // success
								// Besides 0, these result codes are accepted by default and leave
								// the status set by the run-time checks unchanged.
								case 267009:
								case -2147479295:
								case -2147023840:
									break;

								// Exit code 1 only raises the status to Warning; it never lowers
								// an Error already set by the run-time checks.
								case 1: // successful, with warnings
									if (resource.StatusCode < CYNOVIK.Libraries.Contracts.DataContracts.ResourceStatusCode.Warning)
									{
										resource.StatusCode = CYNOVIK.Libraries.Contracts.DataContracts.ResourceStatusCode.Warning;
									}
									break;

								default:
									// This replaces any "has not run within" text set above, so
									// the log shows the exit code, e.g. 0x1F for 31.
									resource.LogText = String.Format("Exit code: 0x{0:X}", windowsScheduledTask.LastTaskResult);
									resource.StatusCode = CYNOVIK.Libraries.Contracts.DataContracts.ResourceStatusCode.Error;
									break;
							}
						}
						else
						{
							// check if this error is in our specific list
							bool isSuccess = false;
							foreach (var exitCode in specific.ExpectedExitCodes)
							{
								int code = 0;
								String val = exitCode.Value;
								bool isHex = false;
								// A "0x" or "&H" prefix is stripped and the rest read as hex, so
								// "0x41301" and "267009" match the same result code.
								if (val.StartsWith("0x", System.StringComparison.CurrentCultureIgnoreCase) || val.StartsWith("&H", System.StringComparison.CurrentCultureIgnoreCase))
								{
									val = val.Substring(2);
									int h;
									isHex = int.TryParse(val, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out h);
									if (isHex)
									{
										code = h;
									}
									else
									{
										// A value that cannot be parsed throws out of the whole
										// conversion, so no resources are returned for this
										// server.
										throw new Exception("Could not parse value");
									}
								}
								else
								{
									int h;
									if (int.TryParse(val, out h))
									{
										code = h;
									}
									else
									{
										throw new Exception("Could not parse value");
									}
								}


								// Codes are compared as signed ints, so a hex value above
								// 0x7FFFFFFF does not fit and throws instead of matching a
								// negative result code.
								if (code == windowsScheduledTask.LastTaskResult)
								{
									isSuccess = true;
									break;
								}
							}

							if (isSuccess == false)
							{
								resource.LogText = String.Format("Exit code: 0x{0:X} was not expected", windowsScheduledTask.LastTaskResult);
								resource.StatusCode = CYNOVIK.Libraries.Contracts.DataContracts.ResourceStatusCode.Error;
							}
						}

					}

				}

				resources.Add(resource);
			}

			return resources;
		}

		internal static List<Action> GetActions(List<Field> defaultFields)
		{
			List<Action> actions = new List<Action>();
			{
				var action = new Action()
				{
					ActionId = Guid.Parse("9AB88016-096C-41C0-976E-C9538E5050B0"),
					Name = "WindowsScheduledTask_Enable",
					DisplayName = "Enable",
					Description = "Enable a Windows Scheduled Task",
					Method = "POST",
					Fields = defaultFields
				};
				actions.Add(action);
			}

			{
				var action = new Action()
				{
					ActionId = Guid.Parse("A739624D-7AFA-474E-A9FF-92043D68A27E"),
					Name = "WindowsScheduledTask_Disable",
					DisplayName = "Disable",
					Description = "Disable a Windows Scheduled Task",
					Method = "POST",
					Fields = defaultFields
				};
				actions.Add(action);
			}

			{
				var action = new Action()
				{
					ActionId = Guid.Parse("DCF59A8D-65E1-4AC9-9DF4-2F04D433DBEF"),
					Name = "WindowsScheduledTask_Run",
					DisplayName = "Run",
					Description = "Run a Windows Scheduled Task now",
					Method = "POST",
					Fields = defaultFields
				};
				actions.Add(action);
			}

			return actions;
		}
	}
}
