/*
 * Builds, on every call, a fresh list of two action descriptors, each with a fixed Guid, a name, a
 * display name, a description, the HTTP method POST and a list of typed parameter fields.
 * GetActions is static and keeps no state, so a caller can change the returned list without
 * affecting later calls.
 */
using VALRITO.Models.Generic.Mustache.Actions;
using VALRITO.Models.Generic.Mustache.Fields;
using System;
using System.Collections.Generic;
using Action = VALRITO.Models.Generic.Mustache.Actions.Action;

namespace CYNOVIK.Service.MonitoringService.Helpers
{
    public class ActionsHelper
    {
        /// <summary>
        /// Returns the actions in a fixed order: ExecuteTest first, then SyncMonitorAgent.
        /// </summary>
        public static List<Action> GetActions()
        {
            List<Action> actions = new List<Action>();

            Field field1 = new Field()
            {
                Name = "alarm",
                FieldType = FieldType.Object,
                Description = "alarm is the Alarm object"
            };

            // status is declared as an integer; its description maps codes 0 to 4, so a value of 2
            // means ERROR.
            Field field2 = new Field()
            {
                Name = "status",
                FieldType = FieldType.Integer,
                Description = "status is a int of enum MonitorStatusCode OK = 0, WARNING = 1, ERROR = 2, UNAVAILABLE = 3, CONNECTION_ERROR = 4"
            };
            // The ActionId is parsed from a constant string, so it is the same on every call and
            // every run; changing the literal gives the action a new identity.
            Action action1 = new Action()
            {
                ActionId = Guid.Parse("9598fca9-1ae5-47b1-871d-1db4dce2d910"),
                Name = "ExecuteTest",
                DisplayName = "Execute Test",
                Description = "Invoke the alarm plugin and send a test message according to the specified settings",
                Method = "POST",
                Fields = new List<Field>()
                {
                    field1,
                    field2
                }
            };

            actions.Add(action1);

            // # Next Action

            Field field4 = new Field()
            {
                Name = "monitorAgentId",
                FieldType = FieldType.Integer,
                Description = "The id of the Monitoring Agent in this action"
            };

            // The value is read as a number of seconds, per its description.
            Field field5 = new Field()
            {
                Name = "timeout",
                FieldType = FieldType.Integer,
                Description = "The number of seconds to wait for the synchronization to complete or leave it to run in the background"
            };

            Action action2 = new Action()
            {
                ActionId = Guid.Parse("5842c091-93d7-4058-8da9-39e9af3b86cc"),
                Name = "SyncMonitorAgent",
                DisplayName = "Sync Monitoring Agent",
                Description = "Synchronize the monitoring state with the Monitoring Agent and reset the interval timer.",
                Method = "POST",
                Fields = new List<Field>()
                {
                    field4,
                    field5
                }
            };

            actions.Add(action2);

            return actions;
        }
    }
}
