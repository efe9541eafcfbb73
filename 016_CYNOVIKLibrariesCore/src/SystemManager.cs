/*
 * Fronts the configuration store for system records through a single Systems data context that
 * also backs the generic query base class. Public methods forward to that context and return its
 * results, some copied with ToList. The bool they pass is true for variants that include deleted
 * systems and false for the Active ones. Save compresses new custom values and then inserts or
 * updates depending on whether SystemId is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.Model.Config;
using System.Transactions;
using CYNOVIK.Libraries.Model.Queries;
using CYNOVIK.Libraries.Model.Queries.Interfaces;
using CYNOVIK.Libraries.Core.Interfaces;
using CYNOVIK.Libraries.DAL.Config;

namespace CYNOVIK.Libraries.Core
{
	public class SystemManager : QueriesBaseManager<CYNOVIK.Libraries.Model.Config.System>
	{
		readonly CYNOVIK.Libraries.DAL.Config.Systems systemContext;

		public SystemManager(string databaseConnectionString, string currentUser) :
			base(databaseConnectionString, currentUser, new CYNOVIK.Libraries.DAL.Config.Systems(databaseConnectionString, currentUser))
		{
			// Casts the base's dynamicContext to Systems so the Systems-specific selects are
			// reachable. This relies on dynamicContext being the Systems instance handed to the
			// base constructor; otherwise the cast throws InvalidCastException.
			systemContext = (CYNOVIK.Libraries.DAL.Config.Systems) dynamicContext;
		}

		public List<CYNOVIK.Libraries.Model.Config.System> Get(ItemSelect select, List<IQueryWhere> queryWhere, OrderedPagedResult limitResult)
		{
			// Passes the select, the where conditions and the paging and ordering object to the
			// context unchanged.
			return systemContext.Select(select, queryWhere, limitResult);
		}

		/// <summary>
		/// Get all systems in the database, including deleted systems
		/// </summary>
		/// <returns></returns>
		public IList<CYNOVIK.Libraries.Model.Config.System> GetAll()
		{
			return systemContext.SelectAll(true).ToList();
		}
		/// <summary>
		/// Get all systems in the database, including deleted systems (limited the result set to numberOfItems)
		/// </summary>
		/// <returns></returns>
		public IList<CYNOVIK.Libraries.Model.Config.System> GetAll(int numberOfItems, int page, string s = "", string orderBy = "")
		{
			// s is forwarded unchanged next to orderBy; CountAll with the same s gives the
			// matching total.
			return systemContext.SelectAll(true, numberOfItems, page, s, orderBy).ToList();
		}

		/// <summary>
		/// Get all active systems in the database
		/// </summary>
		/// <returns></returns>
		public IList<CYNOVIK.Libraries.Model.Config.System> GetAllActive()
		{
			return systemContext.SelectAll(false).ToList();
		}
		/// <summary>
		/// Get all active systems in the database (limited the result set to numberOfItems)
		/// </summary>
		/// <returns></returns>
		public IList<CYNOVIK.Libraries.Model.Config.System> GetAllActive(int numberOfItems, int page, string s = "", string orderBy = "")
		{
			return systemContext.SelectAll(false, numberOfItems, page, s, orderBy).ToList();
		}

		/// <summary>
		/// Get counts of systems (all systems of all kinds)
		/// </summary>
		public int CountAll(string s = "")
		{
			return systemContext.CountAll(true, s);
		}
		public int CountAllActive(string s = "")
		{
			return systemContext.CountAll(false, s);
		}

		public IList<CYNOVIK.Libraries.Model.Config.System> GetAllByMessageViewId(int messageViewId)
		{
			// true includes deleted systems; GetAllActiveByMessageViewId passes false.
			return systemContext.SelectByMessageViewId(messageViewId, true).ToList();
		}

		public IList<CYNOVIK.Libraries.Model.Config.System> GetAllActiveByMessageViewId(int messageViewId)
		{
			return systemContext.SelectByMessageViewId(messageViewId, false).ToList();
		}

		[Obsolete("Use GetById")]
		public CYNOVIK.Libraries.Model.Config.System GetByKey(int systemId)
		{
			return GetById(systemId);
		}

		public CYNOVIK.Libraries.Model.Config.System GetById(int systemId)
		{
			return systemContext.SelectById(systemId);
		}

		public CYNOVIK.Libraries.Model.Config.System GetByName(string name)
		{
			return systemContext.SelectByName(name);
		}

		public CYNOVIK.Libraries.Model.Config.System Save(CYNOVIK.Libraries.Model.Config.System system, Guid correlationId)
		{
			// The object returned by CompressNewCustomValuesFileBase64 is what gets saved. A null
			// SystemId means insert, otherwise update, and the object the context returns goes
			// back to the caller.
			system = system.CompressNewCustomValuesFileBase64();
			if (system.SystemId != null)
			{
				return systemContext.Update(system, correlationId);
			}
			else
			{
				return systemContext.Insert(system, correlationId);
			}
		}

		public CYNOVIK.Libraries.Model.Config.System GetSystemByServiceId(int serviceId)
		{
			// Returns a single system for the service, unlike the integration lookup below, which
			// can yield several.
			return systemContext.SelectByServiceId(serviceId);
		}

		public IEnumerable<CYNOVIK.Libraries.Model.Config.System> GetSystemByIntegrationId(int integrationId)
		{
			// true is passed, as in the include-deleted variants above.
			return systemContext.SelectByIntegrationId(integrationId, true);
		}

		public void Delete(CYNOVIK.Libraries.Model.Config.System system, Guid correlationId)
		{
			systemContext.Delete(system, correlationId);
		}

		public void Restore(CYNOVIK.Libraries.Model.Config.System system, Guid correlationId)
		{
			systemContext.Restore(system, correlationId);
		}
		
		public bool IsNameAvailable(string systemName)
		{
			// Available only when SelectByName returns null.
			var system = systemContext.SelectByName(systemName);
			if (system == null)
			{
				return true;
			}
			return false;
		}
	}
}
