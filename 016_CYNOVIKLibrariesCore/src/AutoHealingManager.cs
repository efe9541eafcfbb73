using System;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// The auto healing manager
    /// </summary>
    public class AutoHealingManager
    {
        #region Contexts

        private readonly AutoHealings autoHealingContext;

        #endregion

        #region Core methods

        /// <summary>
        /// Manager constructor.
        /// </summary>
        /// <param name="connectionString">The connection string to the database</param>
        /// <param name="domainUser">The user that is executing the operation</param>
        public AutoHealingManager(string connectionString, string domainUser)
        {
            // There are no reads here, only the two writes, and both return the updated
            // autoHealing from the data context.
            this.autoHealingContext = new AutoHealings(connectionString, domainUser);
        }
        #endregion

        #region Updates

        /// <summary>
        /// Update the attempts counters.
        /// </summary>
        /// <param name="autoHealing">The autoHealing to update</param>
        /// <param name="correlationId">The correlation id of the log points</param>
        /// <returns>The updated autoHealing</returns>
        public virtual AutoHealing Update(AutoHealing autoHealing, Guid correlationId)
        {
            // Virtual, so it can be overridden, for example to stub out database writes in tests.
            return this.autoHealingContext.Update(autoHealing, correlationId);
        }

        /// <summary>
        /// Log a succcess or failure of a attempt
        /// </summary>
        /// <param name="autoHealing">The autoHealing to notify</param>
        /// <param name="correlationId">The correlation id for the log point</param>
        /// <returns>The updated autoHealing</returns>
        public virtual AutoHealing Attempt(AutoHealing autoHealing, Guid correlationId)
        {
            // One call records a single attempt, whether it succeeded or failed; the outcome has
            // to be set on the autoHealing before the call.
            return this.autoHealingContext.Attempt(autoHealing, correlationId);
        }

        #endregion
    }
}
