/*
 * Contract for custom field plugins: identity, settings with schema, and methods that produce
 * custom values, either defaults or values derived from an event message and a settings string.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.Plugins.Core.CustomFieldPlugin.Models;
namespace CYNOVIK.Libraries.Plugins.Core.CustomFieldPlugin.Interfaces
{
    public interface ICustomFieldPlugin
    {
        Guid PluginGUID { get; }
        string Name { get; }
        string Description { get; }
        string WebSite { get; }
        string Settings { get; }
        string SettingsSchema { get; }
        string Version { get; }
        
        string UpdateSettings(string settings);
        List<CustomValue> ExtractCustomValues(CustomValue customValue, EventMessage eventMessage, string settings);
        List<CustomValue> DefaultCustomValues();
    }
}
