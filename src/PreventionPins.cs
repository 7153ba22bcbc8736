using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace OneMapToRuleThemAll
{
    public static class PreventionPins
    {
        public static bool IsPreventionPin(SharedPin p)
        {
            // Pins owned by "auto" never count, whatever their name; a null or empty name is
            // false.
            return p != null && p.OwnerId != "auto"
                   && !string.IsNullOrEmpty(p.Name) && p.Name.StartsWith("@");
        }

        // Strips one leading '@' plus the whitespace after it from a pin name.
        public static string StripLeadingAt(string name)
        {
            // TrimStart with an empty array trims whitespace. Only one '@' is removed: "@@x"
            // becomes "@x" and "@  camp" becomes "camp". Null and empty names come back unchanged.
            var chars = new char[] { };
            return string.IsNullOrEmpty(name) || name[0] != '@'
                ? name
                : name.Substring(1).TrimStart(chars);
        }

        public static Heightmap.Biome BiomeOf(Vector3 pos)
        {
            // Returns None until the world generator exists.
            return WorldGenerator.instance == null
                ? Heightmap.Biome.None
                : WorldGenerator.instance.GetBiome(pos.x, pos.z, 0.02f, false);
        }

        // Marks the cached positions for rebuild on next use.
        public static void Invalidate() => _dirty = true;

        private static void Rebuild()
        {
            // Only positions are copied from MapStateRepository.ClientPins, so any later pin
            // change takes effect only after Invalidate.
            _positions.Clear();
            foreach (SharedPin p in MapStateRepository.ClientPins)
                if (IsPreventionPin(p))
                    _positions.Add(p.Pos);
            _dirty = false;
        }

        // Squared-distance compare on the XZ plane without sqrt, linear scan over a flat list.
        public static bool AnyWithin(Vector3 pos, float radius)
        {
            // A non-positive radius answers false without forcing a rebuild.
            if (radius <= 0f) return false;
            // The cache starts dirty, so the first query builds it.
            if (_dirty) Rebuild();
            if (_positions.Count == 0) return false;
            var r2 = radius * radius;
            for (int i = 0; i < _positions.Count; i++)
            {
                var dx = _positions[i].x - pos.x;
                var dz = _positions[i].z - pos.z;
                // The test is inclusive and ignores height. Radius 10 gives r2 100, and a pin 6
                // away along X and 8 along Z (6² + 8² = 100) counts.
                if (dx * dx + dz * dz <= r2) return true;
            }
            return false;
        }

        // Server path: read directly from the server repository.
        public static bool AnyServerWithin(Vector3 pos, float radius)
        {
            if (radius <= 0f) return false;
            // Nothing is cached here, so every call scans all pins; the boundary is inclusive, as
            // in AnyWithin.
            foreach (var p in MapStateRepository.GetPins())
                if (IsPreventionPin(p) && Utils.DistanceXZ(p.Pos, pos) <= radius)
                    return true;
            return false;
        }

        private static readonly List<Vector3> _positions = new List<Vector3>();
        private static bool _dirty = true;
    }

    // ---------- ZNet ----------
    // ZNet.Awake is patched; other ZNet methods are called through reverse patches,
    // whose bodies Harmony replaces at patch time.
    [HarmonyPatch]
    public static class ZNetProxy
    {
        /// <summary>
        /// Set by the Awake postfix and null until a ZNet has awoken.
        /// </summary>
        public static ZNet ZNetInstance;


        [HarmonyReversePatch]
        [HarmonyPatch(typeof(ZNet), "IsServer")]
        public static bool IsServer(ZNet instance) => default;


        [HarmonyReversePatch]
        [HarmonyPatch(typeof(ZNet), "IsDedicated")]
        public static bool IsDedicated(ZNet instance) => default;


        [HarmonyReversePatch]
        [HarmonyPatch(typeof(ZNet), "GetServerRPC")]
        public static ZRpc GetServerRPC(ZNet instance) => default;


        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class ZNetAwake
        {
            private static void Postfix(ZNet __instance)
            {
                // Overwritten on every Awake, so this tracks the latest ZNet. The pin send below
                // happens only if the minimap woke first.
                ZNetInstance = __instance;
                ModSettings.ModActive = true;

                // On the server, once the minimap exists, send the pins out.
                if (MinimapProxy.Instance != null && IsServer(__instance))
                    MapPinSynchronizer.SendPinsToClient(null);
            }
        }
    }

    // ---------- Minimap ----------
    // Reverse-patch bodies are replaced by Harmony at patch time.
    [HarmonyPatch]
    public static class MinimapProxy
    {
        /// <summary>
        /// Set by the Awake postfix and null until a Minimap has awoken.
        /// </summary>
        public static Minimap Instance;

        // Minimap's private "m_fogTexture" field, captured on Awake.
        public static Texture2D FogTexture;


        [HarmonyReversePatch]
        [HarmonyPatch(typeof(Minimap), "Explore", typeof(int), typeof(int))]
        public static bool Explore(Minimap instance, int x, int y) => default;


        [HarmonyReversePatch]
        [HarmonyPatch(typeof(Minimap), "AddPin", typeof(Vector3), typeof(Minimap.PinType), typeof(string), typeof(bool), typeof(bool),
            typeof(long), typeof(Splatform.PlatformUserID))]
        public static Minimap.PinData AddPin(Minimap instance, Vector3 pos, Minimap.PinType type, string name, bool save, bool isChecked, long owner,
            Splatform.PlatformUserID author) => default;


        [HarmonyReversePatch]
        [HarmonyPatch(typeof(Minimap), "RemovePin", typeof(Minimap.PinData))]
        public static void RemovePin(Minimap instance, Minimap.PinData pin)
        {
        }

        [HarmonyPatch(typeof(Minimap), "Awake")]
        private static class MinimapAwake
        {
            private static void Postfix(Minimap __instance)
            {
                Instance = __instance;
                // Null unless the field holds a Texture2D.
                FogTexture = Traverse.Create(__instance).Field("m_fogTexture").GetValue() as Texture2D;

                // On the server whose ZNet woke first, send the pins out (the ZNet.Awake postfix
                // does it when the minimap woke first). A profile with a saved map for this world
                // gets them from the SetMapData postfix instead.
                if (ZNetProxy.ZNetInstance != null && ZNetProxy.IsServer(ZNetProxy.ZNetInstance)
                    && (Game.instance == null || Game.instance.GetPlayerProfile().GetMapData() == null))
                    MapPinSynchronizer.SendPinsToClient(null);
            }
        }
    }

    // ------------------ RADAR CONFIG ------------------

    public static class RadarConfig
    {
        // Client-side radar pin text toggles and cluster radius.
        public static BepInEx.Configuration.ConfigEntry<bool> PinText;
        public static BepInEx.Configuration.ConfigEntry<bool> HideTextIfIcon;
        public static BepInEx.Configuration.ConfigEntry<bool> HideCountIfIcon;

        public static BepInEx.Configuration.ConfigEntry<float> ClusterRadius;

        // Active runtime copies refreshed on reload; hot paths use these instead of `.Value`.
        public static bool ActivePinText;
        public static bool ActiveHideTextIfIcon;
        public static bool ActiveHideCountIfIcon;
        public static float ActiveClusterRadius;

        // Radar is enabled by the server's setting.
        public static bool ActiveEnabled => ServerGlobalConfig.ActiveRadar;

        /// <summary>
        /// Must run before WireEvents, because Reload reads every entry's Value.
        /// </summary>
        public static void BindClientEntry(BepInEx.Configuration.ConfigFile clientConfig)
        {
            PinText = clientConfig.Bind("Client", "RadarPinText", true,
                "Master switch for text on radar pins. When false, no abbreviation or count is shown regardless of the two RadarHide* settings below.");
            HideTextIfIcon = clientConfig.Bind("Client", "RadarHideTextIfIcon", true,
                "Hide the abbreviation on radar pins that show a real item sprite, leaving just the count. " +
                "Applies ONLY to pins that actually have a sprite: a pin with no sprite renders as a plain dot, " +
                "so it always keeps its abbreviation and count rather than becoming unidentifiable. " +
                "Requires RadarPinText. Client-side.");
            HideCountIfIcon = clientConfig.Bind("Client", "RadarHideCountIfIcon", true,
                "Hide the object count on radar pins that show a real item sprite. Same sprite-only " +
                "condition as RadarHideTextIfIcon. Set both to true for icon-only radar pins. " +
                "Requires RadarPinText. Client-side.");
            ClusterRadius = clientConfig.Bind("Client", "RadarClusterRadius", 24f,
                "Radius in meters within which nearby radar pins of the same type merge into a single " +
                "pin with a count label. Applies to ALL radar objects (creatures, pickables, ores, locations). " +
                "Set to 0 for one pin per object (no clustering). Range: 0–150. Client-side.");
        }

        public static void WireEvents(BepInEx.Configuration.ConfigFile config)
        {
            config.SettingChanged += (_, e) =>
            {
                // The text toggles only need labels redrawn, while a radius change regroups pins
                // and resets the whole radar. Other settings in the file are ignored.
                if (e.ChangedSetting == PinText || e.ChangedSetting == HideTextIfIcon
                    || e.ChangedSetting == HideCountIfIcon)
                {
                    Reload();
                    RadarClusterManager.RefreshAllLabels();
                }
                else if (e.ChangedSetting == ClusterRadius)
                {
                    Reload();
                    ConfigApplyScheduler.Request(ConfigApplyScheduler.Work.RadarReset);
                }
            };

            // Seeds the active copies once, before any change arrives.
            Reload();
        }

        // Clamps the cluster radius to 0–150 and refreshes the active copies.
        public static void Reload()
        {
            // Writing the clamped value back corrects the stored setting too: 200 becomes 150 and
            // -5 becomes 0, where 0 means no clustering.
            if (ClusterRadius.Value < 0f) ClusterRadius.Value = 0f;
            if (ClusterRadius.Value > 150f) ClusterRadius.Value = 150f;
            ActiveClusterRadius = ClusterRadius.Value;

            ActivePinText = PinText.Value;
            ActiveHideTextIfIcon = HideTextIfIcon.Value;
            ActiveHideCountIfIcon = HideCountIfIcon.Value;
        }

        // Reloads config, then clears clusters.
        public static void ResetToLocalConfig()
        {
            Reload();
            RadarClusterManager.ClearAndReset();
        }

        // Active only when the server enables the radar and the client toggle is on.
        public static bool ClientActive => ServerGlobalConfig.ActiveRadar
                                         && ModSettings.ClientRadarEnabled != null
                                         && ModSettings.ClientRadarEnabled.Value;
    }
}
