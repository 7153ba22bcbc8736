using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using UnityEngine;
using HarmonyLib;

namespace OneMapToRuleThemAll
{
    public static partial class CustomPrefabScanner
    {
        [HarmonyPatch(typeof(ZoneSystem), "Start")]
        class ZoneSystemStartHook
        {
            static void Postfix(ZoneSystem __instance)
            {
                // Prefabs own the GameObject name and need ZNetScene, which
                // is not guaranteed to be populated even at ZoneSystem.Start.
                try
                {
                    _writtenThisPass.Clear();
                    // The flag is set before the scan, so a scan that throws or finds no ZNetScene
                    // is not retried by this hook; RescanNow runs both scans regardless of the
                    // flags.
                    if (!_scanned)
                    {
                        _scanned = true;
                        ZNetScene scene = ZNetScene.instance;
                        if (scene != null)
                        {
                            try { ScanAndGenerate(scene); }
                            catch (Exception ex) { ModSettings.Log?.LogWarning($"[CustomPrefabScanner] Scan failed: {ex.Message}"); }
                        }
                    }

                    if (!_locationsScanned)
                    {
                        _locationsScanned = true;
                        try { ScanLocations(__instance); }
                        catch (Exception ex) { ModSettings.Log?.LogWarning($"[CustomPrefabScanner] Location scan failed: {ex.Message}"); }
                    }
                }
                finally
                {
                    // Partial catalogs and pins still beat none, so continue to the
                    // identity pass even when one scan throws.
                    try { ResolvedIdentity.Build(); }
                    catch (Exception ex) { ModSettings.Log?.LogWarning($"[ResolvedIdentity] build failed: {ex.Message}"); }

                    // Prewarm the icon queues while the game is on the world loading
                    // screen. Budgeted and yielding (no main-thread stall), capped in
                    // real time by both the settle window and a safety deadline so it
                    // retires for good rather than rendering forever. Catalog and
                    // server keywords are the bulk of the later pin pops but are not
                    // known at ZoneSystem.Start, so re-prime once they are.
                    try
                    {
                        // Each setting falls back to a fixed default when its config entry is null
                        // and is clamped to a range otherwise.
                        float budgetSecs = ModSettings.IconPrewarmBudget != null
                            ? Mathf.Clamp(ModSettings.IconPrewarmBudget.Value, 0f, 5f)
                            : 3f;
                        float settleSecs = ModSettings.IconPrewarmSettleSeconds != null
                            ? Mathf.Clamp(ModSettings.IconPrewarmSettleSeconds.Value, 0f, 120f)
                            : 20f;
                        int prewarmAttempts = ModSettings.IconPrewarmAttempts != null
                            ? Mathf.Clamp(ModSettings.IconPrewarmAttempts.Value, 1, 20)
                            : 5;
                        // The deadline is half the settle window but never below 5 s. A settle of
                        // 20 s gives 10 s; settle values of 0 to 10 s all give 5 s.
                        float deadline = Mathf.Max(5f, settleSecs * 0.5f);
                        IconRenderQueue.SchedulePrewarm(budgetSecs, settleSecs, prewarmAttempts, deadline);
                    }
                    catch (Exception ex) { ModSettings.Log?.LogWarning($"[IconRenderQueue] prewarm scheduling failed: {ex.Message}"); }
                }
            }
        }
        /// <summary>
        /// These static flags last for the whole process, so later world loads in the same session
        /// do not rescan through the ZoneSystem hook.
        /// </summary>
        private static bool _scanned = false;
        private static bool _locationsScanned = false;

        /// <summary>
        /// The rows each catalog file was written with in the current scan pass (prefab scan,
        /// then location scan); cleared when a pass starts.
        /// </summary>
        private static readonly Dictionary<string, List<CatalogEntry>> _writtenThisPass =
            new Dictionary<string, List<CatalogEntry>>(StringComparer.OrdinalIgnoreCase);

