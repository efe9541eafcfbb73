using System.Data.SqlClient;
using System.Xml.XPath;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Utils.Helpers;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Service.Contracts;

using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Common.Assemblies;
using CYNOVIK.Service.LoggingService.Helpers;


using CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces;
using VALRITO.Models.Generic;
using Gallerel.Service.LoggingService.Models;

namespace CYNOVIK.Service.LoggingService.WorkItems
{
    /// <summary>
    /// Class StatisticsWorkerItem
    /// </summary>
    /// <seealso cref="IM.Libraries.Service.Contracts.IMWorkItem" />
    public class StatisticsWorkerItem : IMWorkItem
    {
        /// <summary>
        /// Kept to match the other work items, though Run does nothing with it here.
        /// </summary>
        private IServiceSettings _settings;

        /// <summary>
        /// Initializes a new instance of the <see cref="StatisticsWorkerItem" /> class.
        /// </summary>
        /// <param name="interval">The interval.</param>
        /// <param name="currentUser">The current user.</param>
        /// <param name="settings">The settings.</param>
        public StatisticsWorkerItem(double interval, string currentUser, ref IServiceSettings settings)
            : base(interval, currentUser, ref settings)
        {
            _settings = settings;
            // This name identifies the work item wherever WorkItemName is read.
            WorkItemName = "StatisticsWorkerItem";
        }



        /// <summary>
        /// Runs this instance.
        /// </summary>
        protected override void Run()
        {
        }

    }
}
