/*
 * Keeps the mod's global state in static fields: config entries, their Active working values, a
 * logger, and server and admin checks. The mod folder path under the BepInEx config directory is
 * built and created on first access, then cached.
 */
using BepInEx;
using BepInEx.Configuration;
using System.IO;

namespace OneMapToRuleThemAll
{
    public static class ModSettings
    {
        static string _modFolder;
        public static string ModFolder
        {
            get
            {
                // The path is built once; Directory.CreateDirectory does nothing if the folder
                // exists, and later reads return the cached string.
                if (_modFolder == null)
                {
                    _modFolder = Path.Combine(Paths.ConfigPath, "OneMapToRuleThemAll");
                    Directory.CreateDirectory(_modFolder);
                }
                return _modFolder;
            }
        }
        public static ConfigEntry<bool> ResetToDefaults;
        public static ConfigEntry<bool> ClientResetToDefaults;
        public static ConfigEntry<bool> ShowOtherPlayerPins;
        public static ConfigEntry<bool> ClientDiscoveryEnabled;
        public static ConfigEntry<bool> ClientRadarEnabled;
        public static ConfigEntry<float> ExploreFlushInterval;
        public static ConfigEntry<float> UpdateThrottleInterval;
        public static ConfigEntry<float> DiscoveryIconInterval;
        public static ConfigEntry<float> QuantityRecountInterval;
        public static ConfigEntry<float> IconPrewarmBudget;
        public static ConfigEntry<float> IconPrewarmSettleSeconds;
        public static ConfigEntry<int>   IconPrewarmAttempts;    // total pre-warm passes
        /// <summary>
        /// These plain floats start with their own defaults and are separate from the ConfigEntry
        /// values above.
        /// </summary>
        public static float ActiveExploreFlushInterval = 1f;
        public static float ActiveUpdateThrottleInterval = 0.25f;
        public static float ActiveDiscoveryIconInterval = 0.05f;
        public static float ActiveQuantityRecountInterval = 10f;

        public static BepInEx.Logging.ManualLogSource Log;

        public static bool IsServer()     => ZNetProxy.IsServer(ZNetProxy.ZNetInstance);

        public static bool LocalPlayerIsAdmin = false;
        /// <summary>
        /// A server always counts as admin; otherwise LocalPlayerIsAdmin, initially false, decides.
        /// </summary>
        public static bool IsAdmin() => IsServer() || LocalPlayerIsAdmin;

        public static bool ModActive = true;
    }
}