        private static readonly string[] SkipSuffixes = { "_frac", "_old", "_broken", "_LOD", "_sfx", "_fx", "_visual" };
        /// <summary>
        /// The bare "_" prefix skips every name that starts with an underscore.
        /// </summary>
        private static readonly string[] SkipPrefixes = { "Spawner_", "LocationProxy", "_", "Player", "fx_", "sfx_", "vfx_", "DungeonGenerator", "EventSystem", "gd_" };
        private static readonly string[] SkipContains = { "_Random", "CryptRandom", "CaveRandom", "SunkenCryptRandom", "ForestCryptRandom", "MountainCaveRandom", "DolmenTreasure" };

        // Vanilla location-prefab substrings, so the mod-location scan ignores
        // them and only picks up `Tag_FriendlyName` content from other mods.
        private static readonly string[] VanillaLocationSubstrings = { "Runestone", "Vegvisir", "Waymarker", "StartTemple", "Spawn", "TrollCave", "Crypt", "SunkenCrypt", "Grave", "Dolmen", "Ruin", "StoneTower", "StoneCircle", "Henge", "Vendor", "Hildir", "Eikthyr", "GDKing", "GoblinKing", "Bonemass", "DragonQueen", "SeekerQueen", "Fader", "Dvergr", "DvergrTown", "MountainCave", "FrostCave", "DrakeNest", "TarPit", "WoodFarm", "GoblinCamp", "ShipWreck", "ShipSetting", "SwampHut", "FireHole", "AbandonedLogCabin", "MorgenHole", "LeviathanLava", "VoltureNest", "PlaceofMystery", "CharredFortress", "CharredRuins", "CharredTower", "PutridHole", "TrainingArea", "Cultivated", "Meadows_", "BlackForest_", "Swamp_", "Mountain_", "Mountains_", "Plains_", "Mistlands_", "AshLands_", "DeepNorth_", "Ocean_", "Meteorite", "DN_" };

        /// <summary>
        /// This ignores the one-shot flags and runs both scans over the catalog files as they
        /// are now, so a removed file's content is found again. It does not reschedule icon
        /// prewarm.
        /// </summary>
        public static void RescanNow()
        {
            _writtenThisPass.Clear();
            // As in RefreshFromNewCatalogFiles, a locked-in server config is not replaced by local files.
            if (!ServerGlobalConfig.UsingServerConfig)
            {
                ObjectCatalog.ClearCache();
                WorldObjectConfig.ApplyCatalogKeywords();
            }
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                try { ScanAndGenerate(scene); }
                catch (Exception ex) { ModSettings.Log?.LogWarning($"[CustomPrefabScanner] RescanNow prefab scan failed: {ex.Message}"); }
            }

            ZoneSystem zone = ZoneSystem.instance;
            if (zone != null)
            {
                try { ScanLocations(zone); }
                catch (Exception ex) { ModSettings.Log?.LogWarning($"[CustomPrefabScanner] RescanNow location scan failed: {ex.Message}"); }
            }
        }

