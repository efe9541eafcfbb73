/*
 * Builds a fixed catalogue of two POST actions, each with a hard-coded Guid and one parameter
 * field that describes the payload a caller must send. The first action tests a search field
 * expression and the second reindexes message types. Each call creates a new list, in that order,
 * so a caller may change the returned list without affecting later calls.
 */
using System.Collections.Generic;
using System;
using VALRITO.Models.Generic.Mustache.Actions;
using VALRITO.Models.Generic.Mustache.Fields;
using Action = VALRITO.Models.Generic.Mustache.Actions.Action;

namespace Gallerel.Service.LoggingService.Helpers
{
    public class ActionsHelper
    {
        public static List<Action> GetActions()
        {
            List<Action> list = new List<Action>();

            // The ActionId is a literal Guid rather than a generated one, so every call returns
            // the same identity for this action.
            Action searchFieldExpressionTest = new Action()
            {
                ActionId = new Guid("3ec29828-d00d-422d-87cf-42f2cfe21b2e"),
                Name = "SearchFieldExpressionTest",
                DisplayName = "Search Field Expression Test",
                Description = "Test a search field expression and returns the values if any matches",
                Method = "POST",
                Fields = new List<Field>()
                {
                    new Field()
                    {
                        Name = "expressionTest",
                        FieldType = FieldType.Parameter,
                        Description = "expressionTest should be an SearchFieldExpressionTest object",
                    }
                }
            };

            list.Add(searchFieldExpressionTest);

            Action Reindex = new Action()
            {
                ActionId = new Guid("c8a37006-fbd3-4f48-a1ff-58ffe34a7987"),
                Name = "Reindex",
                DisplayName = "Reindex Message Types",
                Description = "Reindexes Message Types",
                Method = "POST",
                Fields = new List<Field>()
                {
                    new Field()
                    {
                        // The field description names the type the caller is expected to send;
                        // nothing here checks that type.
                        Name = "messageTypes",
                        FieldType = FieldType.Parameter,
                        Description = "messageTypes should be an list of IM.Libraries.Model.Config.MessageType objects",
                    }
                }
            };

            list.Add(Reindex);

            return list;
        }
    }
}
