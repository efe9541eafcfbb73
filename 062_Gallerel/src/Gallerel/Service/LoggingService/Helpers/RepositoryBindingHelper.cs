/*
 * Turns binding hints in a logged event's context properties into repository records. It finds or
 * auto-creates the named integration, system, service or contract, and attaches the event's
 * message type and endpoint to a transport contract. RepositoryBinding is the entry point: it
 * parses the hints with RepositoryBindingTryPars, skips a binding already handled in the last ten
 * minutes, then runs either the service branch (with its internal and external relations) or the
 * contract branch. Whether records may be created or updated comes from repository parameters
 * holding JSON create/update switches, each cached for five minutes. Data managers are built
 * lazily from the constructor's connection string and domain user, and failures inside
 * RepositoryBinding are caught, logged and audited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using VALRITO.Libraries.Common.Cache;
using VALRITO.Libraries.Service.Contracts;
using LazyCache;
using log4net;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Comparers;
using CYNOVIK.Libraries.Model.Config.RepositoryParameters;
using CYNOVIK.Libraries.Model.Log.MessageProcessing;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.Utils.Helpers;
using CYNOVIK.Libraries.Contracts.RestApi.Log.Context.RepositoryBinding;
using CYNOVIK.Libraries.Contracts.RestApi.Log;
using VALRITO.Libraries.Common.Data;
using VALRITO.Libraries.Common.EDI;
using CYNOVIK.Libraries.Contracts.RestApi.Log;
using RepositoryBinding = CYNOVIK.Libraries.Contracts.RestApi.Log.Context.RepositoryBinding.RepositoryBinding;
using DefaultContextProperties = CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties;

namespace  Gallerel.Service.LoggingService.Helpers
{
    using Service = CYNOVIK.Libraries.Model.Config.Service;

    public class RepositoryBindingHelper
    {
        private static readonly ILog log = LogManager.GetLogger("RepositoryBindingHelper");
        private readonly string _connectionString;
        private readonly string _domainUser;
        /// <summary>
        /// Internal rather than private, so other code in the assembly can reach it. It holds the
        /// cached switches and the markers for bindings already handled.
        /// </summary>
        internal IAppCache _cache;
        /// <summary>
        /// Every manager field starts null and is filled on first access through GetManager. None
        /// is ever reset, so each helper keeps the managers it created for its whole lifetime.
        /// </summary>
        private AuditManager _auditManager;
        private SystemParameterManager _systemParameterManager;
        private RepositoryParameterManager _repositoryParameterManager;
        private IntegrationManager _integrationManager;
        private ServiceManager _serviceManager;
        private ContractManager _contractManager;
        private SystemManager _systemManager;
        private MessageTypeManager _messageTypeManager;
        private EndPointManager _endPointManager;
        private CustomFieldManager _customFieldManager;
        private CustomMetaDataManager _customMetaDataManager;

        /// <summary>
        /// Each manager property below returns one instance per helper. The first read constructs
        /// it with the connection string and domain user.
        /// </summary>
        internal AuditManager AuditManager
        {
            get { return GetManager(ref _auditManager); }
        }

        internal SystemParameterManager SystemParameterManager
        {
            get { return GetManager(ref _systemParameterManager); }
        }

        internal RepositoryParameterManager RepositoryParameterManager
        {
            get { return GetManager(ref _repositoryParameterManager); }
        }

        internal IntegrationManager IntegrationManager
        {
            get { return GetManager(ref _integrationManager); }
        }

        internal ServiceManager ServiceManager
        {
            get { return GetManager(ref _serviceManager); }
        }

        internal ContractManager ContractManager
        {
            get { return GetManager(ref _contractManager); }
        }

        internal SystemManager SystemManager
        {
            get { return GetManager(ref _systemManager); }
        }

        internal MessageTypeManager MessageTypeManager
        {
            get { return GetManager(ref _messageTypeManager); }
        }

        internal EndPointManager EndPointManager
        {
            get { return GetManager(ref _endPointManager); }
        }

        internal CustomFieldManager CustomFieldManager
        {
            get { return GetManager(ref _customFieldManager); }
        }

        internal CustomMetaDataManager CustomMetaDataManager
        {
            get { return GetManager(ref _customMetaDataManager); }
        }

        /// <summary>
        /// Lazily creates the manager behind the given field and stores it there through the ref
        /// parameter, so later calls return the same object.
        /// </summary>
        private T GetManager<T>(ref T privateManager)
        {
            if (privateManager == null)
            {
                // Activator chooses a constructor of T taking the two strings. A manager type
                // without such a constructor makes this throw MissingMethodException.
                object @object = Activator.CreateInstance(typeof(T), _connectionString, _domainUser);
                privateManager = (T) @object;
            }
            return privateManager;
        }

        /// <summary>
        /// Global switch for automapping, cached for five minutes. RepositoryBinding never reads it
        /// itself, so any gating on it happens wherever this public property is checked.
        /// </summary>
        public bool AllowRepositoryBinding
        {
            get
            {
                // GetOrAdd runs the factory only when the key is absent or expired. With the
                // absolute five-minute expiry, a change to the system parameter is picked up at
                // most five minutes later.
                return _cache.GetOrAdd(
                    "RepositoryBinding_AllowRepositoryBinding",
                    () => RepositoryBinding_AllowRepositoryBinding(),
                    DateTimeOffset.Now.AddMinutes(5));
            }
        }


        /// <summary>
        /// This and the next three switch properties read the create/update flags for integrations,
        /// services, systems and contracts. Each is cached under its own key and read at the moment
        /// a create or update decision is taken.
        /// </summary>
        private AutomappingOperation BindingOperationsOnIntegrations
        {
            get
            {
                return _cache.GetOrAdd(
                    "RepositoryBinding_BindingOperationsOnIntegrations",
                    () => GetAutomappingOperations(RepositoryParameterKeys.AutomappingOperationsOnIntegrations),
                    DateTimeOffset.Now.AddMinutes(5));
            }
        }

        private AutomappingOperation BindingOperationsOnServices
        {
            get
            {
                return _cache.GetOrAdd(
                    "RepositoryBinding_BindingOperationsOnServices",
                    () => GetAutomappingOperations(RepositoryParameterKeys.AutomappingOperationsOnServices),
                    DateTimeOffset.Now.AddMinutes(5));
            }
        }

        private AutomappingOperation BindingOperationsOnSystems
        {
            get
            {
                return _cache.GetOrAdd(
                    "RepositoryBinding_BindingOperationsOnSystems",
                    () => GetAutomappingOperations(RepositoryParameterKeys.AutomappingOperationsOnSystems),
                    DateTimeOffset.Now.AddMinutes(5));
            }
        }

        private AutomappingOperation BindingOperationsOnContracts
        {
            get
            {
                return _cache.GetOrAdd(
                    "RepositoryBinding_BindingOperationsOnContracts",
                    () => GetAutomappingOperations(RepositoryParameterKeys.AutomappingOperationsOnContracts),
                    DateTimeOffset.Now.AddMinutes(5));
            }
        }

        /// <summary>
        /// Only ConnectionString is read from settings. The connection string also selects which
        /// underlying cache CacheManager supplies, and LazyCache's CachingService wraps it.
        /// </summary>
        public RepositoryBindingHelper(ref IServiceSettings settings, string domainUser)
        {
            _connectionString = settings.ConnectionString;
            _domainUser = domainUser;
            _cache = new CachingService(CacheManager.Instance.GetCache(_connectionString));
        }

        private bool RepositoryBinding_AllowRepositoryBinding()
        {
            bool allow;
            // A missing or unparsable value leaves allow false. For example "True" or "true"
            // enable binding, while "yes" or "1" disable it.
            bool.TryParse(SystemParameterManager.GetByKey(SystemParameterKeys.AllowRepositoryAutomapping).Value,
                out allow);
            return allow;
        }

        private AutomappingOperation GetAutomappingOperations(string key)
        {
            // Looks up the named repository parameter, whose value is expected to be a JSON
            // AutomappingOperation.
            RepositoryParameter repositoryParameter = RepositoryParameterManager.GetByKey(key);

            if (repositoryParameter != null)
            {
                try
                {
                    // Deserializes text such as {"Create":true,"Update":false}. Fields absent from
                    // the JSON keep the AutomappingOperation defaults.
                    return JsonConvert.DeserializeObject<AutomappingOperation>(repositoryParameter.Value);
                }
                catch (Exception exception)
                {
                    // Bad JSON is logged as fatal but not rethrown, so the caller falls through to
                    // the all-off default below.
                    log.Fatal(string.Format("Could not load BindingOperation for {0}", key), exception);
                }
            }
            // With no parameter or unreadable JSON, both creating and updating are disabled for
            // that record kind.
            return new AutomappingOperation {Create = false, Update = false};
        }


        /// <summary>
        /// Main pipeline for one event. It parses the binding, checks the handled-binding cache,
        /// resolves or creates the integration, then either creates or updates a service (service
        /// branch) or a contract (contract branch). The messageTypeId and the event's endpoint end
        /// up in the transport contract. Any exception ends the run, is logged, and is saved as a
        /// FAIL audit entry through logAuditHelper.
        /// </summary>
        internal void RepositoryBinding(ref LogAuditHelper logAuditHelper, IDictionary<string, object> contextProperties, ref EventToProcess messageToProcess, int messageTypeId)
        {
            try
            {
                RepositoryBinding repositoryBinding;
                // Returns quietly when the context carries no usable service or contract name, or
                // when the JSON binding cannot be read.
                if (!RepositoryBindingTryPars(contextProperties, out repositoryBinding, messageToProcess))
                {
                    return;
                }
                // The key is built from the hash code of the binding's JSON form, so events
                // carrying an identical binding share one marker.
                string cacheKey = string.Format("RepositoryBinding_Cache_{0}", repositoryBinding.ToJson().GetHashCode());

                //Check cache if we tried earlier
                bool? done = _cache.Get<bool?>(cacheKey);
                // A marker set within the last ten minutes means this binding was already
                // processed, so the repository is not queried again.
                if (done != null && done.Value)
                {
                    return;
                }

                Service service = null;
                Contract contract = null;

                // Service takes precedence. Bindings built from separate context keys never have
                // both set, because a contract name moves the service into the contract.
                if (repositoryBinding.Service != null)
                {
                    service = ServiceManager.GetByName(repositoryBinding.Service.Name);
                }
                else if (repositoryBinding.Contract != null)
                {
                    contract = ContractManager.GetByName(repositoryBinding.Contract.Name);
                }

                // May return null when the binding names no integration, or when the integration
                // is missing and creating integrations is switched off.
                Integration integration = GetOrCreateIntegration(logAuditHelper, repositoryBinding);
                List<Integration> integrations = new List<Integration>();
                if (integration != null)
                {
                    integrations.Add(integration);
                }

                // Exactly one branch runs. If the relevant Create or Update switch is off, nothing
                // is saved, yet the marker below is still set.
                if (repositoryBinding.Service != null)
                {
                    bool updated = false;
                    // Creates the service only when the name is unknown and service creation is
                    // enabled. Its system is resolved or created first so it can be attached.
                    if (service == null && BindingOperationsOnServices.Create)
                    {
                        CYNOVIK.Libraries.Model.Config.System system = CreateSystemIfNotExists(repositoryBinding.Service.System, logAuditHelper.CorrelationId);

                        // Direction.Value throws if the binding carries no direction. That
                        // exception is handled by the catch at the end of this method.
                        service = new Service
                            {
                                Name = repositoryBinding.Service.Name,
                                Description = "Auto created from event logging, change the name may result in a new Service",
                                WebSite = "",
                                Direction = (Direction)repositoryBinding.Service.Direction.Value,
                                System = system,
                                TransportContracts = CreateOrUpdateTransportContract(messageToProcess, messageTypeId, repositoryBinding, null, ref updated),
                                Integrations = integrations
                            };

                        // Empty relation lists are needed because the relation setters add to them
                        // directly and would fail on null lists.
                        service.Contracts = null;
                        service.ServiceRelationsInbound = new List<Service>();
                        service.ServiceRelationsOutbound = new List<Service>();

                        // The result of the relation setters is not checked on this path: a new
                        // service is always saved.
                        updated = SetExternalServiceRelations(logAuditHelper, repositoryBinding, service, integrations, updated);
                        updated = SetInternalServiceRelations(logAuditHelper, repositoryBinding, service, integrations, updated);

                        // Save's return value replaces the local object, so it carries whatever
                        // the manager assigns on save.
                        service = ServiceManager.Save(service, logAuditHelper.CorrelationId);
                    }
                    else if (service != null && BindingOperationsOnServices.Update)
                    {
                        // Existing integrations are reloaded from the repository before the
                        // event's integration is merged in by id.
                        service.Integrations = AddIntegrationIfNotFound(IntegrationManager.GetAllByServiceId(service.ServiceId.Value).ToList(), integration, ref updated);
                        service.TransportContracts = CreateOrUpdateTransportContract(messageToProcess, messageTypeId, repositoryBinding, service.TransportContracts, ref updated);
                        // Current inbound and outbound relations are read back so the duplicate
                        // checks in the relation setters compare against stored data.
                        service.ServiceRelationsInbound = ServiceManager.GetAllServiceRelations(service, service.IsInboundWithinSystem);
                        service.ServiceRelationsOutbound = ServiceManager.GetAllServiceRelations(service, service.IsOutboundWithinSystem);

                        updated = SetExternalServiceRelations(logAuditHelper, repositoryBinding, service, integrations, updated);
                        updated = SetInternalServiceRelations(logAuditHelper, repositoryBinding, service, integrations, updated);

                        // Saves only when a transport contract, integration or relation was
                        // actually added. Before saving, custom fields, metadata and the light
                        // contract list are filled in by service id.
                        if (updated)
                        {
                            SetCustomFieldsAndCustomMetaDatas(service);
                            service = ServiceManager.Save(service, logAuditHelper.CorrelationId);
                        }
                    }
                }
                else if ( repositoryBinding.Contract != null && BindingOperationsOnContracts != null )
                {
                    // Creating a contract may also create its service and system when those are
                    // named and their own Create switches allow it.
                    if (contract == null && BindingOperationsOnContracts.Create)
                    {
                        // Uses the service copied into the contract during parsing. Returns null
                        // when none was named, or when it is missing and creating services is off.
                        service = CreateServiceIfNotExists(repositoryBinding.Contract.Service, integrations, logAuditHelper.CorrelationId);

                        CYNOVIK.Libraries.Model.Config.System system = CreateSystemIfNotExists(repositoryBinding.Contract.System, logAuditHelper.CorrelationId);

                        // The new contract gets exactly one transport contract, holding the
                        // event's message type and endpoint.
                        contract = ContractManager.Save(new Contract
                        {
                            Name = repositoryBinding.Contract.Name,
                            Description = "Auto created from event logging, change the name may result in a new Contract",
                            WebSite = "",
                            System = system,
                            TransportContract = CreateTransportContract(repositoryBinding, messageToProcess, messageTypeId),
                            Integrations = integrations,
                            Service = service
                        }, logAuditHelper.CorrelationId);
                    }
                    else if( contract != null && BindingOperationsOnContracts.Update)
                    {
                        bool updated = false;
                        // Merges the event's integration into the contract's existing list by id,
                        // setting updated only if it was missing.
                        contract.Integrations = AddIntegrationIfNotFound(contract.Integrations, integration, ref updated);
                        // The single transport contract is wrapped in a list to reuse the shared
                        // logic; Last() is either the matched existing entry or the entry newly
                        // added for a binding with a different name.
                        contract.TransportContract = CreateOrUpdateTransportContract(messageToProcess, messageTypeId, repositoryBinding, new List<TransportContract>{contract.TransportContract}, ref updated).Last();
                        // A service found or created here replaces the contract's service. A null
                        // result leaves the current one in place and does not by itself mark the
                        // contract updated.
                        service = CreateServiceIfNotExists(repositoryBinding.Contract.Service, integrations, logAuditHelper.CorrelationId);
                        if (service != null)
                        {
                            contract.Service = service;
                        }

                        // Saves only when the integration or transport contract changed, after
                        // reloading the contract's custom fields and metadata by id.
                        if (updated)
                        {
                            SetCustomFieldsAndCustomMetaDatas(contract);
                            contract = ContractManager.Save(contract, logAuditHelper.CorrelationId);
                        }
                    }
                }
                // The marker is reached only when no exception occurred. A failing binding
                // therefore gets retried on the next event, while a handled one is skipped for ten
                // minutes.
                _cache.Add(cacheKey, true, DateTimeOffset.Now.AddMinutes(10));
            }
            catch (Exception exception)
            {
                string message = "Repository Bindings failed";
                log.Error(message, exception);

                // The audit entry records the exception message with Failed status and FAIL level.
                AuditManager.Save(logAuditHelper.CreateLog(string.Format("{0}, Error: '{1}'", message, exception.Message), CYNOVIK.Libraries.Model.Log.LogAuditStatus.Failed, CYNOVIK.Libraries.Model.Log.LogAuditLevel.FAIL));
            }
        }

        /// <summary>
        /// For each internal relation named in the binding, finds or creates the related service,
        /// then links it on the inbound and/or outbound side where the service's within-system flag
        /// is true. The incoming updated flag is returned unchanged unless a link is added.
        /// </summary>
        private bool SetInternalServiceRelations(LogAuditHelper logAuditHelper, RepositoryBinding repositoryBinding, Service service, List<Integration> integrations, bool updated)
        {
            if (repositoryBinding.Service.InternalServiceRelations != null)
            {
                foreach (var internalServiceRelation in repositoryBinding.Service.InternalServiceRelations)
                {
                    // A missing related service is saved immediately, using its own direction and
                    // system from the binding and sharing the event's integration list.
                    Service relatedService = ServiceManager.GetByName(internalServiceRelation.Name);
                    if (relatedService == null)
                    {
                        // Bindings built from context always set this direction, falling back to
                        // Undefined. JSON bindings without one make Value throw, which the outer
                        // catch handles.
                        Direction direction = (Direction)internalServiceRelation.Direction.Value;
                        CYNOVIK.Libraries.Model.Config.System system = CreateSystemIfNotExists(internalServiceRelation.System, logAuditHelper.CorrelationId);

                        relatedService = ServiceManager.Save(new Service
                            {
                                Name = internalServiceRelation.Name,
                                Description = "Auto created from event logging, change the name may result in a new Service",
                                System = system,
                                Integrations = integrations,
                                Direction = direction
                            }, logAuditHelper.CorrelationId);
                    }

                    // Inbound and outbound are checked independently, so a service flagged
                    // within-system in both directions gets the related service added to both
                    // lists.
                    if (service.IsInboundWithinSystem.HasValue)
                    {
                        if ( service.IsInboundWithinSystem.Value )
                        {
                            // SingleOrDefault skips services already linked. A list that already
                            // holds two entries with the same id makes it throw. CanConnectTo is
                            // called with the bound service as source.
                            if (service.ServiceRelationsInbound.SingleOrDefault(s => s.ServiceId == relatedService.ServiceId) == null
                                && CanConnectTo(logAuditHelper, service, relatedService, true)
                            )
                            {
                                service.ServiceRelationsInbound.Add(relatedService);
                                updated = true;
                            }
                        }
                    }

                    if (service.IsOutboundWithinSystem.HasValue)
                    {
                        if (service.IsOutboundWithinSystem.Value)
                        {
                            if (service.ServiceRelationsOutbound.SingleOrDefault(s => s.ServiceId == relatedService.ServiceId) == null
                                && CanConnectTo(logAuditHelper, service, relatedService, true)
                            )
                            {
                                service.ServiceRelationsOutbound.Add(relatedService);
                                updated = true;
                            }
                        }
                    }
                }
            }
            return updated;
        }

        /// <summary>
        /// For each external relation, finds or creates the related service and links it on the
        /// side where the bound service's within-system flag is false. The related service is the
        /// source passed to CanConnectTo.
        /// </summary>
        private bool SetExternalServiceRelations(LogAuditHelper logAuditHelper, RepositoryBinding repositoryBinding, Service service, List<Integration> integrations, bool updated)
        {
            if (repositoryBinding.Service.ExternalServiceRelations != null)
            {
                foreach (var externalServiceRelation in repositoryBinding.Service.ExternalServiceRelations)
                {
                    Service relatedService = ServiceManager.GetByName(externalServiceRelation.Name);
                    if (relatedService == null)
                    {
                        CYNOVIK.Libraries.Model.Config.System system = CreateSystemIfNotExists(externalServiceRelation.System, logAuditHelper.CorrelationId);
                        // A newly created external partner is given the mirror of the bound
                        // service's direction, not a direction from the relation itself.
                        Direction direction = OppositDirection(repositoryBinding);

                        relatedService = ServiceManager.Save(new Service
                            {
                                Name = externalServiceRelation.Name,
                                Description = "Auto created from event logging, change the name may result in a new Service",
                                System = system,
                                Integrations = integrations,
                                Direction = direction
                            }, logAuditHelper.CorrelationId);
                    }

                    if (service.IsInboundWithinSystem.HasValue)
                    {
                        // Inbound takes priority. When the service is external on the inbound
                        // side, the relation is handled there and the outbound check is skipped
                        // through continue.
                        if (service.IsInboundWithinSystem.Value == false)
                        {
                            if (service.ServiceRelationsInbound.SingleOrDefault(s => s.ServiceId == relatedService.ServiceId) == null
                                && CanConnectTo(logAuditHelper, relatedService, service, false)
                            )
                            {
                                service.ServiceRelationsInbound.Add(relatedService);
                                updated = true;
                            }
                            continue;
                        }
                    }

                    // Reached only when the inbound flag is null or true. The relation is then
                    // tried as an outbound link if the outbound flag is explicitly false.
                    if (service.IsOutboundWithinSystem.HasValue)
                    {
                        if (service.IsOutboundWithinSystem.Value == false)
                        {
                            if (service.ServiceRelationsOutbound.SingleOrDefault(s => s.ServiceId == relatedService.ServiceId) == null
                                && CanConnectTo(logAuditHelper, relatedService, service, false)
                            )
                            {
                                service.ServiceRelationsOutbound.Add(relatedService);
                                updated = true;
                            }
                        }
                    }

                }
            }
            return updated;
        }

        /// <summary>
        /// Wraps Service.CanConnectTo. A rejected pairing is logged as an error and saved as a
        /// Failed audit entry at WARNING level, then false is returned so the caller skips the link
        /// without aborting the binding.
        /// </summary>
        private bool CanConnectTo(LogAuditHelper logAuditHelper, Service source, Service target, bool withinSystem)
        {
            if (!source.CanConnectTo(target))
            {
                if (!withinSystem)
                {
                    string message = string.Format("Service relation can not be setup in this way. Should have direction (Send -> Receive || Two Way Send -> Two Way Receive). Source Service {0} has direction {1} and target Service {2} has direction {3}", source.Name, source.Direction, target.Name, target.Direction);
                    log.Error(logAuditHelper.ToString(message));
                    AuditManager.Save(logAuditHelper.CreateLog(message, CYNOVIK.Libraries.Model.Log.LogAuditStatus.Failed, CYNOVIK.Libraries.Model.Log.LogAuditLevel.WARNING));
                }
                else
                {
                    string message = null;
                    // Within a system, systems are compared by id. If they differ, the message
                    // names both systems as well as both directions.
                    if (!new System_Id_Comparer().Equals(source.System, target.System))
                    {
                        message = string.Format("Service relation can not be setup in this way. Services should have the same System and directions (Receive or Two Way Receive -> Send or Two Way Send). Source Service {0} has System {1} and direction {2} and target Service {3} has System {4} and direction {5}", source.Name, GetSystemNameSafe(source.System), source.Direction, target.Name, GetSystemNameSafe(target.System), target.Direction);
                    }
                    else
                    {
                        message = string.Format("Service relation can not be setup in this way. Should have direction (Receive or Two Way Receive -> Send or Two Way Send). Source Service {0} has direction {1} and target Service {2} has direction {3}", source.Name, source.Direction, target.Name, target.Direction);
                    }
                    log.Error(logAuditHelper.ToString(message));
                    AuditManager.Save(logAuditHelper.CreateLog(message, CYNOVIK.Libraries.Model.Log.LogAuditStatus.Failed, CYNOVIK.Libraries.Model.Log.LogAuditLevel.WARNING));
                }

                return false;

            }
            return true;
        }

        /// <summary>
        /// Supplies "[NULL]" so the rejection message can be formatted when a service has no
        /// system.
        /// </summary>
        private static string GetSystemNameSafe(CYNOVIK.Libraries.Model.Config.System system)
        {
            if (system == null)
            {
                return "[NULL]";
            }

            return system.Name;
        }

        /// <summary>
        /// Appends the integration only if no entry matches it by id. The same list object is
        /// returned, and updated is only ever set to true here.
        /// </summary>
        private List<Integration> AddIntegrationIfNotFound(List<Integration> integrations, Integration integration, ref bool updated)
        {
            Integration_Id_Comparer comparer = new Integration_Id_Comparer();
            if (!integrations.Any(i => comparer.Equals(i, integration)))
            {
                integrations.Add(integration);
                updated = true;
            }
            return integrations;
        }

        /// <summary>
        /// Finds a transport contract named after the binding, or "Auto Created" when the binding
        /// has no name, and adds any missing message type or endpoint to it. Otherwise it appends a
        /// new one. Example: an existing "Auto Created" contract with types {5} and endpoints {3},
        /// given type 7 from endpoint 3, gains type 7 only, and updated becomes true.
        /// </summary>
        private List<TransportContract> CreateOrUpdateTransportContract(EventToProcess messageToProcess, int messageTypeId, RepositoryBinding repositoryBinding, List<TransportContract> transportContracts, ref bool updated)
        {
            if (transportContracts == null)
            {
                transportContracts = new List<TransportContract>();
            }

            // Matching uses the Compare string extension. The matched entry's MessageTypes and
            // EndPoints lists are used directly below and must be present.
            TransportContract updateTransportContract = transportContracts.FirstOrDefault(tc => tc.Name.Compare(repositoryBinding.Name ?? "Auto Created"));
            if (updateTransportContract != null)
            {
                //Add MessageType
                if (updateTransportContract.MessageTypes.SingleOrDefault(mt => mt.MessageTypeId == messageTypeId) == null)
                {
                    updateTransportContract.MessageTypes.Add(new MessageType { MessageTypeId = messageTypeId });
                    updated = true;
                }
                //Add EndPoint
                int? endPointId = messageToProcess.EndPointId;
                // Endpoints are compared as nullable ids, so an event without an endpoint id
                // matches an entry whose id is also null.
                if (updateTransportContract.EndPoints.SingleOrDefault(ep => ep.EndPointId == endPointId) == null)
                {
                    updateTransportContract.EndPoints.Add(new EndPoint { EndPointId = endPointId });
                    updated = true;
                }
            }
            else
            {
                // No match means a new transport contract is added alongside any existing ones,
                // each distinguished by name.
                transportContracts.Add(CreateTransportContract(repositoryBinding, messageToProcess, messageTypeId));
                updated = true;
            }
            return transportContracts;
        }

        /// <summary>
        /// Resolves the integration named in the binding by name, creating it only when it is
        /// missing and integration creation is enabled.
        /// </summary>
        private Integration GetOrCreateIntegration(LogAuditHelper logAuditHelper, RepositoryBinding repositoryBinding)
        {
            Integration integration = null;

            BindIntegration bindIntegration = GetBindIntegration(repositoryBinding);
            if (bindIntegration != null)
            {
                integration = IntegrationManager.GetByName(bindIntegration.Name);

                if (integration == null && BindingOperationsOnIntegrations.Create)
                {
                    // The new integration starts with empty service and contract lists. The links
                    // are made from the service or contract side when those are saved.
                    integration = IntegrationManager.Save(new Integration
                        {
                            Name = bindIntegration.Name,
                            Description = "Auto created from event logging, change the name may result in a new Integration",
                            WebSite = "",
                            Services = new List<Service>(),
                            Contracts = new List<Contract>()
                        }, logAuditHelper.CorrelationId);
                }
            }
            return integration;
        }

        /// <summary>
        /// Mirrors the bound service's direction for an auto-created external partner: Send and
        /// Receive swap, and the two-way pair swaps likewise. Any other value, including Unknown,
        /// Undefined or none, throws, which aborts the whole binding through the outer catch.
        /// </summary>
        private static Direction OppositDirection(RepositoryBinding repositoryBinding)
        {
            Direction direction;
            if (repositoryBinding.Service.Direction == LogEventEndPointDirection.Send)
            {
                direction = Direction.Receive;
            }
            else if (repositoryBinding.Service.Direction == LogEventEndPointDirection.Receive)
            {
                direction = Direction.Send;
            }
            else if (repositoryBinding.Service.Direction == LogEventEndPointDirection.TwoWaySend)
            {
                direction = Direction.TwoWayReceive;
            }
            else if (repositoryBinding.Service.Direction == LogEventEndPointDirection.TwoWayReceive)
            {
                direction = Direction.TwoWaySend;
            }
            else
            {
                throw new Exception("Invalid direction i binding");
            }
            return direction;
        }

        /// <summary>
        /// Fills in the service's custom fields, custom metadata and light contracts by id before a
        /// save. ServiceId must have a value, which holds for services loaded from the repository.
        /// </summary>
        private void SetCustomFieldsAndCustomMetaDatas(Service service, bool getIntegrations = true)
        {
            service.CustomFields = CustomFieldManager.GetCustomFieldsByServiceId(service.ServiceId.Value);
            service.CustomMetaDatas = CustomMetaDataManager.GetCustomMetaDatasByServiceId(service.ServiceId.Value);
            service.Contracts = ContractManager.GetLightByService(service.ServiceId.Value);
        }

        /// <summary>
        /// Contract counterpart of the method above, filling custom fields and metadata by
        /// ContractId, which must have a value.
        /// </summary>
        private void SetCustomFieldsAndCustomMetaDatas(Contract contract, bool getIntegrations = true)
        {
            contract.CustomFields = CustomFieldManager.GetCustomFieldsByContractId(contract.ContractId.Value);
            contract.CustomMetaDatas = CustomMetaDataManager.GetCustomMetaDatasByContractId(contract.ContractId.Value);
        }

        /// <summary>
        /// Service's integration wins when both are present. A binding with neither yields null, so
        /// no integration is attached.
        /// </summary>
        private BindIntegration GetBindIntegration(RepositoryBinding repositoryBinding)
        {
            if (repositoryBinding.Service != null)
            {
                return repositoryBinding.Service.Integration;
            }
            else if (repositoryBinding.Contract != null)
            {
                return repositoryBinding.Contract.Integration;
            }
            return null;
        }

        /// <summary>
        /// Builds the binding either from JSON under the RepositoryBinding context key or, when
        /// that key is absent, from separate name, system, direction and integration keys. Returns
        /// false with a null binding when no service or contract name is usable or the JSON cannot
        /// be read.
        /// </summary>
        private bool RepositoryBindingTryPars(IDictionary<string, object> contextProperties, out RepositoryBinding repositoryBinding, EventToProcess messageToProcess)
        {
            string contextRepositoryBinding = GetFromContext(contextProperties, DefaultContextProperties.RepositoryBinding, CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.RepositoryBinding);

            if (contextRepositoryBinding == null)
            {
                string serviceName = GetFromContext(contextProperties, DefaultContextProperties.ServiceName, CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.ServiceName);
                string contractName = GetFromContext(contextProperties, DefaultContextProperties.ContractName, CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.ContractName);

                // Blank or whitespace names count as absent. At least one of the two names is
                // needed to continue.
                if (string.IsNullOrWhiteSpace(serviceName) && string.IsNullOrWhiteSpace(contractName))
                {
                    repositoryBinding = null;
                    return false;
                }
                // Both the service and the contract bind to the same integration name taken from
                // context.
                BindIntegration bindIntegration = GetBindIntegration(contextProperties);

                BindService bindService = null;

                if (!string.IsNullOrWhiteSpace(serviceName))
                {
                    List<BindService_ExternalRelation> externalServices = null;
                    List<BindService_InternalRelation> internalServices = null;
                    // Only one external and one internal relation can be expressed through
                    // separate context keys. JSON bindings can carry lists.
                    string externalServiceName = GetFromContext(contextProperties, DefaultContextProperties.ExternalServiceRelationName, CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.ExternalServiceRelationName);
                    if (!string.IsNullOrWhiteSpace(externalServiceName))
                    {
                        externalServices = new List<BindService_ExternalRelation>
                            {
                                new BindService_ExternalRelation
                                    {
                                        Name = externalServiceName,
                                        System = GetBindSystem(contextProperties, DefaultContextProperties.ExternalServiceRelationSystemName, CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.ExternalServiceRelationSystemName)
                                    }
                            };
                    }

                    string internalServiceName = GetFromContext(contextProperties, DefaultContextProperties.InternalServiceRelationName, CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.InternalServiceRelationName);
                    if (!string.IsNullOrWhiteSpace(internalServiceName))
                    {
                        internalServices = new List<BindService_InternalRelation> 
                            {
                                new BindService_InternalRelation
                                    {
                                        // The internal relation's direction comes only from its
                                        // context key. GetServiceDirection skips the endpoint
                                        // fallback for this key, so an absent value becomes
                                        // Undefined.
                                        Name = internalServiceName, 
                                        Direction = (LogEventEndPointDirection)GetServiceDirection(contextProperties, messageToProcess, DefaultContextProperties.InternalServiceRelationDirection, CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.InternalServiceRelationDirection)
                                    }
                            };
                    }

                    // The service direction falls back to the event's endpoint direction when the
                    // context key is missing.
                    bindService = new BindService
                        {
                            Name = serviceName,
                            Direction = (LogEventEndPointDirection)GetServiceDirection(contextProperties, messageToProcess, DefaultContextProperties.ServiceDirection, CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.ServiceDirection),
                            Integration = bindIntegration,
                            System = GetBindSystem(contextProperties, DefaultContextProperties.ServiceSystemName, CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.ServiceSystemName),
                            ExternalServiceRelations = externalServices,
                            InternalServiceRelations = internalServices
                        };
                }

                BindContract bindContract = null;

                if (!string.IsNullOrWhiteSpace(contractName))
                {
                    BindService_Contract bindService_Contract = null;

                    // When both a service and a contract name are given, the service becomes the
                    // contract's service and is cleared here. The caller then takes only the
                    // contract branch, and the service's relations are dropped.
                    if (bindService != null)
                    {
                        bindService_Contract = new BindService_Contract
                            {
                                Name = bindService.Name,
                                Direction = bindService.Direction,
                                System = bindService.System
                            };
                        bindService = null;
                    }
                    bindContract = new BindContract
                        {
                            Name = contractName,
                            Integration = bindIntegration,
                            System = GetBindSystem(contextProperties, DefaultContextProperties.ContractSystemName, CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.ContractSystemName),
                            Service = bindService_Contract
                        };
                }

                // No Name is set in this initializer, so transport contracts for context-built
                // bindings fall back to the "Auto Created" name.
                repositoryBinding = new RepositoryBinding
                    {
                        Service = bindService,
                        Contract = bindContract
                    };
            }
            else
            {
                try
                {
                    repositoryBinding = JsonConvert.DeserializeObject<RepositoryBinding>(contextRepositoryBinding);

                    // A JSON binding is usable only if the service or the contract has a non-blank
                    // name. Otherwise it is treated like a missing binding.
                    if (repositoryBinding == null || ((repositoryBinding.Service == null || string.IsNullOrWhiteSpace(repositoryBinding.Service.Name)) && (repositoryBinding.Contract == null || string.IsNullOrWhiteSpace(repositoryBinding.Contract.Name))))
                    {
                        repositoryBinding = null;
                        return false;
                    }
                }
                catch (Exception)
                {//We logg in sender for now. Can not log back.
                    repositoryBinding = null;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the new key first and falls back to the old key when the value is null, empty or
        /// whitespace.
        /// </summary>
        private static string GetFromContext(IDictionary<string, object> contextProperties, string newKey, string oldKey)
        {
            string value = contextProperties.GetStringValueFromDictionary(newKey);
            if (string.IsNullOrWhiteSpace(value))
            {
                value = contextProperties.GetStringValueFromDictionary(oldKey);
            }
            return value;
        }

        /// <summary>
        /// Returns null rather than an empty system when no name is given, so
        /// CreateSystemIfNotExists leaves the system unset.
        /// </summary>
        private static BindSystem GetBindSystem(IDictionary<string, object> contextProperties, string contextSystemNameNew, string contextSystemNameOld)
        {
            BindSystem bindSystem = null;
            string systemName = GetFromContext(contextProperties, contextSystemNameNew, contextSystemNameOld);
            if (!string.IsNullOrWhiteSpace(systemName))
            {
                bindSystem = new BindSystem { Name = systemName };
            }
            return bindSystem;
        }

        /// <summary>
        /// Returns null when no integration name is present, so no integration is looked up or
        /// created.
        /// </summary>
        private static BindIntegration GetBindIntegration(IDictionary<string, object> contextProperties)
        {
            BindIntegration bindIntegration = null;
            string integrationName = GetFromContext(contextProperties, DefaultContextProperties.IntegrationName, CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.IntegrationName);
            if (!string.IsNullOrWhiteSpace(integrationName))
            {
                bindIntegration = new BindIntegration { Name = integrationName };
            }
            return bindIntegration;
        }

        /// <summary>
        /// Resolves a direction from a context value written as a number or as a name, falling back
        /// to the event's endpoint for every key except the internal relation direction. Any
        /// exception is swallowed, and Undefined is returned when nothing was resolved.
        /// </summary>
        private Direction GetServiceDirection(IDictionary<string, object> contextProperties, EventToProcess messageToProcess, string contextServiceDirectionNew, string contextServiceDirectionOld)
        {
            Direction? direction = null;
            try
            {
                string contextServiceDirection = GetFromContext(contextProperties, contextServiceDirectionNew, contextServiceDirectionOld);
                if (!string.IsNullOrWhiteSpace(contextServiceDirection))
                {
                    int intValue;
                    if (int.TryParse(contextServiceDirection, out intValue))
                    {
                        // Only numbers equal to a listed Direction member are accepted here. Other
                        // numbers leave direction null for the name parse below.
                        if (intValue == (int) Direction.Unknown)
                            direction = Direction.Unknown;
                        else if (intValue == (int) Direction.Undefined)
                            direction = Direction.Undefined;
                        else if (intValue == (int) Direction.Send)
                            direction = Direction.Send;
                        else if (intValue == (int) Direction.Receive)
                            direction = Direction.Receive;
                        else if (intValue == (int) Direction.TwoWaySend)
                            direction = Direction.TwoWaySend;
                        else if (intValue == (int) Direction.TwoWayReceive)
                            direction = Direction.TwoWayReceive;
                    }
                    //Might be a COM component sends a string
                    Direction directionValue;
                    // The name parse ignores case, so "send" and "Send" both match. Enum.TryParse
                    // also accepts numeric text, so a number rejected above, such as "42", comes
                    // back as that raw value.
                    if (!direction.HasValue && Enum.TryParse(contextServiceDirection, true, out directionValue))
                    {
                        direction = directionValue;
                    }
                }


                //Try to find the direction from EndPoint if null
                if (!direction.HasValue && contextServiceDirectionNew != DefaultContextProperties.InternalServiceRelationDirection && contextServiceDirectionOld != CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.InternalServiceRelationDirection)
                {
                    // Needs the event to have an endpoint id. Without one, Value throws and the
                    // empty catch leaves the direction unresolved.
                    EndPoint endPoint = EndPointManager.GetById(messageToProcess.EndPointId.Value);
                    if (endPoint != null)
                    {
                        direction = endPoint.DirectionId;
                    }
                }
            }
// ReSharper disable once EmptyGeneralCatchClause
            catch
            {//We logg in sender for now. Can not log back.
            }

            return direction ?? Direction.Undefined;
        }

        /// <summary>
        /// Resolves the service named in a contract binding, creating it with its system and the
        /// event's integrations when it is missing and service creation is enabled. Returns null
        /// when no name is given or creation is off.
        /// </summary>
        private Service CreateServiceIfNotExists(BindService_Contract bindService, List<Integration> integrations, SequentialGuid correlationId)
        {
            Service service = null;

            if (bindService != null && !string.IsNullOrWhiteSpace(bindService.Name))
            {


                service = ServiceManager.GetByName(bindService.Name);

                if (service == null && BindingOperationsOnServices.Create)
                {
                    CYNOVIK.Libraries.Model.Config.System system = CreateSystemIfNotExists(bindService.System, correlationId);

                    // A service created without a direction in the binding gets Unknown.
                    Direction direction = Direction.Unknown;
                    if (bindService.Direction.HasValue)
                    {
                        direction = (Direction)bindService.Direction.Value;
                    }

                    service = ServiceManager.Save(new Service
                        {
                            Name = bindService.Name,
                            Direction = direction,
                            Description = "Auto created from event logging, change the name may result in a new Service",
                            WebSite = "",
                            Integrations = integrations,
                            System = system,
                        }, correlationId);
                }
            }
            return service;
        }


        /// <summary>
        /// Resolves a system by name, creating it only when system creation is enabled. Returns
        /// null for a missing or blank name, or when the system is unknown and creation is off.
        /// </summary>
        private CYNOVIK.Libraries.Model.Config.System CreateSystemIfNotExists(BindSystem bindSystem, SequentialGuid correlationId)
        {
            CYNOVIK.Libraries.Model.Config.System system = null;

            if (bindSystem != null && !string.IsNullOrWhiteSpace(bindSystem.Name))
            {
                system = SystemManager.GetByName(bindSystem.Name);

                if (system == null && BindingOperationsOnSystems.Create)
                {
                    system = SystemManager.Save(new CYNOVIK.Libraries.Model.Config.System
                        {
                            Name = bindSystem.Name,
                            Description = "Auto created from event logging, change the name may result in a new System",
                            WebSite = "",
                        }, correlationId);
                }
            }
            return system;
        }

        /// <summary>
        /// Builds a transport contract with exactly one message type and one endpoint taken from
        /// the event. Its name matches the one CreateOrUpdateTransportContract searches for, so
        /// later events find and extend it.
        /// </summary>
        private static TransportContract CreateTransportContract(RepositoryBinding repositoryBinding, EventToProcess messageToProcess, int messageTypeId)
        {
            return new TransportContract
            {
                Name = repositoryBinding.Name ?? "Auto Created",
                MessageTypes = new List<MessageType>
                                              {
                                                  new MessageType {MessageTypeId = messageTypeId}
                                              },
                EndPoints = new List<EndPoint>
                                            {
                                                new EndPoint { EndPointId = messageToProcess.EndPointId }
                                            }
            };
        }
    }
}
