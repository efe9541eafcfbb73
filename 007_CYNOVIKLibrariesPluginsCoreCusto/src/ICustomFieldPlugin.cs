/*
 * Defines what a custom-field plugin exposes: identifying metadata, string settings with a schema,
 * and methods that return CustomValue lists, either drawn from an event message or as defaults.
 */
using CYNOVIK.Libraries.Plugins.Core.CustomFieldPlugin.Models;
using System;

using System.Collections.Generic;

namespace CYNOVIK.Libraries.Plugins.Core.CustomFieldPlugin.Interfaces {
    public interface ICustomFieldPlugin {
        Guid PluginGUID { get; }
        string Name { get; }
        string Description { get; }
        string WebSite { get; }
        string Settings { get; }
        string SettingsSchema { get; }
        string Version { get; }
        string UpdateSettings(string settings);
        /// <summary>
        /// The settings string is passed in as an argument, separate from the Settings property.
        /// </summary>
        List<CustomValue> ExtractCustomValues(CustomValue customValue, EventMessage eventMessage, string settings);
        List<CustomValue> DefaultCustomValues();
    }
}
