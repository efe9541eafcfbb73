using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace VALRITO.Libraries.Common.Assemblies
{
    /// <summary>
    /// Loads plugins from a folder.
    /// </summary>
    public static class Plugins
    {
        /// <summary>
        /// Creates one instance of every public, concrete class implementing T in the folder's
        /// files matching the pattern. A file or type that fails to load or construct is skipped
        /// and reported in notLoaded, so one bad plugin does not stop the others.
        /// </summary>
        public static List<T> GetPluginsSafe<T>(string folder, out List<PluginLoadingError> notLoaded, string searchPattern = "*.dll")
        {
            var plugins = new List<T>();
            notLoaded = new List<PluginLoadingError>();
            foreach (string file in Directory.GetFiles(folder, searchPattern))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(file).GetTypes();
                }
                catch (Exception ex)
                {
                    notLoaded.Add(new PluginLoadingError { Filename = file, Exception = ex });
                    continue;
                }

                foreach (Type type in types.Where(t => t.IsClass && t.IsPublic && !t.IsAbstract && typeof(T).IsAssignableFrom(t)))
                {
                    try
                    {
                        plugins.Add((T)Activator.CreateInstance(type));
                    }
                    catch (Exception ex)
                    {
                        notLoaded.Add(new PluginLoadingError { Filename = file, Instance = type.FullName, Exception = ex });
                    }
                }
            }
            return plugins;
        }
    }
}
