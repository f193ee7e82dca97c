using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace DSPQualitySystem
{
    /// <summary>
    /// QualityEnv: the mod's shared environment layer. Tracks the current planet
    /// (Enter/Exit) and provides once-per-key warning and info logging.
    /// </summary>
    public static class QualityEnv
    {
        // Current planet id. -1 = no current planet.
        private static int _planetId = -1;
        // Last known planet id, for logging that runs after _planetId is cleared.
        private static int _lastPlanetId = -1;

        public static int AmbientPlanetId { get { return _planetId; } }
        public static int CurrentPlanetId
        {
            get
            {
                if (_planetId > 0) return _planetId;
                if (_lastPlanetId > 0) return _lastPlanetId;
                try
                {
                    PlanetData lp = GameMain.localPlanet;
                    if (lp != null) { _lastPlanetId = lp.id; return lp.id; }
                }
                catch (Exception) { }
                return -1;
            }
        }

        /// <summary>Set the current planet from the given factory system.</summary>
        public static void Enter(FactorySystem system)
        {
            if (system == null || system.planet == null) { _planetId = -1; return; }

            _planetId = system.planet.id;
            // Keep the last known id so later logging can identify the planet.
            if (_planetId > 0) _lastPlanetId = _planetId;
        }

        /// <summary>Clear the current planet.</summary>
        public static void Exit() { _planetId = -1; }

        /// <summary>
        /// Log a warning once per key through Plugin.Log. Any failure while logging
        /// is swallowed.
        /// </summary>
        public static void WarnOnce(string key, Exception e)
        {
            try
            {
                if (!_warned.Add(key)) return;
                ManualLogSource log = Plugin.Log;
                if (log != null) log.LogWarning("[QSystem][patch] " + key + " failed: " + e);
            }
            catch (Exception) { }
        }
        public static void WarnOnce(string key, string message)
        {
            try
            {
                if (!_warned.Add(key)) return;
                ManualLogSource log = Plugin.Log;
                if (log != null) log.LogWarning("[QSystem] " + message);
            }
            catch (Exception) { }
        }

        /// <summary>Log an info-level message through Plugin.Log.</summary>
        public static void LogInfo(string message)
        {
            try
            {
                ManualLogSource log = Plugin.Log;
                if (log != null) log.LogInfo(message);
            }
            catch (Exception) { }
        }

        private static readonly HashSet<string> _warned = new HashSet<string>();
    }
}
