/*
 * Enables or disables BizTalk receive locations, sets send port and send port group status, and
 * builds detail responses for resources chosen by category. The action methods open a
 * BtsCatalogExplorer on the configured connection string and change one artifact. They save,
 * pause, refresh and read the artifact back to confirm the new state. Details validates its
 * arguments first. It then either hands off to HostHelper or HealthCheckHelper or fills a shared
 * property list in place, and returns the collection under a named template. Exceptions raised
 * inside its switch become a 500 response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALRITO.Libraries.Api;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Service;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.ServiceApi.Models;
using CYNOVIK.MonitorAgent.BizTalk.DAL.Metrics;
using CYNOVIK.MonitorAgent.BizTalk.Helpers;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using CYNOVIK.MonitorAgent.BizTalk.Models.Database;
using Microsoft.BizTalk.ExplorerOM;


namespace CYNOVIK.MonitorAgent.BizTalk
{
	public partial class ServiceApi : CYNOVIK.Libraries.ServiceApi.ServiceApiBase, CYNOVIK.MonitorAgent.BizTalk.Contracts.EvsaVelTalkContract
	{
		#region Actions

        /// <summary>
        /// Walks every receive port of the named application looking for a receive location called
        /// resourceName whose Enable differs from the requested value. On the first such match it
        /// applies the change and returns whether the stored value confirms it. It returns false
        /// when the application has no receive ports or no matching location exists. It also
        /// returns false when the only matching locations already have the requested Enable value,
        /// so "already in that state" is reported as false rather than true.
        /// </summary>
        private bool ReceiveLocationsExecute(string resourceName, string categoryName, string applicationName, bool enable)
        {
            BtsCatalogExplorer explorer = new BtsCatalogExplorer();
            explorer.ConnectionString = _settings.ConnectionString;
        
			// btsCatalog and explorer are the same object; the using block disposes the catalog
			// connection when the method returns from any branch.
			using (var btsCatalog = explorer)
			{
				if (btsCatalog.Applications[applicationName].ReceivePorts == null || btsCatalog.Applications[applicationName].ReceivePorts.Count == 0) return false;
				foreach (ReceivePort rp in btsCatalog.Applications[applicationName].ReceivePorts.Cast<ReceivePort>())
				{
                    if (rp.ReceiveLocations != null && rp.ReceiveLocations.Count > 0)
					{
                        // The port name is kept so the location can be found again after Refresh
                        // reloads the catalog's collections.
                        string rpName = rp.Name;
						foreach (ReceiveLocation rl in rp.ReceiveLocations.Cast<ReceiveLocation>())
						{
                            if (rl != null && rl.Name == resourceName && rl.Enable != enable)
							{
                                rl.Enable = enable;
								// SaveChanges commits the change; the half-second pause and
								// Refresh that follow make the next lookup read the reloaded
								// catalog rather than the in-memory object just edited.
								btsCatalog.SaveChanges();                                
								System.Threading.Thread.Sleep(500);

                                btsCatalog.Refresh();

                                // Looked up again through application, port name and location name
                                // instead of reusing rl, so the check reflects what Refresh
                                // loaded.
                                ReceiveLocation changedReceiveLocation = btsCatalog.Applications[applicationName].ReceivePorts[rpName].ReceiveLocations[resourceName];
                                if (changedReceiveLocation.Enable == enable)
                                    return true;
                                return false;
							}
						}
					}
				}
			}
			return false;
		}
		/// <summary>
		/// Sets Status on a send port group when isSendPortGroup is true, otherwise on a send port.
		/// Either is looked up by name in the catalog-wide collections rather than under an
		/// application. res stays false when the artifact is not found or already has the requested
		/// status. It becomes true only when the status read back after save and refresh matches.
		/// correlationId only tags the debug log lines.
		/// </summary>
		private bool SendPortExecute(string portName, PortStatus portStatus, bool isSendPortGroup, System.Guid correlationId)
        {
            bool res = false;
            LogDebug(string.Format("CorrelationId: {0}, SendPortExecute setting {1} on port {2}",correlationId, System.Enum.GetName(typeof(Microsoft.BizTalk.ExplorerOM.PortStatus), portStatus), portName), null);

            // TransactionScopeOption.Suppress keeps the catalog calls out of any ambient
            // transaction the caller may have open.
            using (var transactionScope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Suppress))
            {
                LogDebug(string.Format("CorrelationId: {0}, Connecting to BtsCatalogExplorer", correlationId), null);
                BtsCatalogExplorer explorer = new BtsCatalogExplorer();
                explorer.ConnectionString = _settings.ConnectionString;

                using (var btsCatalog = explorer)
                {
                    LogDebug(string.Format("CorrelationId: {0}, Connected to BtsCatalogExplorer", correlationId), null);
                    if (isSendPortGroup)
                    {
                        // The group object is null-checked below before any change is made.
                        SendPortGroup sendPortGroup = btsCatalog.SendPortGroups[portName];

                        if (sendPortGroup != null && sendPortGroup.Status != portStatus)
                        {
                            sendPortGroup.Status = portStatus;
                            LogDebug(string.Format("CorrelationId: {0}, SaveChanges", correlationId), null);
                            btsCatalog.SaveChanges();
                            System.Threading.Thread.Sleep(500);
                            LogDebug(string.Format("CorrelationId: {0}, Refresh", correlationId), null);
                            btsCatalog.Refresh();

                            // Read again after Refresh so the comparison uses the reloaded catalog
                            // state.
                            SendPortGroup changedSendPortGroup = btsCatalog.SendPortGroups[portName];
                            LogDebug(string.Format("CorrelationId: {0}, Refreshed", correlationId), null);
                            if (changedSendPortGroup.Status == portStatus)
                                res = true;
                            else
                                res = false;
                        }
                    }
                    else // send port
                    {
                        SendPort sendPort = btsCatalog.SendPorts[portName];
                        if (sendPort != null && sendPort.Status != portStatus)
                        {
                            sendPort.Status = portStatus;
                            LogDebug(string.Format("CorrelationId: {0}, SaveChanges", correlationId), null);
                            btsCatalog.SaveChanges();
                            System.Threading.Thread.Sleep(500);
                            LogDebug(string.Format("CorrelationId: {0}, Refresh", correlationId), null);
                            btsCatalog.Refresh();

                            // Same confirm-after-refresh pattern as the group branch, applied to a
                            // single send port.
                            SendPort changedSendPort = btsCatalog.SendPorts[portName];
                            LogDebug(string.Format("CorrelationId: {0}, Refreshed", correlationId), null);
                            if (changedSendPort.Status == portStatus)
                                res = true;
                            else
                                res = false;
                        }
                    }
                }

                // Complete is reached only when no exception was thrown; an exception propagates
                // out of the method, since nothing here catches it.
                transactionScope.Complete();
            }
            return res;
        }
		#endregion

		#region Details

		/// <summary>
		/// Returns a detail response for one resource in one category. Results reach the response
		/// in one of two ways. Most cases build a fresh collection from a helper and return early
		/// with a category-specific template. Send Port Group, Orchestration and unmatched Health
		/// Check resources instead add PropertyObjects to the shared details list and fall through
		/// to the generic "Details" template. An unknown category yields an empty details item
		/// under that same template.
		/// </summary>
		public CYNOVIK.Libraries.Model.Api.v2.ApiCollection Details(string resourceName, string categoryName, string applicationName)
		{
            // A local copy is needed because the helpers take the settings by ref; any
            // reassignment by a helper affects only this local, not _settings.
            IServiceSettings serviceSettings = _settings;

            if (categoryName.Equals("Health Check"))
            {
                // Health checks are not tied to an application, so "-" is passed to validation in
                // place of whatever the caller sent.
                applicationName = "-";
            }

			ApiCollection errCollection = ValidateArgsAndConnection(resourceName, categoryName, applicationName);
			Collection collection;
			Details details;
			List<PropertyObject> collectionItems;
			// A non-null result from validation is an error response and is returned as is.
			if (errCollection!=null)
			{
				return errCollection;
			}

			collection = new Collection();
			collection.Items = new List<Item>();

			details = new Details();
			// collectionItems aliases details.Properties, which is already wrapped in collection,
			// so every Add below lands directly in the response.
			collectionItems = details.Properties;
			collection.Items.Add(new Item { Data = details });

			try
			{
				switch (categoryName)
				{
					// Discards the prebuilt collection and returns the HostHelper result under the
					// SendPortDetails template.
					case "Send Port":
                        {
                            HostHelper hostController = new HostHelper(ref serviceSettings);
                            collection = new Collection();
                            collection.Items = new List<Item>();
                            collection.Items.Add(new Item { Data = hostController.Action_SendPortDetails(applicationName, "Details", resourceName) });

                            collection.Template = GetTemplate("SendPortDetails");
                            return Response_Ok(collection);
                        }
					

					case "Send Port Group":
						{
							details.Name = "Send Port Group details";
							details.Description = "";
							BtsCatalogExplorer explorer = new BtsCatalogExplorer();
							explorer.ConnectionString = _settings.ConnectionString;
							using (var btsCatalog = explorer)
							{
								// Looked up under the given application, unlike SendPortExecute.
								// If the group is missing, the response carries only the name and
								// an empty description.
								SendPortGroup sendPortGroup = btsCatalog.Applications[applicationName].SendPortGroups[resourceName];
								if (sendPortGroup != null)
								{
									details.Description = sendPortGroup.Description;

									collectionItems.Add(new PropertyObject { Name = "Application", Value = sendPortGroup.Application.Name });
									collectionItems.Add(new PropertyObject { Name = "Filter", Value = sendPortGroup.Filter });
									collectionItems.Add(new PropertyObject { Name = "Description", Value = sendPortGroup.Description });
									collectionItems.Add(new PropertyObject { Name = "Status", Value = sendPortGroup.Status.ToString() });

									// get send ports
									foreach (SendPort sendPort in sendPortGroup.SendPorts)
									{
										PortHelper.GetSendPortConfiguration(sendPort, collectionItems);
									}
								}
							}
						}
						break;
					case "Orchestration":
						{
							details.Name = "Orchestration details";
							details.Description = "";
							BtsCatalogExplorer explorer = new BtsCatalogExplorer();
							explorer.ConnectionString = _settings.ConnectionString;
							using (var btsCatalog = explorer)
							{
								BtsOrchestration orchestration = btsCatalog.Applications[applicationName].Orchestrations[resourceName];
								if (orchestration != null)
								{
									collectionItems.Add(new PropertyObject { Name = "FullName", Value = orchestration.FullName });
									collectionItems.Add(new PropertyObject { Name = "Description", Value = orchestration.Description });
									// An orchestration not bound to a host reports "unbound" as
									// its HostName.
									if (orchestration.Host != null)
									{
										collectionItems.Add(new PropertyObject { Name = "HostName", Value = orchestration.Host.Name });
									}
									else
									{
										collectionItems.Add(new PropertyObject { Name = "HostName", Value = "unbound" });
									}
									collectionItems.Add(new PropertyObject { Name = "Application.Name", Value = orchestration.Application.Name });
									collectionItems.Add(new PropertyObject { Name = "AssemblyQualifiedName", Value = orchestration.AssemblyQualifiedName });
									collectionItems.Add(new PropertyObject { Name = "AutoResumeSuspendedInstances", Value = orchestration.AutoResumeSuspendedInstances.ToString() });
									collectionItems.Add(new PropertyObject { Name = "AutoSuspendRunningInstances", Value = orchestration.AutoSuspendRunningInstances.ToString() });
									collectionItems.Add(new PropertyObject { Name = "AutoTerminateInstances", Value = orchestration.AutoTerminateInstances.ToString() });

									if (orchestration.ImplementedRoles != null)
									{
										foreach (Role role in orchestration.ImplementedRoles)
										{
											collectionItems.Add(new PropertyObject { Name = "ImplementedRoles.Name", Value = role.Name });
											collectionItems.Add(new PropertyObject { Name = "ImplementedRoles.ServiceLinkType", Value = role.ServiceLinkType });
										}
									}

									if (orchestration.Ports != null)
									{
										// Each orchestration port can contribute several entries:
										// its bound send port, every member of a bound send port
										// group, and each receive location of a bound receive
										// port. Entries from different ports share one flat list,
										// so the same property names can repeat.
										foreach (OrchestrationPort port in orchestration.Ports)
										{
											if (port.SendPort != null)
												PortHelper.GetSendPortConfiguration(port.SendPort, collectionItems);
											if (port.SendPortGroup != null 
												&& port.SendPortGroup.SendPorts != null
												&& port.SendPortGroup.SendPorts.Count > 0)
											{
												foreach (SendPort sendPort in port.SendPortGroup.SendPorts)
												{
													PortHelper.GetSendPortConfiguration(sendPort, collectionItems);
												}
											}
											if (port.ReceivePort != null)
											{
												foreach (ReceiveLocation rl in port.ReceivePort.ReceiveLocations)
												{
													PortHelper.GetReceiveLocationConfiguration(rl, collectionItems); 
												}
											}
										}
									}
									collectionItems.Add(new PropertyObject { Name = "Status", Value = Enum.GetName(typeof(OrchestrationStatus), orchestration.Status) });
									collectionItems.Add(new PropertyObject { Name = "Tracking", Value = orchestration.Tracking.ToString() });
									if (orchestration.UsedRoles != null)
									{
										foreach (Role role in orchestration.UsedRoles)
										{
											collectionItems.Add(new PropertyObject { Name = "UsedRoles.Name", Value = role.Name });
											collectionItems.Add(new PropertyObject { Name = "UsedRoles.ServiceLinkType", Value = role.ServiceLinkType });
										}
									}
								}
							}
						}
						break;
					// Like Send Port, this returns the HostHelper result under its own template
					// and never reaches the generic Details template.
					case "Receive Location":
                        {
                            HostHelper hostController = new HostHelper(ref serviceSettings);
                            collection = new Collection();
                            collection.Items = new List<Item>();
                            collection.Items.Add(new Item { Data = hostController.Action_ReceiveLocationDetails(applicationName, "Details", resourceName) });

                            collection.Template = GetTemplate("ReceiveLocationDetails");
                            return Response_Ok(collection);
                        }
						

					// Host instances are looked up by resource name only; applicationName is not
					// passed to the helper.
					case "Host Instance":
                        {
                            HostHelper hostController = new HostHelper(ref serviceSettings);
                            collection = new Collection();
                            collection.Items = new List<Item>();
                            collection.Items.Add(new Item { Data = hostController.Action_HostInstanceDetails(resourceName) });

                            collection.Template = GetTemplate("HostInstanceDetails");
                            return Response_Ok(collection);
                        }
						

					// details.Name is set before the inner switch, so an unrecognized health-check
					// resource still returns a named but empty details item.
					case "Health Check":
						{
							details.Name = "Health check details";
							Helpers.HealthCheckHelper healthCheckController = new CYNOVIK.MonitorAgent.BizTalk.Helpers.HealthCheckHelper(ref serviceSettings);
							switch (resourceName)
							{
								case "Orphaned DTA Service Instances":
									details.Description = "Orphaned DTA Service Instances";
									int numberOfOrphanedInstances = healthCheckController.GetNumberOfOrphanedInstances();
									collectionItems.Add(new PropertyObject { Name = "Number of instances", Value = numberOfOrphanedInstances.ToString() });

									// Here collection is still the default one holding details, so
									// the count added above appears in the response.
									collection.Template = GetTemplate("OrphanedInstancesDetails");
									return Response_Ok(collection);

								case "Messages without ref count":
									details.Description = "Messages without ref count";
									int numberOfMessagesWithoutRefCount = healthCheckController.GetNumberOfMessagesWithoutRefCount();
									collectionItems.Add(new PropertyObject { Name = "Number of messages", Value = numberOfMessagesWithoutRefCount.ToString() });
									// Both ref-count checks share the
									// RepairRefCountForAllMessagesDetails template and differ only
									// in which count is fetched.
									collection.Template = GetTemplate("RepairRefCountForAllMessagesDetails");
									return Response_Ok(collection);

								case "Messages with negative ref count":
									details.Description = "Messages with negative ref count";
									int numberOfMessagesWithNegativeRefCount = healthCheckController.GetNumberOfMessagesWithNegativeRefCount();
									collectionItems.Add(new PropertyObject { Name = "Number of messages", Value = numberOfMessagesWithNegativeRefCount.ToString() });
									collection.Template = GetTemplate("RepairRefCountForAllMessagesDetails");
									return Response_Ok(collection);

								// Replaces the collection. If the monitor agent database is
								// disabled or cannot be reached, the response is an empty Items
								// list under the suspended-instances template.
								case "Suspended Instances":
									collection = new Collection();
									collection.Items = new List<Item>();

									if (_settings.UseMonitorAgentDatabase)
									{
										SuspendedInstancesDataAccess suspendedInstancesDb = new SuspendedInstancesDataAccess(_settings.MonitorAgentConnectionString);
										if (suspendedInstancesDb.CanConnect)
										{
											// The list holds the first day of this month and of
											// the two months before it. For a day in March that
											// gives March, February and January; in January,
											// AddMonths carries back to November and December of
											// the previous year.
											DateTime now = DateTime.Now.Date;

											List<DateTime> mp = new List<DateTime>();
											mp.Add(new DateTime(now.Year, now.Month, 1));
											mp.Add(new DateTime(now.Year, now.Month, 1).AddMonths(-1));
											mp.Add(new DateTime(now.Year, now.Month, 1).AddMonths(-2));

											var sItems = new List<object>();
											int cIf = 0;
											foreach (DateTime dt in mp)
											{
												DateTime startOf = DateTimes.StartOf(dt, DateTimes.Unit.Month);
												DateTime endOf = DateTimes.EndOf(dt, DateTimes.Unit.Month);

												List<SuspendedInstance> suspendedInstances = suspendedInstancesDb.SelectSuspendedInstancsByCreationTimeAndEndTime(4, startOf, endOf);

												// Months with no rows are skipped and neither add a
												// tab nor advance cIf.
												if (suspendedInstances.Count() == 0)
												{
													continue;
												}

												// Starting at Int32.MinValue lets the first service
												// group always become the current maximum. Because
												// the test below is strictly greater-than, a tie
												// keeps the group seen earlier.
												int pc = Int32.MinValue;
												string pcService = null;
												string pcApplication = null;

												var groupApplicationData = new List<object>();
												// Applications are visited in descending order of
												// instance count, and each becomes one entry with
												// its own graph data.
												foreach (var grpApp in suspendedInstances
												.GroupBy(si => si.Application)
												.OrderByDescending(c => c.Count()))
												{
													var graphData = new List<object>();

													// The first graph entry per application is its total
													// count, stamped with its earliest creation time.
													graphData.Add(new { Key = $"Suspended Instances", DateTime = DateTimes.ToFormatedDateTime(grpApp.Min(s => s.CreationTime), "sv-SE"), Count = grpApp.Count() });

													foreach (var grp in grpApp
														.GroupBy(si => si.ErrorCode)
														.OrderByDescending(c => c.Count()))
													{
														// One entry per error code, largest group first;
														// Value holds the error code.
														graphData.Add(new { Key = $"By error code", DateTime = DateTimes.ToFormatedDateTime(grp.Min(s => s.CreationTime), "sv-SE"), Value = grp.Key, Count = grp.Count() });
													}

													foreach (var grp in grpApp
														.GroupBy(si => new { si.ServiceType, si.ServiceName })
														.OrderByDescending(c => c.Count()))
													{
														// The count is used both for the month-wide maximum
														// tracking and for the graph entry below.
														int count = grp.Count();
														if (count > pc)
														{
															pcService = grp.Key.ServiceName;
															pcApplication = grpApp.Key;
															pc = count;
														}

														// Service types other than the three checked below
														// keep the default label and the question-mark icon.
														var serviceType = $"Unkonwn";
														var icon = $"fa-question";
														if ( grp.Key.ServiceType == CYNOVIK.MonitorAgent.BizTalk.Models.Database.SuspendedInstanceServiceType.SendPort)
														{
															serviceType = $"Send Port";
															icon = $"fa-sign-out";
														}
														else if (grp.Key.ServiceType == CYNOVIK.MonitorAgent.BizTalk.Models.Database.SuspendedInstanceServiceType.ReceivePort)
														{
															serviceType = $"Receive Port";
															icon = $"fa-sign-in";
														}
														else if (grp.Key.ServiceType == CYNOVIK.MonitorAgent.BizTalk.Models.Database.SuspendedInstanceServiceType.Orchestration)
														{
															serviceType = $"Orchestration";
															icon = $"fa-sitemap";
														}

														graphData.Add(new
														{
															Key = $"By service",
															DateTime = DateTimes.ToFormatedDateTime(grp.Min(s => s.CreationTime), "sv-SE"),
															Value = $"{grp.Key.ServiceName}",
															Type = serviceType,
															Icon = icon,
															Count = count
														});
													}

													groupApplicationData.Add(new { ApplicationName = grpApp.Key, GraphData = graphData });
												}



												// The earlier empty-list check guarantees at least
												// one row, so Take(1).Single() returns the
												// earliest-created instance.
												SuspendedInstance firstSuspendedInstance = suspendedInstances.OrderBy(s => s.CreationTime).Take(1).Single();

												// cIf++ == 0 marks only the first month that has
												// data as active. The tab id joins year and month
												// without padding, so month 3 of year Y gives TabY3
												// and month 11 gives TabY11.
												var item = new
												{
													TabActive = cIf++ == 0 ? "active" : "",
													GraphYearTab = $"Tab{startOf.Year}{startOf.Month}",
													NestDataOfphpGraphs = $"{DateTimes.ToFormatedShortDate(startOf, "sv-SE")} - {DateTimes.ToFormatedShortDate(endOf, "sv-SE")}",
													GroupApplicationData = groupApplicationData,
													CountInstanceForSelectedTime = suspendedInstances.Count(),
													DateTimeFirstInstance = DateTimes.ToFormatedDateTime(firstSuspendedInstance.CreationTime, "sv-SE"),
													ApplicationName = firstSuspendedInstance.Application,
													ServiceName = pcService,
													ServiceType = pcApplication,
													ServiceMax = pc
												};

												sItems.Add(item);

											}

											// All monthly items are wrapped in a single Item whose
											// GraphData lists them in order from the current month
											// backwards.
											collection.Items.Add(new Item
											{
												Data = new
												{
													Title = "Suspended Instances",
													GraphData = sItems
												}
											});



										}
									}
									collection.Template = GetTemplate("HealthCheck_SuspendedInstances_Details");
									return Response_Ok(collection);
								    
									

								// An unrecognized health-check resource breaks out to the generic
								// Details response.
								default:
									break;
							}
						}
						break;
					default:
						break;
				}
			}
			catch (Exception exception)
			{
				// Covers failures inside the switch only. Category and application are
				// null-coalesced for the log text. The message object serves only to build the
				// text passed to the 500 response.
				ExecutedActionMessage executedActionMessage = new ExecutedActionMessage();
				LogError(string.Format("Failed to retrieve details Resource: {0}, Category: {1} Application: {2}", resourceName, (categoryName ?? ""), (applicationName ?? "")), exception);
				executedActionMessage.Message = string.Format("Failed to retrieve details for resource '{0}'.\r\n{1}", resourceName, exception.Message);
				executedActionMessage.StatusOk = false;
				return Response_InternalServerError("500", "Exception", executedActionMessage.Message, null);
			}

			// Reached by Send Port Group, Orchestration, unmatched Health Check resources and
			// unknown categories, all of which return the default collection holding details.
			collection.Template = GetTemplate("Details");
			return Response_Ok(collection);
		}

        

		#endregion
	}
}