        private static void ScanAndGenerate(ZNetScene scene)
        {
            ModPrefabIndex.Build();
            Dictionary<string, List<(string Type, string Biome, string Keyword, string Display, string Icon, string Prefab, bool Named)>> detectedGroups =
                new Dictionary<string, List<(string, string, string, string, string, string, bool)>>(StringComparer.OrdinalIgnoreCase);

            foreach (var prefab in scene.m_prefabs)
            {
                if (prefab == null) continue;
                string name = prefab.name;
                if (ShouldSkip(name)) continue;

                string modTag = ExtractModTag(name, prefab);
                if (string.IsNullOrEmpty(modTag)) continue;

                // One engine, translated grammar: same classifier the local rescan
                // uses. Unnamed model-only mods are caught by content type, not by
                // token.
                CatalogGenerator.Classified c = CatalogGenerator.Classify(prefab);
                if (!c.Tracked) continue;
                string modelGroup = c.GroupId;
                if (string.IsNullOrEmpty(modelGroup)) continue;

                // Only groups unknown to discovery, radar and the stock baseline go on to a
                // catalog.
                if (IsGroupAlreadyTracked(modelGroup)) continue;

                string type = c.Type;
                // Display falls back to the group id and a null icon to "", so later string
                // handling never sees null.
                string display = string.IsNullOrEmpty(c.Display) ? modelGroup : c.Display;
                string icon = c.Icon ?? "";

                // Bucket by the authoring mod, but land on a real biome when we can
                // guess one — a "PlainsT1" mining nub built on a *forest* rock
                // belongs under BlackForest. Fall back to the mod header when not.
                string biome = GuessBiome(name);
                // "Modded" is the no-guess sentinel from GuessBiome; it becomes
                // "<modTag>.Fallback", so mod "Foo" gives "Foo.Fallback".
                if (biome == "Modded") biome = modTag + ".Fallback";

                if (!detectedGroups.ContainsKey(modTag))
                    detectedGroups[modTag] = new List<(string, string, string, string, string, string, bool)>();

                // Duplicate models within a mod are kept here and collapsed when the file is
                // written.
                detectedGroups[modTag].Add((type, biome, modelGroup, display, icon, name, c.Named));
            }

            // With nothing detected, no file is written and no refresh runs.
            if (detectedGroups.Count == 0) return;
            WriteDetectedGroups(detectedGroups, "entries");
        }

        // ---- Scan + Generate --------------------------------------------

        /// <summary>
        /// Emits one <c>&lt;Source&gt;.catalog.txt</c> per authoring mod and refreshes the
        /// live catalog. Shared by the zone-load and location-load scans.
        /// </summary>
        private static void WriteDetectedGroups(
            Dictionary<string, List<(string Type, string Biome, string Keyword, string Display, string Icon, string Prefab, bool Named)>> groups,
            string kind)
        {
            if (groups.Count == 0) return;

            bool wroteFile = false;
            foreach (var modGroup in groups)
            {
                string source = ResolveFileName(modGroup.Key);
                string fileName = source + ".catalog.txt";
                string catalogPath = Path.Combine(ModSettings.ModFolder, fileName);

                // An existing catalog file is never overwritten, so edits made to it survive
                // rescans, and content a mod adds later stays out of that catalog until the file
                // is removed. A file written earlier in this pass is written again with the rows
                // of this scan added, so a mod's locations join the file of its prefabs.
                _writtenThisPass.TryGetValue(catalogPath, out var earlier);
                if (earlier != null || !File.Exists(catalogPath))
                {
                    // One model often backs several prefabs (a boulder with size
                    // variants); emit the group once.
                    var entries = modGroup.Value
                        .GroupBy(t => $"{t.Type}|{t.Biome}|{t.Keyword}|{t.Display}|{t.Icon}", StringComparer.OrdinalIgnoreCase)
                        .Select(g => g.First()
                            with { Named = g.Any(x => x.Named) })
                        .OrderBy(t => t.Type)
                        .ThenBy(t => t.Keyword)
                        .Select(t => new CatalogEntry
                        {
                            Biome = t.Biome,
                            Type = t.Type,
                            Keyword = t.Keyword,
                            Display = string.IsNullOrEmpty(t.Display) ? t.Keyword : t.Display,
                            Abbr = CatalogGenerator.PascalAbbr(t.Display),
                            Icon = t.Icon ?? "",
                            Source = source,
                            DefaultOff = IsDecorative(t.Type, t.Icon, t.Named),
                        })
                        .ToList();

                    int decorativeCount = entries.Count(e => e.DefaultOff);
                    try
                    {
                        var all = earlier == null ? entries : earlier.Concat(entries).ToList();
                        File.WriteAllText(catalogPath, ObjectCatalog.Serialize(all), Encoding.UTF8);
                        _writtenThisPass[catalogPath] = all;
                        wroteFile = true;
                        ModSettings.Log?.LogInfo($"[CustomPrefabScanner] wrote catalog {fileName} ({entries.Count} {kind}: " +
                            $"{entries.Count - decorativeCount} tracked, {decorativeCount} default-off).");
                    }
                    catch (Exception ex)
                    {
                        ModSettings.Log?.LogWarning($"[CustomPrefabScanner] catalog write failed for {fileName}: {ex.Message}");
                    }
                }
            }

            // The refresh runs once, after every mod's file, and only if at least one write
            // succeeded. A failed write does not stop the other mods' files.
            if (wroteFile) RefreshFromNewCatalogFiles();
        }

