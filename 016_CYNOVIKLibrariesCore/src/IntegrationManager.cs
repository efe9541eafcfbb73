/*
 * Fronts the configuration store for integrations and their landscapes, with public methods
 * forwarding to one of two data contexts and returning their results, with no caching or other
 * state of its own. Both contexts are created in the constructor from the same connection string
 * and user. Where the context takes a bool, the plain and ByX variants pass true, which includes
 * deleted rows, and the Active variants pass false. Role-scoped queries first reduce the role list
 * to unique ids. Save compresses new custom values, then inserts or updates depending on whether
 * the id is set.
 */
using System;
using System.Collections.Generic;
using System.Transactions;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Extensions;
using System.Linq;
using CYNOVIK.Libraries.Model.Queries;
using CYNOVIK.Libraries.Model.Queries.Interfaces;

namespace CYNOVIK.Libraries.Core
{
	public class IntegrationManager
	{
		/// <summary>
		/// Serves all integration reads, counts and writes here; set once in the constructor and
		/// never reassigned.
		/// </summary>
		readonly Integrations integrationContext;
		/// <summary>
		/// Used only by the Landscape_ methods; it shares the connection string and user with
		/// integrationContext.
		/// </summary>
		readonly IntegrationLandscapes integrationLandscapesContext;

		public IntegrationManager(string databaseConnectionString, string currentUser)
		{
			this.integrationContext = new Integrations(databaseConnectionString, currentUser);
			this.integrationLandscapesContext = new IntegrationLandscapes(databaseConnectionString, currentUser);
		}

		#region Includes deleted items

		/// <summary>
		/// Get all integration in the database, including deleted integrations
		/// </summary>
		/// <returns></returns>
		public IList<CYNOVIK.Libraries.Model.Config.Integration> GetAll()
		{
			return integrationContext.SelectAll(true).ToList();
		}

		/// <summary>
		/// Get all integrations in the database, including deleted integrations (limited the result set to numberOfItems, displaying the current page)
		/// </summary>
		/// <returns></returns>
		public IList<CYNOVIK.Libraries.Model.Config.Integration> GetAll(int numberOfItems, int page, string filter = "", string orderBy = "")
		{
			return integrationContext.SelectAll(true, numberOfItems, page, filter, orderBy).ToList();
		}
		/// <summary>
		/// Get all active integrations in the database (limited the result set to numberOfItems, displaying the current page)
		/// </summary>
		/// <returns></returns>
		public IList<CYNOVIK.Libraries.Model.Config.Integration> GetAllActive(int numberOfItems, int page, string filter = "", string orderBy = "")
		{
			return integrationContext.SelectAll(false, numberOfItems, page, filter, orderBy).ToList();
		}

		public List<CYNOVIK.Libraries.Model.Config.Integration> GetLightInMonitorViewsByRoles(int numberOfItems, int page, List<Role> roles, string filter = "", string orderBy = "")
		{
			// Roles are reduced to unique ids first, so listing the same role twice gives the same
			// query; true keeps deleted integrations, while the Active variant below passes false.
			return integrationContext.SelectLightInMonitorViewsByRoles(roles.GetUniqueItemIds(), true, numberOfItems, page, filter, orderBy).ToList();
		}
		public List<CYNOVIK.Libraries.Model.Config.Integration> GetLightInMonitorViewsByRolesActive(int numberOfItems, int page, List<Role> roles, string filter = "", string orderBy = "")
		{
			return integrationContext.SelectLightInMonitorViewsByRoles(roles.GetUniqueItemIds(), false, numberOfItems, page, filter, orderBy).ToList();
		}

		/// <summary>
		/// Get all active integrations in the database
		/// </summary>
		/// <returns></returns>
		public IList<CYNOVIK.Libraries.Model.Config.Integration> GetAllActive()
		{
			// Unlike GetAll(), the context's result is returned directly rather than copied with
			// ToList.
			return integrationContext.SelectAll(false);
		}

		/// <summary>
		/// Get counts of integrations (all integrations of all kinds)
		/// </summary>
		public int CountAll(string filter = "")
		{
			// Use the same filter as the paged getter, and pick the count whose bool matches it
			// (CountAll with GetAll, CountAllActive with GetAllActive), so page totals agree with
			// the rows returned.
			return integrationContext.CountAll(true, filter);
		}
		public int CountAllActive(string filter = "")
		{
			return integrationContext.CountAll(false, filter);
		}

