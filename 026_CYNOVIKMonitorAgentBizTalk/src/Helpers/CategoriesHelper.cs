/*
 * Builds the fixed list of monitoring categories for BizTalk artifacts and message-instance
 * states, each pairing an identifier from BizTalkCategories with a display name and an explanatory
 * description. CreateCategories takes one flag that picks between two shapes of the instance-state
 * section. When it is true, every state is split into separate Send Port, Receive Port and
 * Orchestration entries. When it is false, each state has a single combined entry. Both shapes
 * share the same artifact categories at the start and the same dehydrated, health check and
 * tracking categories at the end, so the list has 24 entries when the flag is true and 14 when it
 * is false.
 */
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.BizTalk.Helpers
{
    /// <summary>
    /// The categories helper
    /// </summary>
    public static class CategoriesHelper
    {
        /// <summary>
        /// Creates the categories.
        /// </summary>
        /// <returns>The categories</returns>
        public static List<Category> CreateCategories(bool suspendedInstancesByService)
        {
            // A new list is built on every call, so callers get their own copy and changes to it
            // do not affect later calls; the order of the Add calls below is the order of the
            // returned list.
            var categories = new List<Category>();

            // The first six entries cover the artifact kinds: send port, send port group, receive
            // location, orchestration, host instance and pipeline. They are added no matter what
            // the flag says, so they always hold positions 0 to 5 of the result.
            categories.Add(new Category
            {
                CategoryId = BizTalkCategories.SendPort,
                Name = "Send Port",
                Description = @"A send port is the location to which Microsoft® BizTalk® Server sends messages or from which BizTalk Server receives messages. It also provides the technology that BizTalk Server uses to implement the communication action. The name of the port uniquely identifies the location."
            });

            categories.Add(new Category
            {
                CategoryId = BizTalkCategories.SendPortGroup,
                Name = "Send Port Group",
                Description = @"A send port group is a named collection of send ports that BizTalk Server can use to send the same message to multiple destinations in one configuration."
            });

            categories.Add(new Category
            {
                CategoryId = BizTalkCategories.ReceiveLocation,
                Name = "Receive Location",
                Description = @"A receive location is defined as a specific address at which inbound documents arrive combined with a BizTalk pipeline that processes the messages received at that address. For more information, see Managing Receive Locations."
            });

            categories.Add(new Category
            {
                CategoryId = BizTalkCategories.Orchestration,
                Name = "Orchestration",
                Description = "An orchestration is designed by using Orchestration Designer and is deployed to the BizTalk group under which it appears in the Administration console"
            });

            categories.Add(new Category
            {
                CategoryId = BizTalkCategories.HostInstance,
                Name = "Host Instance",
                Description = "A host instance is the process where the message processing, receiving, and transmitting occurs. You install a host instance on each server running BizTalk Server that has one or more hosts mapped to that server."
            });

            categories.Add(new Category
            {
                CategoryId = BizTalkCategories.Pipeline,
                Name = "Pipeline",
                Description = @"Pipelines are a component of Microsoft BizTalk Server that provides an implementation of the Pipes and Filters integration pattern."
            });

            // The flag decides whether instance states are reported per service type or as one
            // group. With true, this branch adds 15 entries: resumable suspended, not-resumable
            // suspended, scheduled, active and ready-to-run, each for Send Port, Receive Port and
            // Orchestration. With false, the else branch adds five combined entries. Only one of
            // the two sets of identifiers ever appears in a single result.
            if (suspendedInstancesByService) {
                // The suspended entries come first, grouped by state across all three service
                // types: the three resumable entries, then the three not-resumable ones. After
                // them the order changes to grouping by service type, with scheduled, active and
                // ready-to-run for each type.
                categories.Add(new Category
                {
                    CategoryId = BizTalkCategories.SendPort_SuspendedInstanceResumable,
                    Name = "Suspended instance(s) (resumable) - Send Port",
                    Description = "Suspended instances can be terminated or resumed."
                });

                categories.Add(new Category
                {
                    CategoryId = BizTalkCategories.ReceivePort_SuspendedInstanceResumable,
                    Name = "Suspended instance(s) (resumable) - Receive Port",
                    Description = "Suspended instances can be terminated or resumed."
                });

                categories.Add(new Category
                {
                    CategoryId = BizTalkCategories.Orchestration_SuspendedInstanceResumable,
                    Name = "Suspended instance(s) (resumable) - Orchestration",
                    Description = "Suspended instances can be terminated or resumed."
                });

                categories.Add(new Category
                {
                    CategoryId = BizTalkCategories.SendPort_SuspendedInstanceNotResumable,
                    Name = "Suspended instance(s) (not resumable) - Send Port",
                    Description = "These instances are only used for tracing and aids the troubleshooting process. The service instance associated with the message is suspended, and cannot be resumed."
                });

                categories.Add(new Category
                {
                    CategoryId = BizTalkCategories.ReceivePort_SuspendedInstanceNotResumable,
                    Name = "Suspended instance(s) (not resumable) - Receive Port",
                    Description = "These instances are only used for tracing and aids the troubleshooting process. The service instance associated with the message is suspended, and cannot be resumed."
                });

                categories.Add(new Category
                {
                    CategoryId = BizTalkCategories.Orchestration_SuspendedInstanceNotResumable,
                    Name = "Suspended instance(s) (not resumable) - Orchestration",
                    Description = "These instances are only used for tracing and aids the troubleshooting process. The service instance associated with the message is suspended, and cannot be resumed."
                });

                // From here on the entries are grouped by service type. The send port scheduled,
                // active and ready-to-run entries come first, then the receive port triplet, then
                // the orchestration triplet. The names differ only in the suffix after the dash,
                // so a caller that tells entries apart by Name has to compare the whole string.
                categories.Add(new Category
                {
                    CategoryId = BizTalkCategories.SendPort_Scheduled,
                    Name = "Scheduled instance(s) - Send Port",
                    Description = "The message is waiting to be sent by a send port that has a service window set."
                });

                categories.Add(new Category
                {
                    CategoryId = BizTalkCategories.SendPort_Active,
                    Name = "Active instance(s) - Send Port",
                    Description = "Running instances at the time of evaluation. This value changes constantly. A high number is an indication of a large workload."
                });

                categories.Add(new Category
                {
                    CategoryId = BizTalkCategories.SendPort_ReadyToRun,
                    Name = "Ready to run instance(s) - Send Port",
                    Description = "A service instance that has been activated but has not yet started running, typically due to temporary unavailability of resources, such as a heavy processing load on the server."
                });

                // The receive port and orchestration scheduled entries reuse the send port
                // scheduled description word for word; only CategoryId and Name set them apart.
                categories.Add(new Category
                {
                    CategoryId = BizTalkCategories.ReceivePort_Scheduled,
                    Name = "Scheduled instance(s) - Receive Port",
                    Description = "The message is waiting to be sent by a send port that has a service window set."
                });

                categories.Add(new Category
                {
                    CategoryId = BizTalkCategories.ReceivePort_Active,
                    Name = "Active instance(s) - Receive Port",
                    Description = "Running instances at the time of evaluation. This value changes constantly. A high number is an indication of a large workload."
                });

                categories.Add(new Category
                {
                    CategoryId = BizTalkCategories.ReceivePort_ReadyToRun,
                    Name = "Ready to run instance(s) - Receive Port",
                    Description = "A service instance that has been activated but has not yet started running, typically due to temporary unavailability of resources, such as a heavy processing load on the server."
                });

                categories.Add(new Category
                {
                    CategoryId = BizTalkCategories.Orchestration_Scheduled,
                    Name = "Scheduled instance(s) - Orchestration",
                    Description = "The message is waiting to be sent by a send port that has a service window set."
                });

                categories.Add(new Category
                {
                    CategoryId = BizTalkCategories.Orchestration_Active,
                    Name = "Active instance(s) - Orchestration",
                    Description = "Running instances at the time of evaluation. This value changes constantly. A high number is an indication of a large workload."
                });

                categories.Add(new Category
                {
                    CategoryId = BizTalkCategories.Orchestration_ReadyToRun,
                    Name = "Ready to run instance(s) - Orchestration",
                    Description = "A service instance that has been activated but has not yet started running, typically due to temporary unavailability of resources, such as a heavy processing load on the server."
                });
            } else {
                // The combined branch uses the state identifiers without a service suffix, and the
                // names are the per-service names with the " - <service>" part dropped. The five
                // entries follow the same state order as the per-service branch: resumable
                // suspended, not-resumable suspended, scheduled, active, ready-to-run.
                categories.Add(new Category
                {
                    CategoryId = BizTalkCategories.SuspendedInstanceResumable,
                    Name = "Suspended instance(s) (resumable)",
                    Description = "Suspended instances can be terminated or resumed."
                });

                categories.Add(new Category
                {
                    CategoryId = BizTalkCategories.SuspendedInstanceNotResumable,
                    Name = "Suspended instance(s) (not resumable)",
                    Description = "These instances are only used for tracing and aids the troubleshooting process. The service instance associated with the message is suspended, and cannot be resumed."
                });

                categories.Add(new Category
                {
                    CategoryId = BizTalkCategories.Scheduled,
                    Name = "Scheduled instance(s)",
                    Description = "The message is waiting to be sent by a send port that has a service window set."
                });

                categories.Add(new Category
                {
                    CategoryId = BizTalkCategories.Active,
                    Name = "Active instance(s)",
                    Description = "Running instances at the time of evaluation. This value changes constantly. A high number is an indication of a large workload."
                });

                categories.Add(new Category
                {
                    CategoryId = BizTalkCategories.ReadyToRun,
                    Name = "Ready to run instance(s)",
                    Description = "A service instance that has been activated but has not yet started running, typically due to temporary unavailability of resources, such as a heavy processing load on the server."
                });
            }

            // Dehydrated is added after the flag branch in both cases and never has per-service
            // variants, even when the flag is true. Its name refers to orchestration instances
            // only, and it is always the third entry from the end of the list.
            categories.Add(new Category
            {
                CategoryId = BizTalkCategories.Dehydrated,
                Name = "Dehydrated orchestration instance(s)",
                Description = "The orchestration instance is idle and not in memory. Dehydrated is essentially the same state as Retrying, but it relates to an orchestration instead of to a message port. A Dehydrated orchestration typically is reactivated when it receives a message."
            });

            // Health check is a single category that covers several database-level queries
            // described in its text, rather than one entry per query. It is added whatever the
            // flag says.
            categories.Add(new Category
            {
                CategoryId = BizTalkCategories.HealthCheck,
                Name = "Health Check",
                Description = "Health Check resources are queries regarding the health of the BizTalk such as Orphaned DTA Service Instances, Messages without ref count and Messages with negative ref count."
            });

            // Tracking is always the last entry, so for the two flag values it sits at index 23 or
            // index 13.
            categories.Add(new Category
            {
                CategoryId = BizTalkCategories.Tracking,
                Name = "Tracking",
                Description = "Tracking can be enabled, disabled or listed."
            });

            // The returned list is never null or empty. Its length depends only on the flag: 6 +
            // 15 + 3 = 24 when true and 6 + 5 + 3 = 14 when false.
            return categories;
        }
    }
}
