/*
 * Reads and writes system parameters through one data context, with key lookups served from the
 * shared base cache. Save inserts when SystemParameterId is null and updates otherwise.
 */
using System;
using System.Collections.Generic;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.Core.Interfaces;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using LazyCache;

namespace CYNOVIK.Libraries.Core
{
	public class SystemParameterManager : BaseManager
	{
		readonly SystemParameters systemParametersContext;

		public SystemParameterManager(string connectionString, string domainUser) : base(connectionString, domainUser)
		{
			this.systemParametersContext = new SystemParameters(connectionString, domainUser);
		}

		public IList<SystemParameter> GetAll()
		{
			return systemParametersContext.SelectAll();
		}

		public SystemParameter GetById(int id)
		{
			return systemParametersContext.SelectById(id);
		}

		public SystemParameter GetByKey(string key)
		{
			// Results are cached per key for 15 seconds, and Save does not evict the entry, so
			// GetByKey can return a stale value for up to that long after a change.
			var cacheKey = $"{nameof(SystemParameterKeys)}_{nameof(GetByKey)}_{key}";
			return _cache.GetOrAdd(cacheKey, () =>
			{
				return systemParametersContext.SelectByKey(key);
			}, DateTimeOffset.Now.AddSeconds(15.0));
		}

		/// <summary>
		/// Marked obsolete as an error, so any call fails to compile; the body would pass
		/// Guid.Empty as the correlation id.
		/// </summary>
		[Obsolete("Use Save with correlationId", true)]
		public SystemParameter Save(SystemParameter systemParameter)
		{
			return Save(systemParameter, Guid.Empty);
		}
		public SystemParameter Save(SystemParameter systemParameter, Guid correlationId)
		{
			if (systemParameter.SystemParameterId != null)
			{
				return systemParametersContext.Update(systemParameter, correlationId);
			}
			else
			{
				return systemParametersContext.Insert(systemParameter, correlationId);
			}
		}

		public void Delete(SystemParameter systemParameter)
		{
			systemParametersContext.Delete(systemParameter);
		}
	}
}
