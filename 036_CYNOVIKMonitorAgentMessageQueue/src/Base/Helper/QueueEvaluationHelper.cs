/*
 * Grades a queue by its depth and by the age of a timestamp, and builds suffixed names that do not
 * clash with names already used. EvaluateMessages checks depth first and then age, and an age
 * Error always replaces the depth result. GetUniqueNameAndCount relies on AppendCount to build
 * each suffix it tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Settings;
using VALRITO.Libraries.Common.Generic;

namespace CYNOVIK.MonitorAgent.MessageQueue.Base.Helper
{
    public class QueueEvaluationHelper
    {
        public static ResourceStatusCode EvaluateMessages(TimeLimit timeLimit, DateTime? timestamp, int? deep, out string logText, string timeText, string deepText)
        {
            logText = "";
            ResourceStatusCode status = ResourceStatusCode.Ok;

            if (timeLimit != null)
            {
                if (deep.HasValue)
                {
                    // deep is nullable, so the comparison yields bool? and == true turns it into a
                    // plain test. deepText receives the level as {0} and the limit as {1}.
                    if ((deep > timeLimit.ErrorLimit) == true)
                    {
                        logText = string.Format(deepText, "Error", timeLimit.ErrorLimit);
                        status = ResourceStatusCode.Error;
                    }
                    else if ((deep > timeLimit.WarningLimit) == true)
                    {
                        logText = string.Format(deepText, "Warning", timeLimit.WarningLimit);
                        status = ResourceStatusCode.Warning;
                    }
                }

                var now = DateTime.UtcNow;
                // A null timestamp makes both lifted comparisons false, so age is then ignored.
                // The timestamp is measured against UtcNow.
                if (timestamp < now.Subtract(timeLimit.ErrorTimeSpan))
                {
                    logText = string.Format(timeText, "Error", timeLimit.ErrorTimeSpan.ToReadableString(0, TimeSpans.DisplayFormat.Humanized));
                    status = ResourceStatusCode.Error;
                }
                else if (status < ResourceStatusCode.Error
                    && timestamp < now.Subtract(timeLimit.WarningTimeSpan))
                {
                    // Reached only when no Error was set, so a depth Error is kept. An age Warning
                    // still replaces a depth Warning's text.
                    logText = string.Format(timeText, "Warning", timeLimit.WarningTimeSpan.ToReadableString(0, TimeSpans.DisplayFormat.Humanized));
                    status = ResourceStatusCode.Warning;
                }
            }
            else
            {
                logText = string.Format("Invalid queue monitor configuration");
                status = ResourceStatusCode.Unknown;
            }

            return status;
        }

        public static string GetUniqueNameAndCount(IEnumerable<string> result, string resourceName, out int nameCount)
        {
            var cnt = 0;

            // Compares case-insensitively. With "Queue" and "queue [1]" already present, counts 0
            // and 1 match and 2 does not, so "Queue [2]" is returned with nameCount 2. When the
            // bare name is free, the result is null and nameCount is 0.
            while(result.Any(r => string.Compare(r, $"{ resourceName }{ AppendCount(cnt) }", true) == 0))
            {
                cnt++;
            }

            nameCount = cnt;

            if (cnt > 0)
            {
                return $"{ resourceName } [{ cnt }]";
            }
            return null;
        }

        public static string AppendCount(int cnt)
        {
            if (cnt > 0)
            {
                return $" [{ cnt }]";
            }
            return String.Empty;
        }
    }
}
