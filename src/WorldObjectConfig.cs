using System;
using System.Collections.Generic;
using System.Linq;

namespace OneMapToRuleThemAll
{
    /// <summary>
    /// The tracked objects. The hardcoded model below is what ObjectCatalog.GenerateFromCurrentModel
    /// turns into a catalog; the live keyword lists and sets start as the model and are replaced by
    /// the catalog's rows in ApplyCatalogKeywords. Whether a tracked keyword is shown comes from the
    /// per-object toggles in CatalogConfig.
    /// </summary>
    public static class WorldObjectConfig
    {
        public enum RadarCategory
        {
            Pickable,
            Ore,
            Location,
            Creature,
            Other
        }

        // ---------------- the hardcoded model ----------------

        // Pickables per biome. A keyword only in RadarKeywords is radar-only: it never gets a
        // discovery pin.
        public static readonly List<PickableCategory> PickableCategories = new List<PickableCategory>
        {
            Pickables("Meadows", new[] { "Raspberry", "Mushroom" }, new[] { "Dandelion", "Flint" }),
            Pickables("BlackForest", new[] { "Blueberry", "MushroomYellow", "Thistle", "Carrot", "SeedCarrot", "SurtlingCore" }),
            Pickables("Swamp", new[] { "Turnip", "SeedTurnip" }),
            Pickables("Mountain", new[] { "Onion", "SeedOnion", "MountainCaveObsidian", "Crystal" }),
            Pickables("Plains", new[] { "Cloudberry", "Barley", "Flax", "Totem" }),
            Pickables("Mistlands", new[] { "JotunPuff", "Magecap", "BlackCore" }),
            Pickables("Ocean", new[] { "Chitin" }),
            Pickables("General", new[] { "MushroomBlue" }),
        };

        private static readonly Dictionary<string, string> PickableNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Raspberry", "Raspberry bush" }, { "Blueberry", "Blueberry bush" }, { "Cloudberry", "Cloudberry bush" },
            { "MushroomYellow", "Yellow mushroom" }, { "MushroomBlue", "Blue mushroom" }, { "SeedCarrot", "Carrot seeds" },
            { "SeedTurnip", "Turnip seeds" }, { "SeedOnion", "Onion seeds" }, { "MountainCaveObsidian", "Cave obsidian" },
            { "SurtlingCore", "Surtling core" }, { "BlackCore", "Black core" }, { "JotunPuff", "Jotun puff" },
            { "Totem", "Fuling totem" }
        };

        // Specific keywords come before the shorter ones they contain, for substring matching.
        public static readonly string[] DefaultOreKeywords =
        {
            "Copper", "Tin", "Iron", "Silver", "Obsidian", "Meteorite", "Flametal", "LeviathanLava",
            "GiantBrain", "GiantSkull", "GiantRibs", "GiantArm", "YggdrasilRoot", "Stone"
        };

        // Stone is everywhere: radar only, never pinned.
        private static readonly string[] RadarOnlyOres = { "Stone" };

