using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Collections.Generic;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.Model.Queries;
using CYNOVIK.Libraries.Model.Queries.Interfaces;
using CYNOVIK.Libraries.Core.Extensions;
using CYNOVIK.Libraries.Core.Interfaces;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// Manager for services. The Services context is passed to the base class and cast back from
    /// dynamicContext, so both refer to the same instance.
    /// </summary>
    public class ServiceManager : QueriesBaseManager<Service>
    {
        private readonly Services servicesContext;

        public ServiceManager(string databaseConnectionString, string currentUser) : base(databaseConnectionString, currentUser, new Services(databaseConnectionString, currentUser))
        {
            servicesContext = (Services)dynamicContext;
        }

        /// <summary>
        /// Gets services matching an item search
        /// </summary>
        /// <param name="select">Selects specific number or all items</param>
        /// <param name="queryWhere">All items you want to filter against</param>
        /// <param name="limitResult">Limits the number of results</param>
        /// <returns></returns>
        public List<Service> Get(ItemSelect select, List<IQueryWhere> queryWhere, OrderedPagedResult limitResult)
        {
            // Query-based selection lets the caller supply the item selection, the where clauses
            // and the ordering or paging together.
            return servicesContext.Select(select, queryWhere, limitResult);
        }

        /// <summary>
        /// Gets a collection of active services
        /// </summary>
        /// <returns></returns>
        public IList<Service> GetAllActive()
        {
            return servicesContext.SelectAll(false).ToList();
        }

        /// <summary>
        /// Gets a collection of active services.
        /// </summary>
        /// <param name="numberOfItems">How many to take</param>
        /// <param name="page">number of page to fetch. Zero based.</param>
        /// <param name="filter">Search any matching text in any service</param>
        /// <param name="orderBy">an option order by</param>
        /// <param name="direction">optional value to filter by service endpoint direction</param>
        /// <param name="systemId">optional value to filter by system Id</param>
        /// <returns></returns>
        public IList<Service> GetAllActive(int numberOfItems, int page, string filter = "", string orderBy = "", Direction? direction = null, int? systemId = null)
        {
            // The false flag excludes deleted services; GetAll passes true with the same filters.
            return servicesContext.SelectAll(false, numberOfItems, page, filter, orderBy, direction, systemId).ToList();
        }

        /// <summary>
        /// Gets a collection of services
        /// </summary>
        /// <param name="numberOfItems">How many to take</param>
        /// <param name="page">number of page to fetch. Zero based.</param>
        /// <param name="filter">Search any matching text in any service</param>
        /// <param name="orderBy">an option order by</param>
        /// <param name="direction">optional value to filter by service endpoint direction</param>
        /// <param name="systemId">optional value to filter by system Id</param>
        /// <returns></returns>
        public IList<Service> GetAll(int numberOfItems, int page, string filter = "", string orderBy = "", Direction? direction = null, int? systemId = null)
        {
            return servicesContext.SelectAll(true, numberOfItems, page, filter, orderBy, direction, systemId).ToList();
        }

        /// <summary>
        /// Gets a count for active services.
        /// </summary>
        /// <param name="filter">Search any matching text in any service</param>
        /// <param name="direction">optional value to filter by service endpoint direction</param>
        /// <param name="systemId">optional value to filter by system Id</param>
        /// <returns></returns>
        public int CountAllActive(string filter = "", Direction? direction = null, int? systemId = null)
        {
            // Counts services that are not deleted, using the same filter, direction and system
            // arguments as GetAllActive so that paging totals agree.
            return servicesContext.CountAll(false, filter, direction: direction, systemId: systemId);
        }

        /// <summary>
        /// Gets a count of services
        /// </summary>
        /// <param name="filter">Search any matching text in any service</param>
        /// <param name="direction">optional value to filter by service endpoint direction</param>
        /// <param name="systemId">optional value to filter by system Id</param>
        /// <returns></returns>
        public int CountAll(string filter = "", Direction? direction = null, int? systemId = null)
        {
            // Counts deleted services as well, matching GetAll.
            return servicesContext.CountAll(true, filter, direction: direction, systemId: systemId);
        }

        /// <summary>
        /// Gets a collection of services by the id
        /// </summary>
        /// <param name="messageViewId">The unique Id for a message view</param>
        /// <returns></returns>
        public IList<Service> GetAllByMessageViewId(int messageViewId)
        {
            return servicesContext.SelectByMessageViewId(messageViewId, true).ToList();
        }

        /// <summary>
        /// Gets a collection of active services by the id
        /// </summary>
        /// <param name="messageViewId">The unique Id for a message view</param>
        /// <returns></returns>
        public IList<Service> GetAllActiveByMessageViewId(int messageViewId)
        {
            return servicesContext.SelectByMessageViewId(messageViewId, false).ToList();
        }

        /// <summary>
        /// Gets a collection of services by the id
        /// </summary>
        /// <param name="integrationId">The unique Id for an integration</param>
        /// <returns></returns>
        public IList<Service> GetAllByIntegrationId(int integrationId)
        {
            return servicesContext.SelectByIntegrationId(integrationId, true).ToList();
        }

        /// <summary>
        /// Gets a collection of active services by the id
        /// </summary>
        /// <param name="integrationId">The unique Id for an integration</param>
        /// <returns></returns>
        public IList<Service> GetAllActiveByIntegrationId(int integrationId)
        {
            return servicesContext.SelectByIntegrationId(integrationId, false).ToList();
        }

        /// <summary>
        /// Gets a colection of services by the id
        /// </summary>
        /// <param name="messageTypeId">The unique Id for a message type that a service uses</param>
        public List<Service> GetAllLightByMessageTypeId(int messageTypeId)
        {
            // Light variants return services through a separate select. The true flag includes
            // deleted services.
            return servicesContext.SelectLightByMessageTypeId(messageTypeId, true);
        }

        /// <summary>
        /// Gets a colection of services by the id
        /// </summary>
        /// <param name="messageTypeId">The unique Id for a message type that a service uses</param>
        public List<Service> GetAllLightActiveByMessageTypeId(int messageTypeId)
        {
            return servicesContext.SelectLightByMessageTypeId(messageTypeId, false);
        }

        /// <summary>
        /// Gets a colection of services by the endpoint
        /// </summary>
        /// <param name="endPointId">The endpoint unique id</param>
        public List<Service> GetAllLightByEndPointId(int endPointId)
        {
            return servicesContext.SelectLightByEndPointId(endPointId, true);
        }

        /// <summary>
        /// Gets a colection of active services by the endpoint
        /// </summary>
        /// <param name="endPointId">The endpoint unique id</param>
        public List<Service> GetAllLightActiveByEndPointId(int endPointId)
        {
            return servicesContext.SelectLightByEndPointId(endPointId, false);
        }

        /// <summary>
        /// Gets a colection of services that are related to another service through the streams that the service uses.
        /// </summary>
        /// <param name="service">The service to search form</param>
        /// <param name="withinSystem">If set to true, return services within the same system as the service provided. Set to false to exclude systems from results. Set to null to include all services with relatedtiy to the provided service.</param>
        public List<Service> GetAllServiceRelations(Service service, bool? withinSystem)
        {
            // The null, true or false value of withinSystem is passed through; true includes
            // deleted services.
            return servicesContext.SelectServiceRelations(service, withinSystem, true);
        }

        /// <summary>
        /// Gets a colection of active services that are related to another service through the streams that the service uses.
        /// </summary>
        /// <param name="service">The service to search form</param>
        /// <param name="withinSystem">If set to true, return services within the same system as the service provided. Set to false to exclude systems from results. Set to null to include all services with relatedtiy to the provided service.</param>
        public List<Service> GetAllActiveServiceRelations(Service service, bool? withinSystem)
        {
            return servicesContext.SelectServiceRelations(service, withinSystem, false);
        }

        [Obsolete("Use Save with correlationId")]
        public Service Save(Service service)
        {
            // This older overload writes without a correlation id and without compressing the
            // custom values file, unlike Save with a correlation id.
            if (service.ServiceId.HasValue)
            {
                return servicesContext.Update(service);
            }
            else
            {
                return servicesContext.Insert(service);
            }
        }

        public Service Save(Service service, Guid correlationId)
        {
            // An existing id means update and a missing id means insert. Newly supplied custom
            // values file data is compressed first, as for endpoints.
            if (service.ServiceId.HasValue)
            {
                return servicesContext.Update(service.CompressNewCustomValuesFileBase64(), correlationId);
            }
            else
            {
                return servicesContext.Insert(service.CompressNewCustomValuesFileBase64(), correlationId);
            }
        }

        [Obsolete("Use GetById")]
        public Service GetByKey(int serviceId)
        {
            return GetById(serviceId);
        }

        public Service GetById(int serviceId)
        {
            return servicesContext.SelectById(serviceId);
        }

        public Service GetByName(string name)
        {
            return servicesContext.SelectByName(name);
        }

        public void Delete(Service service, Guid correlationId)
        {
            servicesContext.Delete(service, correlationId);
        }

        public void Restore(Service service, Guid correlationId)
        {
            servicesContext.Restore(service, correlationId);
        }

        public bool IsNameAvailable(string serviceName)
        {
            // A name counts as available only when no service, deleted or not, is returned for it
            // by SelectByName.
            return servicesContext.SelectByName(serviceName) == null;
        }
    }
}