        /// <summary>
        /// Only Tree and Ore can be default-off. An unnamed tree always is; a named tree or any ore
        /// is only when IsBulkYield accepts its icon.
        /// </summary>
        private static bool IsDecorative(string type, string icon, bool named)
        {
            bool tree    = string.Equals(type, "Tree", StringComparison.OrdinalIgnoreCase);
            bool ore     = string.Equals(type, "Ore",  StringComparison.OrdinalIgnoreCase);

            // Everything else keeps the tier rule.
            if (!tree && !ore) return false;

            // An UNNAMED tree is scenery; a NAMED one is real content.
            if (tree && !named) return true;

            return CatalogGenerator.IsBulkYield(icon);
        }

        // ---- Location scan ------------------------------------------------

        /// <summary>
        /// Locations behave very differently from pickables: the prefab GameObject name is
        /// the literal <c>m_prefabName</c>, while the user-facing name is stored on the
        /// <c>LocationProxy</c>.
        ///
        /// Every non-vanilla <c>ZoneLocation</c> is treated as a dungeon candidate —
        /// vanilla ones (sunken_crypt, troll_cave, crypt, huge_tree, …) are skipped — and
        /// anything the dungeon keyword set doesn't already answer gets a group of its
        /// own, so unbound dungeons are still visible to enable.
        /// </summary>
        private static void ScanLocations(ZoneSystem zone)
        {
            List<ZoneSystem.ZoneLocation> locations = zone?.m_locations;
            if (locations == null) return;

            // One group per authoring mod, like pickables: a mod's ties share its
            // header, and its one-offs each get their own.
            Dictionary<string, List<(string Type, string Biome, string Keyword, string Display, string Icon, string Prefab, bool Named)>>
                detected = new Dictionary<string, List<(string, string, string, string, string, string, bool)>>(StringComparer.OrdinalIgnoreCase);

            foreach (var location in locations)
            {
                string prefab;
                Heightmap.Biome zoneBiome;
                // A location that throws when read is skipped instead of ending the whole scan.
                try
                {
                    if (location == null || !location.m_enable) continue;
                    prefab = location.m_prefabName;
                    zoneBiome = location.m_biome;
                }
                catch { continue; }

                if (string.IsNullOrEmpty(prefab) || ShouldSkip(prefab) || IsVanillaLocation(prefab)) continue;

                // Only mod content. `Tag_FriendlyName` tells us who made it.
                string modToken = LeadingModToken(prefab);
                if (string.IsNullOrEmpty(modToken)) continue;

                // In this path LeadingModToken already succeeded, so the header is always stripped
                // before the keyword is built.
                string keyword = DeriveLocationKeyword(prefab);
                if (string.IsNullOrEmpty(keyword)) continue;

                // Already answered by the catalog or by you — leave it alone.
                if (AutoPinConfig.MatchKeyword(prefab, WorldObjectConfig.LocationsDiscovery) != null) continue;
                if (AutoPinConfig.MatchKeyword(prefab, WorldObjectConfig.LocationsRadar) != null) continue;

                string modTag = AttributeTag(modToken);
                // A zone biome with no mapped flag falls back to the mod header, for example
                // "Ab.Fallback".
                string biome = MapBiome(zoneBiome) ?? (modTag + ".Fallback");

                if (!detected.TryGetValue(modTag, out var list))
                {
                    list = new List<(string, string, string, string, string, string, bool)>();
                    detected[modTag] = list;
                }
                // Locations are deduplicated by keyword within a mod, so "Ab_Tower1" and
                // "Ab_Tower2" both give "Tower" and only the first prefab is kept.
                if (list.Any(e => string.Equals(e.Keyword, keyword, StringComparison.OrdinalIgnoreCase)))
                    continue;

                // Named is always true here, and type Location is neither Tree nor Ore, so
                // locations are never written default-off.
                list.Add(("Location", biome, keyword, keyword, "", prefab, true));
            }

            WriteDetectedGroups(detected, "locations");
        }