        private static readonly Dictionary<string, string> OreNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Copper", "Copper deposit" }, { "Tin", "Tin deposit" }, { "Silver", "Silver vein" },
            { "Obsidian", "Obsidian deposit" }, { "Flametal", "Flametal deposit" },
            { "LeviathanLava", "Lava leviathan" }, { "GiantBrain", "Giant brain" }, { "GiantSkull", "Giant skull" },
            { "GiantRibs", "Giant ribs" }, { "GiantArm", "Giant arm" }, { "YggdrasilRoot", "Ancient root" }
        };

        public static readonly string[] DefaultLocationKeywords =
        {
            "Eikthyr", "Hildir", "Runestone", "Beehive", "GDKing", "TrollCave", "Vendor", "Bonemass",
            "SunkenCrypt", "Crypt", "MudPile", "BogWitch", "DragonQueen", "MountainCave", "DrakeNest",
            "FrostCave", "GoblinKing", "TarPit", "Henge", "GoblinCamp", "WoodFarm", "ShipWreck",
            "SeekerQueen", "DvergrTown", "Fader"
        };

        private static readonly Dictionary<string, string> LocationNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Hildir", "Hildir's camp" }, { "GDKing", "The Elder's altar" }, { "TrollCave", "Troll cave" },
            { "Vendor", "Trader" }, { "SunkenCrypt", "Sunken crypt" }, { "Crypt", "Burial chamber" },
            { "MudPile", "Mud pile" }, { "BogWitch", "Bog witch" }, { "MountainCave", "Mountain cave" },
            { "DrakeNest", "Drake nest" }, { "FrostCave", "Frost cave" }, { "TarPit", "Tar pit" },
            { "GoblinCamp", "Fuling village" }, { "WoodFarm", "Wood farm" }, { "ShipWreck", "Shipwreck" },
            { "DvergrTown", "Dvergr town" }
        };

        // Creatures per source category: (keyword, display, icon item), the order ObjectCatalog reads.
        public static readonly List<BiomeCreatureCategory> BiomeCreatureCategories = new List<BiomeCreatureCategory>
        {
            Creatures("Meadows", ("Boar", "Boar", "TrophyBoar"), ("Deer", "Deer", "TrophyDeer"), ("Neck", "Neck", "TrophyNeck"),
                ("Eikthyr", "Eikthyr", "TrophyEikthyr"), ("Chicken", "Chicken", ""), ("Hen", "Hen", "")),
            Creatures("BlackForest", ("Greydwarf_Shaman", "Greydwarf shaman", "TrophyGreydwarfShaman"),
                ("Greydwarf", "Greydwarf", "TrophyGreydwarf"), ("Troll", "Troll", "TrophyFrostTroll"),
                ("TheElder", "The Elder", "TrophyTheElder"), ("SkeletonHildir", "Brenna", "")),
            Creatures("Swamp", ("Draugr", "Draugr", "TrophyDraugr"), ("Blob", "Blob", "TrophyBlob"),
                ("Wraith", "Wraith", "TrophyWraith"), ("Bonemass", "Bonemass", "TrophyBonemass")),
            Creatures("Mountain", ("Wolf", "Wolf", "TrophyWolf"), ("Fenring", "Fenring", "TrophyFenring"),
                ("DragonQueen", "Moder", "TrophyDragonQueen"), ("Cultist_Hildir", "Geirrhafa", "")),
            Creatures("Plains", ("Lox", "Lox", "TrophyLox"), ("Deathsquito", "Deathsquito", "TrophyDeathsquito"),
                ("GoblinBruteBros", "Brute brothers", ""), ("GoblinKing", "Yagluth", "TrophyGoblinKing")),
            Creatures("Mistlands", ("Seeker", "Seeker", "TrophySeeker"), ("Gjall", "Gjall", "TrophyGjall"),
                ("SeekerQueen", "The Queen", "TrophySeekerQueen")),
            Creatures("AshLands", ("Charred_Melee_Dyrnwyn", "Lord Reto", ""), ("Charred_Melee", "Charred warrior", "TrophyCharredMelee"),
                ("Asksvin", "Asksvin", "TrophyAsksvin"), ("Fader", "Fader", "TrophyFader")),
            Creatures("Ocean", ("Serpent", "Serpent", "TrophySerpent")),
        };

        public static string PickableDisplay(string keyword)
            => PickableNames.TryGetValue(keyword, out string name) ? name : keyword;

        public static string OreDisplay(string keyword)
            => OreNames.TryGetValue(keyword, out string name) ? name : keyword;

        /// <summary>Null when the model has no display name; callers fall back to the keyword.</summary>
        public static string LocationDisplay(string keyword)
            => LocationNames.TryGetValue(keyword, out string name) ? name : null;

        // ---------------- live keyword lists and sets ----------------

        public static string[] PickablesRadar = PickableCategories.SelectMany(c => c.RadarKeywords).ToArray();
        public static string[] PickablesDiscovery = PickableCategories.SelectMany(c => c.DiscoveryKeywords).ToArray();
        public static string[] OresRadar = DefaultOreKeywords;
        public static string[] OresDiscovery = DefaultOreKeywords.Except(RadarOnlyOres).ToArray();
        public static string[] LocationsRadar = DefaultLocationKeywords;
        public static string[] LocationsDiscovery = DefaultLocationKeywords;

        /// <summary>
        /// Keywords of the model that are tracked for radar but never pinned. Catalog rows carrying
        /// one get no AutoPin toggle and stay out of the discovery set.
        /// </summary>
        public static readonly HashSet<string> RadarOnlyKeywords = new HashSet<string>(
            PickablesRadar.Except(PickablesDiscovery, StringComparer.OrdinalIgnoreCase)
                .Concat(OresRadar.Except(OresDiscovery, StringComparer.OrdinalIgnoreCase)),
            StringComparer.OrdinalIgnoreCase);

        /// <summary>Keywords that get a discovery pin: every tracked keyword but creatures and radar-only ones.</summary>
        public static HashSet<string> DiscoveryKeywordSet = new HashSet<string>(
            PickablesDiscovery.Concat(OresDiscovery).Concat(LocationsDiscovery), StringComparer.OrdinalIgnoreCase);

        /// <summary>Keywords that get a radar pin: every tracked keyword, creatures included.</summary>
        public static HashSet<string> RadarKeywordSet = new HashSet<string>(
            PickablesRadar.Concat(OresRadar).Concat(LocationsRadar)
                .Concat(BiomeCreatureCategories.SelectMany(c => c.CreatureDefinitions.Select(d => d.Item1))),
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Makes the catalog's rows the live keyword lists and sets. Creatures are radar only; Tree
        /// and Spawner rows count with the ores, as identification treats them. The identification
        /// caches hold the old sets, so they are dropped.
        /// </summary>
        public static void ApplyCatalogKeywords()
        {
            var pickR = new List<string>(); var pickD = new List<string>();
            var oreR = new List<string>(); var oreD = new List<string>();
            var locR = new List<string>(); var locD = new List<string>();
            var discovery = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var radar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var e in ObjectCatalog.Load())
            {
                string type = e.Type ?? "";
                if (string.IsNullOrEmpty(e.Keyword) || !seen.Add(type + "|" + e.Keyword)) continue;
                radar.Add(e.Keyword);
                if (type.Equals("Creature", StringComparison.OrdinalIgnoreCase)) continue;
                bool pinned = !RadarOnlyKeywords.Contains(e.Keyword);
                if (pinned) discovery.Add(e.Keyword);

                if (type.Equals("Pickable", StringComparison.OrdinalIgnoreCase)) { pickR.Add(e.Keyword); if (pinned) pickD.Add(e.Keyword); }
                else if (type.Equals("Location", StringComparison.OrdinalIgnoreCase)) { locR.Add(e.Keyword); if (pinned) locD.Add(e.Keyword); }
                else if (IsOreLike(type)) { oreR.Add(e.Keyword); if (pinned) oreD.Add(e.Keyword); }
            }

            PickablesRadar = pickR.ToArray(); PickablesDiscovery = pickD.ToArray();
            OresRadar = oreR.ToArray(); OresDiscovery = oreD.ToArray();
            LocationsRadar = locR.ToArray(); LocationsDiscovery = locD.ToArray();
            DiscoveryKeywordSet = discovery;
            RadarKeywordSet = radar;
            WorldObjectIdentification.ClearIdentificationCache();
            ModSettings.Log?.LogInfo($"[WorldObjectConfig] catalog keywords: {discovery.Count} discovery, {radar.Count} radar.");
        }

        private static bool IsOreLike(string type)
            => type.Equals("Ore", StringComparison.OrdinalIgnoreCase) || type.Equals("Tree", StringComparison.OrdinalIgnoreCase)
               || type.Equals("Spawner", StringComparison.OrdinalIgnoreCase);

        // ---------------- radii and visibility ----------------

        // The detection radii are the server's auto-pin distances.
        public static float GetPickableDiscoveryRadius(string keyword) => ServerGlobalConfig.ActivePickableAutoPin;
        public static float ActiveOresDiscoveryRadius => ServerGlobalConfig.ActiveOreAutoPin;
        public static float ActiveLocationsDiscoveryRadius => ServerGlobalConfig.ActiveLocationAutoPin;

        /// <summary>The server lets this keyword be auto-pinned (the client's own toggle aside).</summary>
        public static bool ServerAllowsDiscovery(string keyword) => CatalogConfig.ServerAllowsAutoPin(keyword);

        /// <summary>Discovery pins of this keyword are shown: the server and the client both allow it.</summary>
        public static bool IsKeywordDiscoveryVisible(string keyword) => CatalogConfig.EffectiveAutoPin(keyword);

        /// <summary>Radar pins of this keyword are shown: the server and the client both allow it.</summary>
        public static bool IsKeywordRadarVisible(string keyword, bool isCreature = false) => CatalogConfig.EffectiveRadar(keyword, isCreature);

        public static RadarCategory RadarCategoryFor(string keyword)
        {
            string type = ObjectCatalog.TypeForKeyword(keyword) ?? "";
            if (type.Equals("Pickable", StringComparison.OrdinalIgnoreCase)) return RadarCategory.Pickable;
            if (type.Equals("Location", StringComparison.OrdinalIgnoreCase)) return RadarCategory.Location;
            if (type.Equals("Creature", StringComparison.OrdinalIgnoreCase)) return RadarCategory.Creature;
            if (IsOreLike(type)) return RadarCategory.Ore;
            return RadarCategory.Other;
        }

        /// <summary>
        /// Creature keyword -> item whose icon stands for it, from the catalog's creature rows. A
        /// blank Icon falls back to the keyword itself.
        /// </summary>
        public static Dictionary<string, string> GetCreatureIconMap()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in ObjectCatalog.Load())
            {
                if (string.IsNullOrEmpty(e.Keyword) || !string.Equals(e.Type, "Creature", StringComparison.OrdinalIgnoreCase)) continue;
                map[e.Keyword] = string.IsNullOrWhiteSpace(e.Icon) ? e.Keyword : e.Icon;
            }
            return map;
        }

        /// <summary>
        /// A keyword for a legacy creature row: the prefab name without "(Clone)" and trailing
        /// variation digits, so it matches every variant as a substring.
        /// </summary>
        public static string DeriveMatchKeyword(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return prefabName;
            string name = prefabName.Replace("(Clone)", "").Trim();
            string stem = name.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
            return stem.Length > 0 ? stem : name;
        }

        // ---------------- catalog edits (server) ----------------

        /// <summary>
        /// Re-reads the catalog files and makes them live: keywords, abbreviations, icons, identity
        /// overrides and toggles. Pins whose abbreviation changed are relabelled for everyone.
        /// </summary>
        public static void ReloadCatalogFromDisk()
        {
            var before = CurrentAbbreviations();
            ObjectCatalog.ClearCache();
            ApplyCatalogKeywords();
            AutoPinConfig.LoadAbbreviationsFromCatalog();
            RefreshIcons();
            ResolvedIdentity.Rebuild();
            CatalogConfig.Rebind();
            CatalogConfig.ReconcileVisibility();
            AdminCommands.RenameChangedAbbrPins(before, CurrentAbbreviations());
            ConfigApplyScheduler.Request(ConfigApplyScheduler.Work.RadarReset | ConfigApplyScheduler.Work.ReScan | ConfigApplyScheduler.Work.AppendPins);
            ModSettings.Log?.LogInfo($"[WorldObjectConfig] catalog reloaded: {ObjectCatalog.Load().Count} rows.");
        }

        /// <summary>
        /// Sets the abbreviation of the object named <paramref name="key"/> (display or keyword) in
        /// the catalog and relabels its pins. Returns null on success, otherwise the error text.
        /// The note tells when other objects share the abbreviation.
        /// </summary>
        public static string SetAbbr(string key, string abbr, out string persistNote)
        {
            persistNote = null;
            List<string> keywords = ObjectCatalog.KeywordsForName(key);
            if (keywords.Count == 0) return $"unknown catalog object '{key}'.";
            if (string.IsNullOrWhiteSpace(abbr)) return "no abbreviation given.";
            // The catalog file splits fields on '|' and cuts comments at '#'.
            if (abbr.IndexOfAny(new[] { '|', '#' }) >= 0) return $"an abbreviation cannot contain '|' or '#': '{abbr}'.";

            var before = CurrentAbbreviations();
            foreach (var e in RowsOf(keywords)) e.Abbr = abbr.Trim();
            ObjectCatalog.SaveCache();
            AutoPinConfig.LoadAbbreviationsFromCatalog();
            AdminCommands.RenameChangedAbbrPins(before, CurrentAbbreviations());

            var others = ObjectCatalog.KeywordsForAbbr(abbr).Where(k => !keywords.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList();
            if (others.Count > 0)
                persistNote = $"'{abbr.Trim()}' is also the abbreviation of {string.Join(", ", others)}; their pins keep their own object.";
            return null;
        }

        /// <summary>
        /// Sets the icon item of the object named <paramref name="key"/>; "none" clears it. Returns
        /// null on success, otherwise the error text.
        /// </summary>
        public static string SetIcon(string key, string itemId)
        {
            List<string> keywords = ObjectCatalog.KeywordsForName(key);
            if (keywords.Count == 0) return $"unknown catalog object '{key}'.";
            bool clear = string.Equals(itemId, "none", StringComparison.OrdinalIgnoreCase);
            if (!clear && !RadarIconLoader.ItemExists(itemId)) return $"unknown item '{itemId}'.";

            foreach (var e in RowsOf(keywords)) e.Icon = clear ? "" : itemId;
            ObjectCatalog.SaveCache();
            RefreshIcons();
            ConfigApplyScheduler.Request(ConfigApplyScheduler.Work.RadarReset | ConfigApplyScheduler.Work.ReScan | ConfigApplyScheduler.Work.AppendPins);
            return null;
        }

        /// <summary>
        /// Server: sends the catalog's current labels to every client by relabelling each stored
        /// discovery pin whose label no longer matches its keyword's abbreviation.
        /// </summary>
        public static void BroadcastCatalog()
        {
            if (!ModSettings.ModActive || ZNetProxy.ZNetInstance == null || !ModSettings.IsServer()) return;
            var keywords = MapStateRepository.GetPins()
                .Where(p => p.OwnerId == "auto" && !string.IsNullOrEmpty(p.Keyword))
                .Select(p => p.Keyword).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (string keyword in keywords)
                AdminCommands.RelabelPinsForKeyword(keyword);
        }

        // ---------------- helpers ----------------

        private static IEnumerable<CatalogEntry> RowsOf(List<string> keywords)
            => ObjectCatalog.Load().Where(e => keywords.Contains(e.Keyword, StringComparer.OrdinalIgnoreCase));

        private static Dictionary<string, string> CurrentAbbreviations()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in ObjectCatalog.Load())
                if (!string.IsNullOrEmpty(e.Keyword) && !map.ContainsKey(e.Keyword))
                    map[e.Keyword] = AutoPinConfig.GetAbbreviation(e.Keyword);
            return map;
        }

        private static void RefreshIcons()
        {
            RadarIconLoader.RegisterCatalogIcons();
            if (ObjectDB.instance != null) RadarIconLoader.LoadAll(ObjectDB.instance);
        }

        private static PickableCategory Pickables(string category, string[] pinned, string[] radarOnly = null)
            => new PickableCategory
            {
                CategoryName = category,
                DiscoveryKeywords = pinned,
                RadarKeywords = pinned.Concat(radarOnly ?? Array.Empty<string>()).ToArray()
            };

        private static BiomeCreatureCategory Creatures(string category, params (string, string, string)[] definitions)
            => new BiomeCreatureCategory { CategoryName = category, CreatureDefinitions = definitions.ToList() };
    }
}