		/// <summary>
		/// Get counts of integrations that are visible in the monitor by this user's roles
		/// </summary>
		public int CountInMonitorViewsByRoles(List<Role> roles, string filter = "")
		{
			// Counts over unique role ids with deleted integrations included; pair it with
			// GetLightInMonitorViewsByRoles, and pair the Active count with its Active getter.
			return integrationContext.CountInMonitorViewsByRoles(roles.GetUniqueItemIds(), true, filter);
		}
		public int CountInMonitorViewsByRolesActive(List<Role> roles, string filter = "")
		{
			return integrationContext.CountInMonitorViewsByRoles(roles.GetUniqueItemIds(), false, filter);
		}

		public Integration GetIntegrationLightByIntegrationIdAndRolesInMonitorViews(int integrationId, List<Role> roles)
		{
			// Looks up one integration by id together with the unique ids of the given roles; no
			// include-deleted flag is passed here.
			return this.integrationContext.SelectLightByIntegrationIdAndRolesInMonitorViews(integrationId, roles.GetUniqueItemIds());
		}

		/// <summary>
		/// Get all integrations in the database, including deleted integrations
		/// </summary>
		/// <returns></returns>
		public IList<CYNOVIK.Libraries.Model.Config.Integration> GetAllByMessageViewId(int messageViewId)
		{
			return integrationContext.SelectByMessageViewId(messageViewId, true).ToList();
		}

		/// <summary>
		/// Get all active integrations in the database
		/// </summary>
		/// <returns></returns>
		public IList<CYNOVIK.Libraries.Model.Config.Integration> GetAllActiveByMessageViewId(int messageViewId)
		{
			return integrationContext.SelectByMessageViewId(messageViewId, false).ToList();
		}
		#endregion

		#region CRUD Methods
		public IList<CYNOVIK.Libraries.Model.Config.Integration> GetAllByServiceId(int serviceId)
		{
			// Unpaged and includes deleted integrations; the paged GetByServiceId below does the
			// same with paging.
			return integrationContext.SelectByServiceId(serviceId, true);
		}

		public CYNOVIK.Libraries.Model.Config.Integration Save(CYNOVIK.Libraries.Model.Config.Integration integration, Guid correlationId)
		{
			// The object returned by CompressNewCustomValuesFileBase64 replaces the argument, so
			// that object is what gets persisted.
			integration = integration.CompressNewCustomValuesFileBase64();
			// A null IntegrationId marks a new integration, which is inserted; any set id is
			// updated, and callers receive the object the context returns.
			if (integration.IntegrationId != null)
			{
				return integrationContext.Update(integration, correlationId);
			}
			else
			{
				return integrationContext.Insert(integration, correlationId);
			}
		}

		public void Restore(CYNOVIK.Libraries.Model.Config.Integration integration, Guid correlationId)
		{
			integrationContext.Restore(integration, correlationId);
		}

		public void Delete(CYNOVIK.Libraries.Model.Config.Integration integration, Guid correlationId)
		{
			integrationContext.Delete(integration, correlationId);
		}

		[Obsolete("Use GetById")]
		public CYNOVIK.Libraries.Model.Config.Integration GetByKey(int integrationId)
		{
			// Kept as a forwarder: calls compile with a warning and behave exactly like GetById.
			return GetById(integrationId);
		}

		public CYNOVIK.Libraries.Model.Config.Integration GetById(int integrationId)
		{
			return integrationContext.SelectById(integrationId);
		}

		/// <summary>
		/// Fetches the integration by name or null
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public CYNOVIK.Libraries.Model.Config.Integration GetByName(string name)
		{
			return integrationContext.SelectByName(name);
		}

		/// <summary>
		/// Get all integrations for serviceId
		/// </summary>
		/// <param name="serviceId"></param>
		/// <returns></returns>
		public IList<CYNOVIK.Libraries.Model.Config.Integration> GetByServiceId(int serviceId, int numberOfItems, int page, string filter = "")
		{
			// orderBy is fixed to an empty string, so callers cannot choose the order here; pair
			// with CountAllByServiceId for totals.
			return integrationContext.SelectByServiceId(serviceId, true, numberOfItems, page, filter, "");
		}

