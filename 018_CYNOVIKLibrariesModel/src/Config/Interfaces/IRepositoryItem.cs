/*
 * A repository item is a standard item with an artifact renaming, custom fields and custom meta
 * data. It reports its RepositoryTypes kind through GetItemType.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Config.Types;

namespace CYNOVIK.Libraries.Model.Config.Interfaces
{
    public interface IRepositoryItem : IStandardItem
    {
        string ArtifactRenaming { get; set; }
        List<CustomField> CustomFields { get; set; }
        List<Config.CustomMetaData> CustomMetaDatas { get; set; }

        RepositoryTypes GetItemType();
    }
}
