using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Object = UnityEngine.Object;

namespace OneMapToRuleThemAll
{
    public static class ModSettings
    {
        private static string _modFolder;

        /// <summary>
        /// Created on first access, and CreateDirectory does nothing when the folder already
        /// exists.
        /// </summary>
        public static string ModFolder
        {
            get
            {
                if (_modFolder == null)
                {
                    _modFolder = Path.Combine(Paths.ConfigPath, "OneMapToRuleThemAll");
                    Directory.CreateDirectory(_modFolder);
                }

                return _modFolder;
            }
        }

        public static bool IsServer()
        {
            return ZNetProxy.IsServer(ZNetProxy.ZNetInstance);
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
        /// <summary>
        /// Working values kept beside the config entries, and these numbers hold until something
        /// assigns them.
        /// </summary>
        public static float ActiveExploreFlushInterval = 1f;
        public static float ActiveUpdateThrottleInterval = 0.25f;
        public static float ActiveDiscoveryIconInterval = 0.05f;
        public static float ActiveQuantityRecountInterval = 10f;

        public static bool ModActive = true;

        /// <summary>
        /// Null until assigned, and callers use ?. so their messages are dropped until then.
        /// </summary>
        public static ManualLogSource Log;
    }
}
