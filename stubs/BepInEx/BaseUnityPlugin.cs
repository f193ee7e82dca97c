// Stand-in for BepInEx's BaseUnityPlugin (namespace BepInEx). Plain working replacement written from src/'s use; not BepInEx's code.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        // Set up from the class's [BepInPlugin] before Awake runs, as the loader does.
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null)
                throw new InvalidOperationException("Plugin " + GetType().FullName + " has no [BepInPlugin] attribute");
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}
