using System;
namespace CYNOVIK.Libraries.Plugins.Core.CustomFieldPlugin.Interfaces
{
    /// <summary>
    /// What the host loads and registers of a custom-field plugin: its identity, settings, and the
    /// id of its registered custom field type, which the host sets.
    /// </summary>
    public interface ICustomFieldPluginBase
    {
        Guid PluginGUID { get; }
        string Name { get; }
        string Description { get; }
        string WebSite { get; }
        string Settings { get; }
        string SettingsSchema { get; }
        string Version { get; }
        int CustomFieldTypeId { get; set; }
        string UpdateSettings(string settings);
    }
}
