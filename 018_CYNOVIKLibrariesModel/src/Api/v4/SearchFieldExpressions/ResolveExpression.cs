/*
 * Request and result shapes for building and testing search field expressions against a message
 * body and a context dictionary. A resolve request can carry a text selection, given as start and
 * optional end line and character, in the body or in one context value. The results return
 * distinct values in a HashSet with a count beside them.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CYNOVIK.Libraries.Model.Api.v4.SearchFieldExpressions
{
    public class ResolveExpressions
    {
        public int SearchFieldExpressionTypeId { get; set; }

        public string CurrentExpression { get; set; }

        public byte[] Body { get; set; }
        /// <summary>
        /// Marks the part of Body that the selection refers to.
        /// </summary>
        public ResolveExpressionsInputSelection BodyInputSelection { get; set; }

        public Dictionary<string, object> Context { get; set; }
        /// <summary>
        /// Names which Context entry ContextValueInputSelection applies to.
        /// </summary>
        public string ContextKeySelected { get; set; }
        public ResolveExpressionsInputSelection ContextValueInputSelection { get; set; }
    }

    public class ResolveExpressionsInputSelection
    {
        public int StartLine { get; set; }
        public int StartChar { get; set; }
        /// <summary>
        /// The end position is nullable, so a selection may give only a start.
        /// </summary>
        public int? EndLine { get; set; }
        public int? EndChar { get; set; }
    }

    public class ResolveExpressionsResult
    {
        public string Expression { get; set; }

        /// <summary>
        /// A HashSet, so duplicate values collapse to one. NumberOfValues is set separately and may
        /// not equal Values.Count.
        /// </summary>
        public HashSet<string> Values { get; set; }
        public long NumberOfValues { get; set; }
    }

    public class ExpressionTestResult
    {
        public HashSet<string> Values { get; set; }
        public long NumberOfValues { get; set; }
    }

    /// <summary>
    /// Tests one expression of the given type against a body and a context dictionary; no selection
    /// is involved.
    /// </summary>
    public class ExpressionTest
    {
        public int SearchFieldExpressionTypeId { get; set; }
        public string Expression { get; set; }
        public byte[] Body { get; set; }
        public Dictionary<string, object> Context { get; set; }
    }

}
