/*
 * Reads two system parameters by key and parses each one as an integer, handing them back through
 * out parameters. A missing parameter or a value that is not an integer throws ArgumentException,
 * so the caller gets both numbers or an exception.
 */
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using System;

namespace Gallerel.Service.LoggingService.Helpers
{
    internal class CleanHelper
    {
        internal static void GetSystemParameters(SystemParameterManager systemParameterManager, out int missingEventsDays, out int daysToKeepLogAudits)
        {
            var MissingEventsDaysParameter = systemParameterManager.GetByKey(SystemParameterKeys.MissingEventsDays);
            var DaysToKeepLogAuditsDaysParameter = systemParameterManager.GetByKey(SystemParameterKeys.DaysToKeepLogAudits);

            // The null test runs first so .Value is never read on a missing parameter; TryParse
            // rejects values such as "" or "30 days".
            if (MissingEventsDaysParameter == null || !Int32.TryParse(MissingEventsDaysParameter.Value, out missingEventsDays))
            {
                throw new ArgumentException("Gallerel Logging Service: MissingEventsDays is not of a valid integer data type");
            }

            if (DaysToKeepLogAuditsDaysParameter == null || !Int32.TryParse(DaysToKeepLogAuditsDaysParameter.Value, out daysToKeepLogAudits))
            {
                throw new ArgumentException("Gallerel Logging Service: DaysToKeepLogAudits is not of a valid integer data type");
            }
        }
    }
}