		public int CountAllByServiceId(int serviceId, string filter = "")
		{
			return integrationContext.CountByServiceId(serviceId, true, filter);
		}

		public IList<CYNOVIK.Libraries.Model.Config.Integration> GetActiveByServiceId(int serviceId, int numberOfItems, int page, string filter = "")
		{
			return integrationContext.SelectByServiceId(serviceId, false, numberOfItems, page, filter, "");
		}

		/// <summary>
		/// filter has no default here, unlike CountAllByServiceId, so callers must pass it.
		/// </summary>
		public int CountActiveByServiceId(int serviceId, string filter)
		{
			return integrationContext.CountByServiceId(serviceId, false, filter);
		}

		/// <summary>
		/// Get all integrations for systemId
		/// </summary>
		/// <param name="systemId"></param>
		/// <returns></returns>
		public List<CYNOVIK.Libraries.Model.Config.Integration> GetBySystemId(int systemId, int numberOfItems, int page, string filter = "", string orderBy = "")
		{
			// Includes deleted integrations; CountAllBySystemId gives the matching total, and
			// GetActiveBySystemId with CountActiveBySystemId cover active ones.
			return integrationContext.SelectBySystemId(systemId, true, numberOfItems, page, filter, orderBy);
		}
		public List<CYNOVIK.Libraries.Model.Config.Integration> GetLightBySystemId(int systemId, int numberOfItems, int page, string filter = "", string orderBy = "")
		{
			return integrationContext.SelectLightBySystemId(systemId, true, numberOfItems, page, filter, orderBy);
		}

		public IList<CYNOVIK.Libraries.Model.Config.Integration> GetActiveBySystemId(int systemId, int numberOfItems, int page, string filter = "", string orderBy = "")
		{
			return integrationContext.SelectBySystemId(systemId, false, numberOfItems, page, filter, orderBy);
		}
		public List<CYNOVIK.Libraries.Model.Config.Integration> GetActiveLightBySystemId(int systemId, int numberOfItems, int page, string filter = "", string orderBy = "")
		{
			return integrationContext.SelectLightBySystemId(systemId, false, numberOfItems, page, filter, orderBy);
		}

		public int CountAllBySystemId(int systemId, string filter = "")
		{
			return integrationContext.CountBySystemId(systemId, true, filter);
		}

		public int CountActiveBySystemId(int systemId, string filter)
		{
			return integrationContext.CountBySystemId(systemId, false, filter);
		}

		public List<Integration> GetByContract(int contractId)
		{
			// Includes deleted integrations; this class has no active-only counterpart.
			return integrationContext.SelectByContractId(contractId, true);
		}
		public List<IntegrationMonitorStatus> GetIntegrationMonitorStatus(List<Role> roles)
		{
			var integrationsMonitorStatus = new List<IntegrationMonitorStatus>();
			// An empty role list skips the query and yields an empty list; roles must not be null,
			// since Count is read before anything else.
			if (roles.Count > 0)
			{
				integrationsMonitorStatus = integrationContext.SelectStatusByRoles(roles.GetUniqueItemIds());
			}
			// ToList returns a new list, so callers may change it without touching the context's
			// result.
			return integrationsMonitorStatus.ToList();
		}

		public CYNOVIK.Libraries.Model.Config.IntegrationLandscape Landscape_Save(CYNOVIK.Libraries.Model.Config.IntegrationLandscape integrationLandscapes, Guid correlationId)
		{
			// Same insert-or-update rule as Save, keyed on IntegrationLandscapeId, but no custom
			// values are compressed first.
			if (integrationLandscapes.IntegrationLandscapeId != null)
			{
				return integrationLandscapesContext.Update(integrationLandscapes, correlationId);
			}
			else
			{
				return integrationLandscapesContext.Insert(integrationLandscapes, correlationId);
			}
		}

		public IntegrationLandscape Landscape_GetByIntegrationAndDisplayMode(int integrationId, IntegrationLandscapeDisplayMode displayMode)
		{
			return integrationLandscapesContext.SelectByIntegrationIdAndDisplayMode(integrationId, displayMode);
		}
		#endregion

		public bool IsNameAvailable(string name)
		{
			// A name is available only when SelectByName finds nothing; how names are compared is
			// left to the context.
			var integration = integrationContext.SelectByName(name);
			if (integration == null)
			{
				return true;
			}
			return false;
		}
	}
}