        private static bool IsVanillaLocation(string name)
        {
            // This is a substring match, not a prefix match, so a mod location such as
            // "Ab_RuinedHall" is also treated as vanilla and skipped.
            foreach (var s in VanillaLocationSubstrings)
                if (name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>The mod token in a location prefab name; <c>null</c> when there is
        /// no short Author_Name header at all.</summary>
        private static string LeadingModToken(string name)
        {
            int underscore = name.IndexOf('_');
            // The header must be 2 to 6 characters and all letters: "Ab_Hall" gives "Ab", while
            // "X_Hall", "A1_Hall" and "Abcdefg_Hall" give null.
            if (underscore < 2 || underscore > 6) return null;
            string head = name.Substring(0, underscore);
            return head.All(char.IsLetter) ? head : null;
        }

        /// <summary>
        /// Derives a location keyword from the mod-provided prefab name: drop the mod
        /// token, then any trailing variation digits (<c>…80</c>), and normalise the
        /// author's own separators out so the keyword is one clean word.
        /// </summary>
        internal static string DeriveLocationKeyword(string name)
        {
            string rest = name;

            // If there is no valid header, the whole name is used as the keyword base.
            string token = LeadingModToken(rest);
            if (token != null) rest = rest.Substring(token.Length + 1);

            // Only trailing digits are trimmed, and a name made only of digits ends as null. For
            // example, "Ab_old_tower80" becomes "old_tower", then "OldTower".
            rest = rest.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');

            // Some authors escape spaces as `_` inside the name, so those become
            // camel case; the separator between the header and the name was
            // already consumed above, so nothing real is lost.
            rest = string.Concat(rest.Split('_').Select(part =>
                part.Length == 0 ? "" : char.ToUpper(part[0]) + part.Substring(1)));

            return rest.Length == 0 ? null : rest;
        }

        /// <summary>Groups all of a mod's locations under one header, like its pickables.</summary>
        private static string AttributeTag(string token)
        {
            if (string.IsNullOrEmpty(token)) return "ModLocations";

            // The first plugin in PluginInfos enumeration order whose lowercased GUID or
            // space-stripped name contains the token wins. With no match, the raw token becomes
            // the header.
            foreach (var kvp in global::BepInEx.Bootstrap.Chainloader.PluginInfos)
            {
                string guid = kvp.Value.Metadata.GUID.ToLower();
                string pluginName = kvp.Value.Metadata.Name.ToLower().Replace(" ", "");
                if (guid.Contains(token.ToLower()) || pluginName.Contains(token.ToLower()))
                    return SanitizeName(kvp.Value.Metadata.Name);
            }
            return token;
        }

        // ---- Stock vs modded detection -----------------------------------

        private static HashSet<string> _vanillaModelKeywords;

        /// <summary>
        /// Snapshot the stock canonical keyword set BEFORE any mod keyword gets
        /// registered. Call once, early in Plugin.Awake's first-time init, since
        /// a later call would just re-read whatever has been registered already.
        /// </summary>
        public static void CaptureVanillaBaseline()
        {
            // This only returns early on a non-empty set, so an empty capture, for example after a
            // failed build, is retried on the next call.
            if (_vanillaModelKeywords != null && _vanillaModelKeywords.Count > 0) return;

            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var c in ObjectCatalog.GenerateFromCurrentModel())
                    if (!string.IsNullOrEmpty(c.Keyword)) set.Add(c.Keyword);
            }
            catch (Exception ex) { ModSettings.Log?.LogWarning($"[CustomPrefabScanner] vanilla baseline build failed: {ex.Message}"); }

            _vanillaModelKeywords = set;
            ModSettings.Log?.LogInfo($"[CustomPrefabScanner] captured vanilla baseline: {set.Count} keywords.");
        }

