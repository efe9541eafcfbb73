/*
 * A work item that passes its interval, user and settings to the base class and registers under
 * its own class name. Its Run override has an empty body, so each time it is invoked it does
 * nothing.
 */
using CYNOVIK.Libraries.Service;
using CYNOVIK.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Utils.Helpers;
using VALRITO.Libraries.Service.Contracts;

namespace Gallerel.Service.LoggingService.WorkItems
{
    /// <summary>
    /// Keep Statistics Worker
    /// </summary>
    /// <seealso cref="IM.Libraries.Service.Contracts.IMWorkItem" />
    public class StatisticsWorkerItem : IMWorkItem
    {
        private IServiceSettings _settings;

        public StatisticsWorkerItem(double interval, string currentUser, ref IServiceSettings settings)
            : base(interval, currentUser, ref settings)
        {
            _settings = settings;

            // Reflection on the constructor yields the declaring class, so the name is
            // "StatisticsWorkerItem".
            WorkItemName = System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name;
        }

        protected override void Run()
        {
        }
    }
}
