namespace CYNOVIK.Libraries.Azure.Utils.Models.LogicApps
{
    /// <summary>
    /// One workflow run as returned.
    /// </summary>
    class LogicAppRunApiResult
    {
        public string id { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public LogicAppRunPropertiesApiResult properties { get; set; }

        /// <summary>
        /// Times, status, tracking id and error are copied only when properties is present;
        /// operations stay empty and raw unset.
        /// </summary>
        internal LogicAppRun ConvertToLogicAppRun()
        {
            LogicAppRun run = new LogicAppRun();
            run.id = id;
            run.name = name;

            if (properties != null)
            {
                run.startTime = properties.startTime;
                run.endTime = properties.endTime;
                run.status = properties.status;
                run.correlationId = properties.correlation?.clientTrackingId;
                run.errorCode = properties.error?.code ?? properties.code;
                run.errorMessage = properties.error?.message;
            }

            return run;
        }
    }
}
