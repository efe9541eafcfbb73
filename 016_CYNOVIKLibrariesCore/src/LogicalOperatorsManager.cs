using System;
using LazyCache;
using System.Collections.Generic;

using CYNOVIK.Libraries.Core.Interfaces;
using CYNOVIK.Libraries.DAL.Config;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// This class is used to process the Logical Operators at an Application Level
    /// </summary>
    public class LogicalOperatorsManager : BaseManager
    {
        public LogicalOperatorsManager(string databaseConnectionString, string currentUser)
            : base(databaseConnectionString, currentUser)
        { }

        /// <summary>
        /// Selects all logical operators
        /// </summary>
        /// <returns>List with all logical operators</returns>
        public IList<Model.Config.LogicalOperator> GetAll()
        {
            // The procedure name doubles as the cache key, so it sits outside the "_GetAll" naming
            // used by the other managers.
            const string procedureName = "cnfg_LogicalOperators_SelectAll";

            // Operators are cached for five minutes; this class offers no invalidation.
            return _cache.GetOrAdd<IList<Model.Config.LogicalOperator>>(procedureName, () =>
            {
                var dal = new LogicalOperators(_databaseConnectionString);
                return dal.SelectAll();
            }, new TimeSpan(0,5,0));
        }
    }


    /// <summary>
    /// This class is used to process the Mathematical Operators at an Application Level
    /// </summary>
    public class MathematicalOperatorsManager : BaseManager
    {
        public MathematicalOperatorsManager(string databaseConnectionString, string currentUser)
            : base(databaseConnectionString, currentUser)
        { }

        /// <summary>
        /// Selects all mathematical operators
        /// </summary>
        /// <returns>List with all mathematical operators</returns>
        public List<Model.Config.MathematicalOperator> GetAll()
        {
            // Cached for five minutes, and no member here clears it, so changes need the entry to
            // expire.
            var cacheKey = "MathematicalOperatorsManager_GetAll";

            return _cache.GetOrAdd(cacheKey, () =>
            {
                var dal = new MathematicalOperators(_databaseConnectionString);
                return dal.SelectAll();
            }, new TimeSpan(0, 5, 0));
        }
    }
}
