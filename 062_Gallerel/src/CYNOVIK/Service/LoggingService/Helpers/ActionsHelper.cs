/*
 * Builds a fixed list of two POST action descriptors, one for testing a search field expression
 * and one for reindexing message types. Each has a hard-coded Guid id, a name, display text and a
 * single text field whose description names the payload it expects. GetActions creates a new list
 * and new objects on every call, so a caller can change the result without affecting later calls.
 */
using System;
using System.Collections.Generic;
using VALRITO.Models.Generic.Mustache.Actions;
using VALRITO.Models.Generic.Mustache.Fields;
using Action = VALRITO.Models.Generic.Mustache.Actions.Action;

namespace CYNOVIK.Service.LoggingService.Helpers
{
    /// <summary>
    /// Class ActionsHelper
    /// </summary>
    public class ActionsHelper
    {
        /// <summary>
        /// Gets the actions.
        /// </summary>
        /// <returns>List&lt;Action&gt;.</returns>
        public static List<Action> GetActions()
        {
            // The order items are added here is the order callers see: the expression test first,
            // then the reindex action.
            var result = new List<Action>();


            // Execute Search Field Expression
            var action = new Action()
            {
                ActionId = Guid.Parse("3ec29828-d00d-422d-87cf-42f2cfe21b2e"),
                Name = "SearchFieldExpressionTest",
                DisplayName = "Search Field Expression Test",
                Description = "Test a search field expression and returns the values if any matches",
                Method = "POST",
                Fields = new List<Field>()
                {
                    new Field()
                    {
                        // The payload is carried as one Text field, so a structured object is
                        // expected to arrive as text in this single field.
                        Name = "expressionTest",
                        FieldType = FieldType.Text,
                        Description = "expressionTest should be an SearchFieldExpressionTest object",
                    }
                }
            };

            // The action variable is reused for the second descriptor, so the first must be added
            // to the list before it is reassigned.
            result.Add(action);

            // Execute Logging Service Command
            action = new Action()
            {
                ActionId = Guid.Parse("c8a37006-fbd3-4f48-a1ff-58ffe34a7987"),
                Name = "Reindex",
                DisplayName = "Reindex Message Types",
                Description = "Reindexes Message Types",
                Method = "POST",
                Fields = new List<Field>()
                {
                    new Field()
                    {
                        // As with the first action, the whole list of message types travels in one
                        // Text field.
                        Name = "messageTypes",
                        FieldType = FieldType.Text,
                        Description = "messageTypes should be an list of IM.Libraries.Model.Config.MessageType objects",
                    }
                }
            };

            result.Add(action);

            // The list always holds exactly two actions.
            return result;
        }
    }
}
