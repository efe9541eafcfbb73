/*
 * Shared identity members for both single-value and multi-value expression types.
 */
using System;
namespace CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces
{
    public interface ISearchFieldExpressionTypeBase
    {
        Guid PluginGUID { get; }
        string Name { get; }
        string Description { get; }
        /// <summary>
        /// Settable id, which concrete classes implement as a plain property.
        /// </summary>
        int SearchFieldExpressionTypeId { get; set; }
    }
}