        private static bool IsGroupAlreadyTracked(string groupId)
        {
            if (string.IsNullOrEmpty(groupId)) return false;
            if (WorldObjectConfig.DiscoveryKeywordSet.Contains(groupId)) return true;
            if (WorldObjectConfig.RadarKeywordSet.Contains(groupId)) return true;
            // Without a captured baseline, only the discovery and radar keyword sets filter, so
            // stock groups can reach the generated catalogs.
            if (_vanillaModelKeywords != null && _vanillaModelKeywords.Contains(groupId)) return true;
            return false;
        }

        // ---- Biome guess ---------------------------------------------------

        private static readonly string[] CanonicalBiomes =
            { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "Ocean", "DeepNorth" };

        private static string GuessBiome(string name)
        {
            // Ground truth first: what spawn lists say this prefab spawns in.
            string spawned = ResolveSpawnBiome(name);
            if (spawned != null) return spawned;

            // Branded *_Meadows_* prefabs without a spawn-list entry.
            string lower = name.ToLower();
            // Canonical names are tried in CanonicalBiomes order, so "Plains_Mountain_rock" yields
            // Mountain. The hint words below are tried only after that, AshLands first:
            // "Frost_Ash_Rock" yields AshLands.
            foreach (string b in CanonicalBiomes)
                if (lower.Contains(b.ToLower())) return b;

            if (lower.Contains("ash") || lower.Contains("charred") || lower.Contains("flametal")) return "AshLands";
            if (lower.Contains("mist") || lower.Contains("dverg") || lower.Contains("seeker")) return "Mistlands";
            if (lower.Contains("plain") || lower.Contains("goblin") || lower.Contains("fuling")) return "Plains";
            if (lower.Contains("mountain") || lower.Contains("frost") || lower.Contains("drake")) return "Mountain";
            if (lower.Contains("swamp") || lower.Contains("bog") || lower.Contains("crypt")) return "Swamp";
            if (lower.Contains("forest") || lower.Contains("troll") || lower.Contains("grey")) return "BlackForest";
            if (lower.Contains("ocean") || lower.Contains("fish") || lower.Contains("sea")) return "Ocean";
            return "Modded";
        }

        private static string ResolveSpawnBiome(string prefabName)
        {
            // The index is built lazily once and then cached, even if the build threw partway.
            // Spawn lists loaded after the first call are never added.
            if (_spawnBiomes == null) BuildSpawnBiomeIndex();
            return _spawnBiomes != null && !string.IsNullOrEmpty(prefabName) && _spawnBiomes.TryGetValue(prefabName, out string b) ? b : null;
        }

        /// <summary>
        /// Prefab name → strongest spawn-list biome. Built once from every loaded
        /// SpawnSystemList, which is how "_Meadows_" packs can live in ForestT2.
        /// </summary>
        private static Dictionary<string, string> _spawnBiomes;

        private static void BuildSpawnBiomeIndex()
        {
            var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int listCount = 0;
            int spawnerCount = 0;
            try
            {
                // FindObjectsOfTypeAll also returns loaded assets that are not in any scene, so
                // spawn lists on unspawned prefabs count.
                foreach (SpawnSystemList spawnList in Resources.FindObjectsOfTypeAll<SpawnSystemList>())
                {
                    if (spawnList?.m_spawners == null) continue;
                    listCount++;
                    foreach (SpawnSystem.SpawnData spawn in spawnList.m_spawners)
                    {
                        GameObject spawnPrefab = spawn?.m_prefab;
                        if (spawnPrefab == null) continue;
                        spawnerCount++;

                        string biome = MapBiome(spawn.m_biome);
                        if (biome == null) continue;

                        string prefabName = spawnPrefab.name;
                        // When a prefab spawns in several biomes, the one earliest in
                        // CanonicalBiomes wins. Something that spawns in both Meadows and Plains
                        // is indexed as Meadows.
                        if (!index.TryGetValue(prefabName, out string existing) || BiomeRank(biome) < BiomeRank(existing))
                            index[prefabName] = biome;
                    }
                }
            }
            catch (Exception ex) { ModSettings.Log?.LogWarning($"[CustomPrefabScanner] spawn-biome index failed: {ex.Message}"); }

            _spawnBiomes = index;
            ModSettings.Log?.LogInfo($"[CustomPrefabScanner] spawn-biome index: {index.Count} prefab biomes from {listCount} spawn list(s), {spawnerCount} spawner(s).");
        }

