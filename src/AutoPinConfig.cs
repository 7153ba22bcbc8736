using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace OneMapToRuleThemAll
{
    /// <summary>
    /// Discovery pins on the client: the switches, the label text (abbreviation plus count) and
    /// icon of a pin, and the distances behind detection and clustering. The server-owned values
    /// live in ServerGlobalConfig; this class turns them into metres and labels.
    /// </summary>
    public static class AutoPinConfig
    {
        public enum AutoPinType
        {
            Pickable,
            Ore,
            Location
        }

        public static ConfigEntry<bool> DiscoveryPinText;
        public static ConfigEntry<bool> DiscoveryPinObjectIcon;

        // Detection distance of each AutoPinDistance level, in metres (Closest..Farthest).
        private static readonly float[] LevelMetres = { 6f, 12f, 20f, 40f, 64f };

        // Cluster radius of each PinDensity level, in metres (MostPins..FewestPins).
        private static readonly float[] DensityMetres = { 8f, 16f, 24f, 28f, 32f };

        // Objects this close to the player are loaded: the farthest detection distance (64 m) plus
        // the widest cluster (32 m) fit inside it, so a sweep from a fresh find sees its full count.
        private const float LoadedRadius = 96f;

        // A blank catalog Abbr falls back to this many letters and digits of the Display.
        private const int FallbackAbbrLength = 6;

        private static Dictionary<string, string> _abbrByKeyword = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, string> _keywordByAbbr = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Must run before the first map pin is drawn, because the pin code reads both entries'
        /// Value without a null check.
        /// </summary>
        public static void BindClientEntries(ConfigFile config)
        {
            DiscoveryPinText = config.Bind("Client", "DiscoveryPinText", true,
                "Show the label (abbreviation and count) on automatic discovery pins. When false they show only their icon. Client-side.");
            DiscoveryPinObjectIcon = config.Bind("Client", "DiscoveryPinObjectIcon", true,
                "Draw automatic discovery pins with the icon of the object they mark instead of the plain pin icon. Client-side.");
            // Both only change how pins are drawn, so the pins are re-added to the map.
            DiscoveryPinText.SettingChanged += (_, __) => ConfigApplyScheduler.Request(ConfigApplyScheduler.Work.AppendPins);
            DiscoveryPinObjectIcon.SettingChanged += (_, __) => ConfigApplyScheduler.Request(ConfigApplyScheduler.Work.AppendPins);
        }

        // Discovery is enabled by the server's setting.
        public static bool ActiveEnabled => ServerGlobalConfig.ActiveAutoPin;

        // Active only when the server enables discovery and the client toggle is on.
        public static bool ClientActive => ServerGlobalConfig.ActiveAutoPin
                                         && ModSettings.ClientDiscoveryEnabled != null
                                         && ModSettings.ClientDiscoveryEnabled.Value;

        // New discovery pins go to the server's store whenever the shared map is on.
        public static bool SyncsToServer => MapSyncConfig.ActiveEnabled;

        /// <summary>
        /// Session end: drop the server's values and return to the local file. The host never took
        /// server values, so it has nothing to reset.
        /// </summary>
        public static void ResetToLocalConfig()
        {
            if (!ServerGlobalConfig.UsingServerConfig) return;
            ServerGlobalConfig.ResetToLocalConfig();
        }

        // ---------------- labels ----------------

        /// <summary>Re-reads every keyword's abbreviation from the catalog; the first row of a keyword wins.</summary>
        public static void LoadAbbreviationsFromCatalog()
        {
            var byKeyword = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var byAbbr = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in ObjectCatalog.Load())
            {
                if (string.IsNullOrEmpty(e.Keyword) || byKeyword.ContainsKey(e.Keyword)) continue;
                string abbr = !string.IsNullOrWhiteSpace(e.Abbr) ? e.Abbr.Trim() : FallbackAbbr(e.Display, e.Keyword);
                byKeyword[e.Keyword] = abbr;
                // A shared abbreviation resolves to the first object that carries it.
                if (!byAbbr.ContainsKey(abbr)) byAbbr[abbr] = e.Keyword;
            }
            _abbrByKeyword = byKeyword;
            _keywordByAbbr = byAbbr;
        }

        /// <summary>The keyword's pin abbreviation; a keyword without a catalog row is its own abbreviation.</summary>
        public static string GetAbbreviation(string keyword)
        {
            if (string.IsNullOrEmpty(keyword)) return "";
            return _abbrByKeyword.TryGetValue(keyword, out string abbr) ? abbr : keyword;
        }

        /// <summary>The abbreviation a generated catalog row starts with: the display name in PascalCase.</summary>
        public static string GetSeedAbbr(string keyword, string display)
            => CatalogGenerator.PascalAbbr(string.IsNullOrEmpty(display) ? keyword : display);

        /// <summary>Abbreviation of the catalog object with this display name or keyword, or null if there is none.</summary>
        public static string TryResolveTypeAbbreviation(string catalogName)
        {
            List<string> keywords = ObjectCatalog.KeywordsForName(catalogName);
            return keywords.Count > 0 ? GetAbbreviation(keywords[0]) : null;
        }

        /// <summary>
        /// A discovery pin's label: the abbreviation, followed by the count when it stands for more
        /// than one object ("Cu" for one, "Cu 3" for three).
        /// </summary>
        public static string BuildLabel(string keyword, int count)
            => GetAbbreviation(keyword) + (count > 1 ? " " + count : "");

        /// <summary>
        /// The text a discovery pin shows on the map: none with DiscoveryPinText off. For a vanilla
        /// keyword its type's _HideLabel toggles hide the abbreviation (leaving a count above one)
        /// or the count (leaving the abbreviation).
        /// </summary>
        public static string DisplayLabel(string label, string keyword, int count)
        {
            if (!DiscoveryPinText.Value) return "";
            if (!ObjectCatalog.IsVanillaKeyword(keyword)) return label;
            string type = ObjectCatalog.TypeForKeyword(keyword);
            bool hideCount = CatalogConfig.HideAutoPinCount(type);
            if (CatalogConfig.HideAutoPinText(type)) return hideCount || count <= 1 ? "" : count.ToString();
            return hideCount ? GetAbbreviation(keyword) : label;
        }

        /// <summary>The keyword a label was built for (with or without its count), or null.</summary>
        public static string GetKeywordForLabel(string label)
        {
            if (string.IsNullOrEmpty(label)) return null;
            if (_keywordByAbbr.TryGetValue(label, out string keyword)) return keyword;
            int space = label.LastIndexOf(' ');
            if (space > 0 && space < label.Length - 1 && label.Substring(space + 1).All(char.IsDigit)
                && _keywordByAbbr.TryGetValue(label.Substring(0, space), out keyword))
                return keyword;
            return null;
        }

        /// <summary>Gives a map pin the icon of its keyword's object, when object icons are on and one is loaded.</summary>
        public static void ApplyDiscoveryIcon(Minimap.PinData pin, string keyword)
        {
            if (pin == null || !DiscoveryPinObjectIcon.Value) return;
            if (RadarIconLoader.TryGetIcon(keyword, out Sprite sprite)) pin.m_icon = sprite;
        }

        private static string FallbackAbbr(string display, string keyword)
        {
            string letters = new string((display ?? "").Where(char.IsLetterOrDigit).ToArray());
            if (letters.Length == 0) return keyword;
            return letters.Length > FallbackAbbrLength ? letters.Substring(0, FallbackAbbrLength) : letters;
        }

        // ---------------- distances ----------------

        public static float MetresFor(AutoPinDistance level) => LevelMetres[(int)level];

        /// <summary>The level whose distance is nearest to <paramref name="metres"/>; a tie goes to the nearer level.</summary>
        public static AutoPinDistance NearestDistance(float metres)
        {
            int best = 0;
            for (int i = 1; i < LevelMetres.Length; i++)
                if (Math.Abs(LevelMetres[i] - metres) < Math.Abs(LevelMetres[best] - metres)) best = i;
            return (AutoPinDistance)best;
        }

        /// <summary>Cluster radius at the active pin density; the same for every object.</summary>
        public static float ActiveQuantitySearchRadius => DensityMetres[(int)ServerGlobalConfig.ActivePinDensity];

        /// <summary>How close finds of one keyword must be to share a pin, and how far its count sweep reaches.</summary>
        public static float ClusterRadiusFor(string keyword) => ActiveQuantitySearchRadius;

        public static float ZoneLoadCeiling() => LoadedRadius;

        public static AutoPinType AutoPinTypeFor(string keyword)
        {
            string type = ObjectCatalog.TypeForKeyword(keyword) ?? "";
            if (type.Equals("Location", StringComparison.OrdinalIgnoreCase)) return AutoPinType.Location;
            // Trees and spawners are detected at the ore distance, as identification treats them.
            if (type.Equals("Ore", StringComparison.OrdinalIgnoreCase) || type.Equals("Tree", StringComparison.OrdinalIgnoreCase)
                || type.Equals("Spawner", StringComparison.OrdinalIgnoreCase)) return AutoPinType.Ore;
            return AutoPinType.Pickable;
        }

        public static string DescribeEffectiveRadii()
            => $"autoPin={ServerGlobalConfig.ActiveAutoPin} detect pickable={ServerGlobalConfig.ActivePickableAutoPin:0.#}m " +
               $"ore={ServerGlobalConfig.ActiveOreAutoPin:0.#}m location={ServerGlobalConfig.ActiveLocationAutoPin:0.#}m " +
               $"cluster={ActiveQuantitySearchRadius:0.#}m ({ServerGlobalConfig.ActivePinDensity}) " +
               $"source={(ServerGlobalConfig.UsingServerConfig ? "server" : "local")}";

        /// <summary>
        /// First keyword of the list contained in <paramref name="name"/> (ignoring case), or null.
        /// The list order decides, so a specific keyword must come before a shorter one it contains.
        /// </summary>
        public static string MatchKeyword(string name, string[] keywords)
        {
            if (string.IsNullOrEmpty(name) || keywords == null) return null;
            foreach (string keyword in keywords)
                if (!string.IsNullOrEmpty(keyword) && name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    return keyword;
            return null;
        }
    }
}
