// Stand-in for BepInEx's Bootstrap.Chainloader (namespace BepInEx.Bootstrap). Plain working replacement; not BepInEx's code.
// LoadPlugins is the stand-in's host API: every [BepInPlugin] class in the folder's DLLs, each on its own GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static List<BaseUnityPlugin> LoadPlugins(string folder)
        {
            var plugins = new List<BaseUnityPlugin>();
            // Files are taken in ordinal name order, and within a file plugins follow type order.
            // BepInEx instead orders plugins by their BepInDependency declarations.
            foreach (string file in Directory.GetFiles(folder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(file).GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (Exception) { continue; }

                foreach (Type type in types)
                {
                    if (!type.IsClass || type.IsAbstract || !type.IsSubclassOf(typeof(BaseUnityPlugin))) continue;
                    var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                    if (meta == null) continue;
                    Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                    try
                    {
                        var go = new GameObject(meta.Name);
                        UnityEngine.Object.DontDestroyOnLoad(go);
                        plugins.Add((BaseUnityPlugin)go.AddComponent(type));
                    }
                    catch (Exception e) { Log.LogError("Error loading [" + meta.Name + "]: " + e); }
                }
            }
            return plugins;
        }
    }
}