        // Declaration order = severity, so BiomeRank doubles as the tie-break.
        private static int BiomeRank(string biome)
        {
            for (int i = 0; i < CanonicalBiomes.Length; i++)
                if (string.Equals(CanonicalBiomes[i], biome, StringComparison.OrdinalIgnoreCase)) return i;
            // An unknown name ranks last, so any canonical biome replaces it.
            return int.MaxValue;
        }

        /// <summary>
        /// This checks flags in a fixed order and returns the first match, so a combined mask maps
        /// to a single biome. DeepNorth is checked before Ocean here, though BiomeRank puts Ocean
        /// first. Returns null when no listed flag is set.
        /// </summary>
        internal static string MapBiome(Heightmap.Biome b)
        {
            if ((b & Heightmap.Biome.Meadows) != 0) return "Meadows";
            if ((b & Heightmap.Biome.BlackForest) != 0) return "BlackForest";
            if ((b & Heightmap.Biome.Swamp) != 0) return "Swamp";
            if ((b & Heightmap.Biome.Mountain) != 0) return "Mountain";
            if ((b & Heightmap.Biome.Plains) != 0) return "Plains";
            if ((b & Heightmap.Biome.Mistlands) != 0) return "Mistlands";
            if ((b & Heightmap.Biome.AshLands) != 0) return "AshLands";
            if ((b & Heightmap.Biome.DeepNorth) != 0) return "DeepNorth";
            if ((b & Heightmap.Biome.Ocean) != 0) return "Ocean";
            return null;
        }

        // ---- Refresh from new catalog files -------------------------------

        private static void RefreshFromNewCatalogFiles()
        {
            // A locked-in server config replaces every source at once, so
            // re-reading local files here would silently discard it.
            if (ServerGlobalConfig.UsingServerConfig) return;

            ObjectCatalog.ClearCache();
            WorldObjectConfig.ApplyCatalogKeywords();
            AutoPinConfig.LoadAbbreviationsFromCatalog();
            // Objects spawned from now on are identified by the new rows.
            if (ResolvedIdentity.IsBuilt) ResolvedIdentity.Rebuild();

            // The new catalog's keywords aren't in RadarIconLoader._icons until it
            // re-scans the live ObjectDB, and the BIG group catalogs (Plains,
            // Swamp, DeepNorth, ...) ship mostly unbound. Without this, self-scan
            // pickables stayed drawn by label text until the next zone load.
            if (ObjectDB.instance != null)
            {
                RadarIconLoader.RegisterCatalogIcons();
                RadarIconLoader.LoadAll(ObjectDB.instance);
            }

            CatalogConfig.Rebind();
            WorldObjectConfig.BroadcastCatalog();
            RadarClusterManager.ClearAndReset();
            ObjectTracker.ReScanForKeywordChanges();
            MapPinSynchronizer.AppendPins();
        }

        // ---- Helpers -------------------------------------------------------

        private static bool ShouldSkip(string name)
        {
            foreach (string suffix in SkipSuffixes)
                if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (string prefix in SkipPrefixes)
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (string contains in SkipContains)
                if (name.IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static string ResolveFileName(string tag)
        {
            return SanitizeName(tag);
        }

        private static string SanitizeName(string name)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in name)
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-') sb.Append(c);
            // Only letters, digits, '_' and '-' survive, so "My Mod.v2" becomes "MyModv2".
            return sb.ToString();
        }
    }
}
