/*
 * Base for scheduled work items that need system parameters and auditing. The constructor opens a
 * parameter manager and an audit manager on the settings' connection string, both as the current
 * user, and derived classes share them. The serial-key check reads its two inputs through the
 * parameter manager.
 */
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using ILog = VALRITO.Libraries.Service.Loggers.ILog;

namespace CYNOVIK.Libraries.Service.Contracts
{
    public abstract class IMWorkItem : WorkItem
    {
        #region readonly

        #region Methods

        protected readonly SystemParameterManager systemParameterManager;
        protected readonly AuditManager auditManager;

        protected IMWorkItem(double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings)
        {
            systemParameterManager = new SystemParameterManager(settings.ConnectionString, currentUser);
            auditManager = new AuditManager(settings.ConnectionString, currentUser);
        }

        #endregion

        #region Properties

        public bool IsSerialKeyValid
        {
            get
            {
                // Both parameters are fetched again on every read of the property, then passed
                // with the constant 1 to the key verifier. If GetByKey returns null or an object
                // that is not a Parameter, the cast or the Value access throws here.
                return VALRITO.Libraries.Common.ProductSecurity.SerialKeyVerification.KeyIsValid(1, ((Parameter)systemParameterManager.GetByKey(SystemParameterKeys.CustomerName)).Value, ((Parameter)systemParameterManager.GetByKey(SystemParameterKeys.ProductKey)).Value);
            }
        }

        #endregion

        #endregion
    }
}
