namespace CYNOVIK.MonitorAgent.DynamicsCRM.Managers
{
    /// <summary>
    /// Keeps the connection a manager works with and its connection string.
    /// </summary>
    public abstract class _BaseManager
    {
        protected DynamicsCrmConnectionManager _dynamicsCrmManagerManager;
        protected string _connectionString;

        protected _BaseManager(ref DynamicsCrmConnectionManager dynamicsCrmManagerManager)
        {
            _dynamicsCrmManagerManager = dynamicsCrmManagerManager;
            _connectionString = dynamicsCrmManagerManager.ConnectionString;
        }
    }
}
