/*
 * Keeps one started WindowsServerWorkerItem for each active server by applying the deleted, new
 * and updated server lists that SourceManager collects. Each run handles deletions first: the
 * worker is stopped and dropped from the map, the work item controller and the active list. It
 * then handles additions: the server joins the active list, and a worker polling at its interval
 * is created, registered and started. Finally it passes each updated server object to its matching
 * worker. Servers are matched with INameAdress_Comparer, and each processed list is then cleared
 * from SourceManager.
 */
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems;
using VALRITO.Libraries.Service.WorkItems.Base;
using System;
using System.Collections.Generic;
using System.Linq;

using CYNOVIK.MonitorAgent.WindowsServer.Models;
using VALRITO.Libraries.Common.Time;
using VALRITO.Libraries.Service;
using System.Xml.Serialization;

namespace CYNOVIK.MonitorAgent.WindowsServer.WorkerItems
{
    public class WindowsServerCoordinatorWorkerItem
        : WorkItem
    {
        /// <summary>
        /// Keyed by the instance taken from the active list, while lookups go through
        /// INameAdress_Comparer in LINQ rather than through the dictionary's own key equality.
        /// </summary>
        public Dictionary<WindowsServerObject, WindowsServerWorkerItem> _windowsServerWorkerItems;

        private ExtendedServiceSettings _settings;
        private SourceManager _sourceManager;

        internal WindowsServerCoordinatorWorkerItem(ref SourceManager sourceManager, double interval, string currentUser, ref IServiceSettings settings)
            : base(interval, currentUser, ref settings)
        {
            WorkItemName = "WindowsServerCoordinatorWorkerItem";

            _sourceManager = sourceManager;

            _settings = (ExtendedServiceSettings)settings;

            _windowsServerWorkerItems = new Dictionary<WindowsServerObject, WindowsServerWorkerItem>();
        }

        /// <summary>
        /// Errors from any stage end this run; the pending lists are left as they were from the
        /// failed stage onward.
        /// </summary>
        protected override void Run()
        {
            try
            {
                UpdateWindowsServerWorkerItems();
            }
            catch (Exception e)
            {
                LogError("Failure occurred while managing Windows Server threads", e);
            }
        }

        private void UpdateWindowsServerWorkerItems()
        {
            INameAdress_Comparer webServiceComparer = new INameAdress_Comparer();

            // Останавливаем те потоки, которые надо удалить
            List<WindowsServerObject> deletedwindowsServers = _sourceManager.GetDeletedwindowsServers();

            foreach (WindowsServerObject windowsServer in deletedwindowsServers)
            {
                // Single below throws if two workers match, which ends the run before
                // RemoveFromDeletedwindowsServers, so those deletions are tried again on the next
                // run.
                List<KeyValuePair<WindowsServerObject, WindowsServerWorkerItem>> wrws =
                    _windowsServerWorkerItems.Where(wrw => webServiceComparer.Equals(wrw.Key, windowsServer)).ToList();

                // A deleted server without a worker is skipped but is still removed from the
                // deleted list below.
                if (wrws != null && wrws.Count > 0)
                {
                    KeyValuePair<WindowsServerObject, WindowsServerWorkerItem> wrw = wrws.Single();

                    wrw.Value.Stop();

                    // wrw.Key is the stored key instance itself, so Remove finds it with the
                    // dictionary's default equality.
                    _windowsServerWorkerItems.Remove(wrw.Key);

                    workItemController.RemoveWorkItem(wrw.Value);

                    _sourceManager._activeWindowsServers.Remove(wrw.Key);
                }
            }

            _sourceManager.RemoveFromDeletedwindowsServers(deletedwindowsServers);

            // Запускаем потоки для новых объектов
            List<WindowsServerObject> newwindowsServers = _sourceManager.GetNewwindowsServers();

            foreach (WindowsServerObject windowsServer in newwindowsServers)
            {
                _sourceManager._activeWindowsServers.Add(windowsServer);

                // Single requires exactly one active entry equal to this server under the
                // comparer, so it throws if an equal server was already active.
                WindowsServerObject activeWindowsServer = _sourceManager._activeWindowsServers
                    .Where(s => webServiceComparer.Equals(s, windowsServer)).Single();

                activeWindowsServer.IsUpdating = true;

                // A ref argument must be a variable of exactly IServiceSettings type, so the
                // ExtendedServiceSettings field is copied into an interface-typed local.
                IServiceSettings settings = _settings;

                WindowsServerWorkerItem WindowsServerWorkerItem = new WindowsServerWorkerItem(
                    ref activeWindowsServer,
                    TimeHelper.SecondsToMilliseconds(activeWindowsServer.PollingInterval),
                    this.CurrentUser, ref settings);

                _windowsServerWorkerItems.Add(activeWindowsServer, WindowsServerWorkerItem);

                workItemController.AddWorkItem(WindowsServerWorkerItem);

                WindowsServerWorkerItem.Start();
            }

            _sourceManager.RemoveFromNewwindowsServers(newwindowsServers);

            // Обновляем потоки
            List<WindowsServerObject> updatedwindowsServers = _sourceManager.GetUpdatedwindowsServersAndReset();

            foreach (WindowsServerObject windowsServer in updatedwindowsServers)
            {
                try
                {
                    // Single throws when no worker or more than one worker matches. The catch
                    // skips that server so the remaining updates still apply, and because the list
                    // was already reset, the skipped update is lost.
                    _windowsServerWorkerItems.Where(kvp => webServiceComparer.Equals(kvp.Key, windowsServer)).Single()
                        .Value.UpdateWindowsServer(windowsServer);
                }
                catch (Exception e)
                {
                    continue;
                }
            }
        }
    }
}
