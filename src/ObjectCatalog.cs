using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;

namespace OneMapToRuleThemAll
{
    /// <summary>
    /// Static catalog of tracked objects, read from every *.catalog.txt in the mod folder. Rows are
    /// cached in one list, and the keyword indexes are derived from it lazily, so they must be
    /// reset whenever the list is replaced.
    /// </summary>
    public static class ObjectCatalog
    {
        public const string FileName = "OneMapToRuleThemAll.catalog.txt";
        /// <summary>
        /// Written into the header by Serialize; Parse does not read it.
        /// </summary>
        public const int SchemaVersion = 1;
        private const string VersionMarker = "# schema-version:";

        // Biome order for generated creature rows; biomes not listed follow in first-seen order.
        private static readonly string[] BiomeOrder = { "Meadows", "BlackForest", "Swamp", "Mountain",
                                                        "Plains", "Mistlands", "AshLands", "Ocean", "DeepNorth" };

        // Ore → home biome for bucketing.
        private static readonly Dictionary<string, string> OreBiome = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "Copper", "BlackForest" }, { "Tin", "BlackForest" }, { "Iron", "Swamp" }, { "Silver", "Mountain" },
            { "Obsidian", "Mountain" }, { "Meteorite", "AshLands" }, { "Flametal", "AshLands" }, { "Stone", "Meadows" },
            { "GiantBrain", "Mistlands" }, { "GiantSkull", "Mistlands" }, { "GiantRibs", "Mistlands" },
            { "GiantArm", "Mistlands" }, { "LeviathanLava", "AshLands" }, { "YggdrasilRoot", "Mistlands" }
        };

        // Location → biome: explicit map first, then keyword heuristics (works for any new location).
        private static readonly Dictionary<string, string> LocationBiome = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "Eikthyr", "Meadows" }, { "Hildir", "Meadows" }, { "Runestone", "Meadows" }, { "Beehive", "Meadows" },
            { "GDKing", "BlackForest" }, { "TrollCave", "BlackForest" }, { "Vendor", "BlackForest" },
            { "Bonemass", "Swamp" }, { "SunkenCrypt", "Swamp" }, { "Crypt", "Swamp" }, { "MudPile", "Swamp" }, { "BogWitch", "Swamp" },
            { "DragonQueen", "Mountain" }, { "MountainCave", "Mountain" }, { "DrakeNest", "Mountain" }, { "FrostCave", "Mountain" },
            { "GoblinKing", "Plains" }, { "TarPit", "Plains" }, { "Henge", "Plains" }, { "GoblinCamp", "Plains" }, { "WoodFarm", "Plains" },
            { "ShipWreck", "Ocean" },
            { "SeekerQueen", "Mistlands" }, { "DvergrTown", "Mistlands" },
            { "Fader", "AshLands" },
        };

        // ---------------- the file ----------------

        private static List<CatalogEntry> _cached;

        // Keyword -> CatalogEntry.Type index and the set of keywords from the default catalog,
        // built lazily from the catalog.
        private static Dictionary<string, string> _typeByKeyword;
        private static HashSet<string> _vanillaKeywords;

        /// <summary>Parses a catalog file. Missing file → empty list.</summary>
        public static List<CatalogEntry> Parse(string path)
        {
            var entries = new List<CatalogEntry>();
            // A missing file yields an empty list rather than an exception.
            if (!File.Exists(path)) return entries;

            // Every row of one file gets the same Source, taken from the file name.
            string source = SourceFromFileName(path);
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                // Everything after the first '#' is a comment, so no field can contain '#'. A
                // fully commented row reduces to an empty line and is skipped.
                int hash = line.IndexOf('#');
                if (hash >= 0) line = line.Substring(0, hash).Trim();
                if (line.Length == 0) continue;

                // Fields are split on '|', so no field can contain one. A line with fewer than
                // three fields is ignored, and columns past the seventh are ignored.
                string[] p = line.Split('|');
                if (p.Length < 3) continue;

                string biome = p[0].Trim(), type = p[1].Trim(), keyword = p[2].Trim();
                // "Critter" is read as "Creature". NormalizeType and RowIdentity apply the same
                // mapping, so merge and backfill keys agree with parsed rows.
                if (type.Equals("Critter", StringComparison.OrdinalIgnoreCase)) type = "Creature";
                // Biome and Type may be blank; only a blank keyword drops the row.
                if (keyword.Length == 0) continue;

                // Example: "Mountain|Ore|Silver" yields Display "Silver" with empty Abbr, Icon and
                // Prefabs.
                string display = p.Length >= 4 && p[3].Trim().Length > 0 ? p[3].Trim() : keyword;
                string abbr = p.Length >= 5 ? p[4].Trim() : "";
                string icon = p.Length >= 6 ? p[5].Trim() : "";
                string prefabs = p.Length >= 7 ? p[6].Trim() : "";

                // Tag the entry with the source file it was parsed from — by FILE, never by row.
                entries.Add(new CatalogEntry { Biome = biome, Type = type, Keyword = keyword, Display = display,
                                               Abbr = abbr, Icon = icon, Prefabs = prefabs, Source = source });
            }
            return entries;
        }

        /// <summary>Which source a catalog file belongs to. The default copy ships as no source.</summary>
        internal static string SourceFromFileName(string path)
        {
            string name = Path.GetFileName(path);
            // The default file must map to an empty source. EnsureKeywordIndex treats empty-source
            // rows as default rows, and PathForSource sends them back to CatalogPath on save.
            if (string.Equals(name, FileName, StringComparison.OrdinalIgnoreCase)) return "";
            const string suffix = ".catalog.txt";
            // A name without the ".catalog.txt" suffix also gets an empty source.
            return name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                ? name.Substring(0, name.Length - suffix.Length) : "";    // "update-packspp.catalog.txt" -> "update-packspp"
        }

        // A creature's biome bucket: the keyword-level overlay wins, otherwise its source category.
        private static string ResolveCreatureBiome(string sourceCategory, string matchKeyword)
            => CreatureFold.TryGetValue(matchKeyword, out string home) ? home : sourceCategory;

        /// <summary>
        /// KEYWORD-level override of the creature categories: where a hand-picked home biome differs
        /// from the source category, it wins.
        /// </summary>
        private static readonly Dictionary<string, string> CreatureFold = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "Eikthyr", "Meadows" }, { "TheElder", "BlackForest" }, { "Bonemass", "Swamp" },
            { "DragonQueen", "Mountain" }, { "GoblinKing", "Plains" },
            { "SeekerQueen", "Mistlands" }, { "Fader", "AshLands" },
            { "SkeletonHildir", "BlackForest" },
            { "Cultist_Hildir", "Mountain" },
            { "GoblinBruteBros", "Mistlands" },
            { "Charred_Melee_Dyrnwyn", "AshLands" },
            { "Chicken", "Meadows" }, { "Hen", "Meadows" }
        };

        private static string ResolveLocationBiome(string keyword)
        {
            // The explicit map wins over the keyword tests below.
            if (LocationBiome.TryGetValue(keyword, out string known)) return known;
            string k = keyword.ToLowerInvariant();
            // Tests run in this order and the first hit wins, so a keyword containing both
            // "copper" and "iron" goes to BlackForest. Matching is by substring of the lowercased
            // keyword, so "tin" also matches inside longer words. Anything unmatched is "General".
            if (k.Contains("flint"))                       return "Meadows";
            if (k.Contains("copper") || k.Contains("tin") || k.Contains("coal")) return "BlackForest";
            if (k.Contains("iron"))                        return "Swamp";
            if (k.Contains("silver"))                      return "Mountain";
            if (k.Contains("blackmetal"))                  return "Plains";
            if (k.Contains("flametal"))                    return "AshLands";
            return "General";
        }

        /// <summary>
        /// Generate the catalog FROM THE CURRENT HARDCODED DATA. Rows emitted here carry an EXPLICIT
        /// Abbr and Icon. Pickables keep their source category as biome, ores use the ore map,
        /// locations the location resolver and creatures the creature overlay.
        /// </summary>
        public static List<CatalogEntry> GenerateFromCurrentModel()
        {
            // Creatures are ordered by biome, not by source category.
            var creatureBiome = new Dictionary<string, List<CatalogEntry>>(StringComparer.OrdinalIgnoreCase);
            // Records biome buckets in the order they are first met. Biomes missing from
            // BiomeOrder still appear after the listed ones, in a stable order.
            var creatureOrder = new List<string>();
            foreach (var cat in WorldObjectConfig.BiomeCreatureCategories)
            {
                foreach (var (keyword, display, icon) in cat.CreatureDefinitions)
                {
                    if (string.IsNullOrEmpty(keyword)) continue;
                    // A keyword in CreatureFold lands in its listed biome, whatever category
                    // defines it.
                    string home = ResolveCreatureBiome(cat.CategoryName, keyword);
                    if (!creatureBiome.TryGetValue(home, out var rows))
                    {
                        rows = new List<CatalogEntry>();
                        creatureBiome[home] = rows;
                        creatureOrder.Add(home);
                    }
                    // A null display falls back to the keyword for both the Display column and the
                    // abbreviation seed.
                    rows.Add(new CatalogEntry { Biome = home, Type = "Creature", Keyword = keyword,
                        Display = display ?? keyword, Abbr = AutoPinConfig.GetSeedAbbr(keyword, display ?? keyword), Icon = icon ?? "" });
                }
            }

            // Rows are built type by type (creatures, pickables, ores, locations), so Serialize
            // writes one section header per type.
            var list = new List<CatalogEntry>();
            // Contains uses the same case-insensitive comparer as the dictionary; a case-sensitive
            // test would emit a bucket twice when its name differs only in case. Listed biomes
            // with no creatures are skipped by TryGetValue.
            foreach (var b in BiomeOrder.Concat(creatureOrder.Where(o => !BiomeOrder.Contains(o, StringComparer.OrdinalIgnoreCase))))
                if (creatureBiome.TryGetValue(b, out var rows)) list.AddRange(rows);

            foreach (var cat in WorldObjectConfig.PickableCategories)
            {
                // Distinct removes keywords present in both lists of one category. The same
                // keyword in two categories still gives two rows.
                var ks = cat.RadarKeywords.Concat(cat.DiscoveryKeywords).Distinct(StringComparer.OrdinalIgnoreCase);
                foreach (string k in ks)
                    list.Add(new CatalogEntry { Biome = cat.CategoryName, Type = "Pickable", Keyword = k,
                        Display = WorldObjectConfig.PickableDisplay(k), Abbr = AutoPinConfig.GetSeedAbbr(k, k), Icon = RadarIconLoader.DefaultItemName("Pickable", k) });
            }

            foreach (string k in WorldObjectConfig.DefaultOreKeywords.Distinct(StringComparer.OrdinalIgnoreCase))
                list.Add(new CatalogEntry { Biome = OreBiome.TryGetValue(k, out string ob) ? ob : "General", Type = "Ore",
                    Keyword = k, Display = WorldObjectConfig.OreDisplay(k), Abbr = AutoPinConfig.GetSeedAbbr(k, k), Icon = RadarIconLoader.DefaultItemName("Ore", k) });

            foreach (string k in WorldObjectConfig.DefaultLocationKeywords.Distinct(StringComparer.OrdinalIgnoreCase))
                list.Add(new CatalogEntry { Biome = ResolveLocationBiome(k), Type = "Location", Keyword = k,
                    Display = WorldObjectConfig.LocationDisplay(k) ?? k, Abbr = AutoPinConfig.GetSeedAbbr(k, WorldObjectConfig.LocationDisplay(k) ?? k), Icon = RadarIconLoader.DefaultItemName("Location", k) });

            // Collisions are only reported; generation goes on.
            ReportAbbrCollisions(list);
            return list;
        }

        /// <summary>Serialize to a catalog file: the header, then the rows with a section line whenever Type changes.</summary>
        public static string Serialize(List<CatalogEntry> entries)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# OneMapToRuleThemAll — Object Catalog (AUTHORITATIVE)");
            // Written as a comment line, so Parse skips the version marker along with the rest of
            // the header.
            sb.AppendLine($"{VersionMarker} {SchemaVersion}");
            sb.AppendLine("#");
            sb.AppendLine("# This file is the AUTHORITATIVE list of tracked objects for its source.");
            sb.AppendLine("# An object is tracked (and appears in the config manager) ONLY if it has an");
            sb.AppendLine("# uncommented line below. To stop tracking an object, delete its line or prefix");
            sb.AppendLine("# it with '# '. An empty file means NO objects from this source. Delete the whole");
            sb.AppendLine("# file to have it regenerated with every detected object.");
            sb.AppendLine("#");
            sb.AppendLine("# NOTE: this is separate from the per-object AutoPin/Radar toggles in the .cfg —");
            sb.AppendLine("# those enable/disable a feature for objects that exist; this file decides which");
            sb.AppendLine("# objects exist at all.");
            sb.AppendLine("#");
            sb.AppendLine("# Format:  Biome | Type | Keyword | Display | Abbr | Icon");
            sb.AppendLine("#          Optional 7th column: Prefabs - semicolon-separated EXACT prefab names to");
            sb.AppendLine("#          FORCE into this row's group, overriding automatic identification.");
            sb.AppendLine("#");
            sb.AppendLine("#   Type   = Pickable | Ore | Location | Creature  (Creature is radar-only)");
            sb.AppendLine("#   Biome  = organizational bucket (a biome, or General). Never a detection");
            sb.AppendLine("#            filter — it only groups and orders the config manager.");
            sb.AppendLine("#   Keyword= object identity. How it is matched depends on the catalog:");
            sb.AppendLine("#            GENERATED catalog -> the keyword is a group id and objects are");
            sb.AppendLine("#            resolved by EXACT prefab name, so row order is irrelevant.");
            sb.AppendLine("#            LEGACY catalog    -> the keyword is a prefab-name SUBSTRING.");
            sb.AppendLine("#            Run om_auditpins to see which mode is active.");
            sb.AppendLine("#   Abbr   = the pin label drawn on the map. A generated catalog defaults it to");
            sb.AppendLine("#            the Display in PascalCase with separators removed (Copper vein ->");
            sb.AppendLine("#            CopperVein). Blank falls back to a Display truncation.");
            sb.AppendLine("#   Icon   = ObjectDB item id; blank falls back to Keyword, then a generic pin.");
            sb.AppendLine("#");
            sb.AppendLine("# ORDER only matters for a LEGACY (substring) catalog, where a more-specific");
            sb.AppendLine("# keyword must precede a less-specific one ('Greydwarf shaman' before 'Greydwarf').");
            sb.AppendLine("# In a generated catalog identity is exact, so order has no effect at all and rows");
            sb.AppendLine("# are sorted for readability. Fix a wrong name or add an object by editing one line.");
            sb.AppendLine();

            // Null forces a header before the first row. The Type comparison is case-sensitive and
            // only checks the previous row, so rows of one type that are not contiguous get a
            // header at each run.
            string lastType = null;
            foreach (var e in entries)
            {
                if (e.Type != lastType)
                {
                    sb.AppendLine();
                    sb.AppendLine("# ── " + e.Type + " ─────────────────────────────────────────────");
                    lastType = e.Type;
                }
                sb.AppendLine(e.Serialize());
            }
            return sb.ToString();
        }

        // ---------------- keyword lookup ----------------

        public static List<string> KeywordsForName(string displayOrKeyword)
        {
            var result = new List<string>();
            // Null or blank input returns an empty list without loading the catalog.
            if (string.IsNullOrWhiteSpace(displayOrKeyword)) return result;
            string n = displayOrKeyword.Trim();
            foreach (var e in Load())
            {
                if (string.IsNullOrEmpty(e.Keyword)) continue;
                if (string.Equals(e.Keyword, n, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.Display, n, StringComparison.OrdinalIgnoreCase))
                {
                    // Matches on keyword or Display. Duplicates are removed case-insensitively,
                    // keeping the first spelling in load order.
                    if (!result.Contains(e.Keyword, StringComparer.OrdinalIgnoreCase)) result.Add(e.Keyword);
                }
            }
            return result;
        }

        /// <summary>
        /// Keywords whose row carries exactly this abbreviation (case-insensitive). An abbreviation can
        /// be shared by different objects, which is why the Keyword identifies a row.
        /// </summary>
        public static List<string> KeywordsForAbbr(string abbr)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(abbr)) return result;
            string a = abbr.Trim();
            foreach (var e in Load())
            {
                if (string.IsNullOrEmpty(e.Keyword)) continue;
                // Rows with an empty Abbr never match, since a blank abbr has already returned.
                if (!string.Equals(e.Abbr, a, StringComparison.OrdinalIgnoreCase)) continue;
                if (!result.Contains(e.Keyword, StringComparer.OrdinalIgnoreCase)) result.Add(e.Keyword);
            }
            return result;
        }

        public static List<CatalogEntry> Load()
        {
            // Once built, the cache is returned until ClearCache or SetCache replaces it. This
            // includes the empty list cached when the folder is missing, so files added later are
            // not seen.
            if (_cached != null) return _cached;

            var entries = new List<CatalogEntry>();
            string folder = ModSettings.ModFolder;
            if (Directory.Exists(folder))
            {
                // Deterministic: the default catalog first, then title packs in a stable order.
                // Load order matters — the first row for a keyword wins in TypeForKeyword.
                var files = Directory.GetFiles(folder, "*.catalog.txt")
                    .OrderBy(p => string.Equals(Path.GetFileName(p), FileName, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .ThenBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase);
                // Rows are appended in file order, so the first occurrence of a keyword comes from
                // the default catalog whenever it has that keyword.
                foreach (string f in files) entries.AddRange(Parse(f));
            }

            // Shared abbreviations are only logged; loading never fails on them.
            ReportAbbrCollisions(entries);
            _cached = entries;
            return _cached;
        }

        /// <summary>
        /// Abbreviation collisions are legal — pins are identified by keyword. Shared abbreviations
        /// are logged at info only.
        /// </summary>
        internal static void ReportAbbrCollisions(List<CatalogEntry> entries)
        {
            var owners = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in entries)
            {
                if (string.IsNullOrEmpty(e.Abbr) || string.IsNullOrEmpty(e.Keyword)) continue;
                if (!owners.TryGetValue(e.Abbr, out var list)) owners[e.Abbr] = list = new List<string>();
                // A keyword repeated across files counts once per abbreviation, so the same object
                // in two files is not reported as a collision.
                if (!list.Contains(e.Keyword, StringComparer.OrdinalIgnoreCase)) list.Add(e.Keyword);
            }
            // Example: Abbr "Cu" on rows for "Copper" and "CopperOre" logs "Cu=Copper/CopperOre".
            // Abbreviations with the most owners come first.
            var shared = owners.Where(kv => kv.Value.Count > 1)
                               .OrderByDescending(kv => kv.Value.Count)
                               .Select(kv => $"{kv.Key}={string.Join("/", kv.Value)}")
                               .ToList();
            if (shared.Count == 0) return;
            ModSettings.Log?.LogInfo(
                $"[ObjectCatalog] {shared.Count} abbreviation(s) shared by multiple objects " +
                $"(allowed — pins are identified by keyword, and icons still differ): " +
                string.Join(", ", shared));
        }

        /// <summary>First keyword carrying an abbreviation, or null. Diagnostic only.</summary>
        public static string AbbrOwner(string abbr)
        {
            if (string.IsNullOrWhiteSpace(abbr)) return null;
            // Scans in load order, so a row from the default catalog is found before one from
            // another file.
            foreach (var e in Load())
                if (!string.IsNullOrEmpty(e.Abbr) && string.Equals(e.Abbr, abbr, StringComparison.OrdinalIgnoreCase))
                    return e.Keyword;
            return null;
        }

        /// <summary>Adopt an already-decided catalog as the cache WITHOUT touching disk.</summary>
        public static void SetCache(List<CatalogEntry> entries)
        {
            // Null becomes an empty list. The keyword indexes were derived from the previous list
            // and are cleared so the next lookup rebuilds them from this one.
            _cached = entries ?? new List<CatalogEntry>();
            _typeByKeyword = null;                       // force index rebuild on next lookup
            _vanillaKeywords = null;
        }

        /// <summary>Force a re-read on next Load().</summary>
        public static void ClearCache()
        {
            // All three are cleared together; an index left behind would describe rows the next
            // Load may no longer have.
            _cached = null;
            _typeByKeyword = null;
            _vanillaKeywords = null;
        }

        /// <summary>
        /// Persist the cache, one file per source. A missing file is written whole; an existing file
        /// only has its matching rows brought up to date, and rows are never added to it.
        /// </summary>
        public static void SaveCache()
        {
            // Nothing loaded means nothing to save, so no file is created or emptied.
            if (_cached == null) return;
            try
            {
                // Group by source so each title pack lands in ITS file.
                foreach (var group in _cached.GroupBy(e => e.Source ?? "", StringComparer.OrdinalIgnoreCase))
                {
                    // A null Source was grouped with the empty source, so those rows go to the
                    // default file.
                    string path = PathForSource(group.Key);
                    var cached = group.ToList();
                    // A missing file gets the full header and all cached rows of its source. An
                    // existing file goes through MergeIntoFile, which never adds rows.
                    if (!File.Exists(path)) File.WriteAllText(path, Serialize(cached));
                    else MergeIntoFile(path, cached);
                }
            }
            catch (Exception ex) { ModSettings.Log?.LogWarning($"[ObjectCatalog] SaveCache failed: {ex.Message}"); }
        }

        /// <summary>
        /// Update rows already on disk from the cache. A row matches on Biome|Type|Keyword; when its
        /// Display, Abbr, Icon or Prefabs differ from the cached entry it is rewritten from the cache,
        /// keeping its indentation and trailing comment. Cached entries without a row are only reported.
        /// </summary>
        private static void MergeIntoFile(string path, List<CatalogEntry> entries)
        {
            // keyed by Biome|Type|Keyword
            var queue = new Dictionary<string, Queue<CatalogEntry>>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in entries)
            {
                // Keyed on Biome, Type and Keyword, case-insensitively, with Critter read as
                // Creature.
                string k = RowKey(e.Biome, e.Type, e.Keyword);
                if (!queue.TryGetValue(k, out var q)) queue[k] = q = new Queue<CatalogEntry>();
                q.Enqueue(e);
            }

            string[] lines = File.ReadAllLines(path);
            int enriched = 0;
            for (int idx = 0; idx < lines.Length; idx++)
            {
                string raw = lines[idx];
                string t = raw.Trim();
                // Commented-out lines are never rewritten, even when a cached entry shares their
                // key.
                if (t.Length == 0 || t[0] == '#') continue;
                // Searched in the untrimmed line, so body keeps its leading whitespace and tail
                // keeps the '#' and everything after it.
                int hash = raw.IndexOf('#');
                string body = hash >= 0 ? raw.Substring(0, hash) : raw;
                string tail = hash >= 0 ? raw.Substring(hash) : "";
                string[] f = body.Split('|');
                if (f.Length < 3) continue;
                string k = RowKey(f[0].Trim(), f[1].Trim(), f[2].Trim());
                // Duplicate rows with one key pair up in file order with cached entries in list
                // order. Once the queue for a key is empty, any further rows with that key are
                // left as they are.
                if (!queue.TryGetValue(k, out var q) || q.Count == 0) continue;
                var cached = q.Dequeue();

                string keyword = f[2].Trim();
                // Display falls back to the keyword exactly as Parse does. Without this, a row
                // with no Display column would never equal its cached entry and would be rewritten
                // on every save.
                string display = f.Length >= 4 && f[3].Trim().Length > 0 ? f[3].Trim() : keyword;
                string abbr    = f.Length >= 5 ? f[4].Trim() : "";
                string icon    = f.Length >= 6 ? f[5].Trim() : "";
                string prefabs = f.Length >= 7 ? f[6].Trim() : "";
                // Ordinal comparison, so a change in letter case alone counts as a change, and
                // null cached fields compare as empty. Biome, Type and Keyword are not compared
                // because they already matched as the case-insensitive key.
                bool complete = string.Equals(display, cached.Display ?? "", StringComparison.Ordinal)
                             && string.Equals(abbr, cached.Abbr ?? "", StringComparison.Ordinal)
                             && string.Equals(icon, cached.Icon ?? "", StringComparison.Ordinal)
                             && string.Equals(prefabs, cached.Prefabs ?? "", StringComparison.Ordinal);
                if (complete) continue;

                // Keep the row's leading whitespace and, before a trailing comment, its separator.
                string indent = body.Substring(0, body.Length - body.TrimStart().Length);
                string serialised = cached.Serialize();
                if (tail.Length > 0)                                   // a trailing comment exists after the fields
                {
                    // Example: body "Mountain|Ore|Silver   " with tail "# note" keeps the three
                    // spaces before the comment. A body with no trailing whitespace gets one
                    // space, so the comment does not touch the last field.
                    int bodyCore = body.TrimEnd().Length;
                    string terminator = body.Substring(bodyCore);      // whatever precedes the comment, at least a space
                    if (terminator.Length == 0) terminator = " ";
                    serialised = serialised.TrimEnd() + terminator;    // fields + terminator + comment, comment intact
                }
                lines[idx] = indent + serialised + tail;
                enriched++;
            }

            // Entries still queued had no matching live row, for example entries adopted through
            // SetCache or rows removed from the file after it was loaded. They are logged and
            // dropped, never appended.
            int stranded = queue.Values.Sum(q => q.Count);
            if (stranded > 0)
                ModSettings.Log?.LogWarning(
                    $"[ObjectCatalog] {Path.GetFileName(path)}: {stranded} cached entr{(stranded == 1 ? "y has" : "ies have")} " +
                    $"no row in the file and {(stranded == 1 ? "was" : "were")} not persisted (first: " +
                    string.Join(", ", queue.Where(kv => kv.Value.Count > 0).Select(kv => kv.Key).Take(3)) +
                    "). The file is authoritative, so rows are never re-added automatically.");

            // A file whose rows all matched is not rewritten, so its formatting and line endings
            // stay as the user left them. The warning above is logged either way.
            if (enriched == 0) return;      // nothing new — do not touch the user's file
            // WriteAllLines ends every line, the last included, with Environment.NewLine.
            File.WriteAllLines(path, lines);
        }

        /// <summary>Identity of a row for the merge dedup. The three fields that define it.</summary>
        private static string RowKey(string biome, string type, string keyword)
            => $"{biome}|{NormalizeType(type)}|{keyword}";

        /// <summary>
        /// Must match the mapping in Parse. Otherwise a row typed Critter on disk would never meet
        /// its cached entry, which Parse stored as Creature.
        /// </summary>
        private static string NormalizeType(string type)
            => string.Equals(type, "Critter", StringComparison.OrdinalIgnoreCase) ? "Creature" : type;

        /// <summary>Resolve the file a source's rows belong in. Unknown/empty source → the default.</summary>
        private static string PathForSource(string source)
        {
            // Inverse of SourceFromFileName: source "x" maps to "x.catalog.txt" in the mod folder.
            if (!string.IsNullOrEmpty(source))
                return Path.Combine(ModSettings.ModFolder, source + ".catalog.txt");
            return CatalogPath;
        }

        // ---------------- lookups the mod uses at runtime ----------------

        /// <summary>All distinct keywords belonging to a type.</summary>
        public static List<string> KeywordsOfType(string type)
            => Load().Where(e => string.Equals(e.Type, type, StringComparison.OrdinalIgnoreCase))
                     .Select(e => e.Keyword)
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .ToList();

        private static void EnsureKeywordIndex()
        {
            if (_typeByKeyword != null) return;
            var types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var vanilla = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in Load())
            {
                if (string.IsNullOrEmpty(e.Keyword)) continue;
                // The first row seen for a keyword decides its type. Load reads the default
                // catalog before any other file, so its rows win over another file that reuses the
                // keyword.
                if (!types.ContainsKey(e.Keyword)) types[e.Keyword] = e.Type;    // first row wins
                // Only rows with an empty Source count as default. That covers the default file
                // and any entry given to SetCache without a Source.
                if (string.IsNullOrEmpty(e.Source)) vanilla.Add(e.Keyword);
            }
            // Both fields are assigned together after the loop, so _vanillaKeywords is set
            // whenever _typeByKeyword is non-null, and the single null check above covers both.
            _typeByKeyword = types;
            _vanillaKeywords = vanilla;
        }

        /// <summary>
        /// Map a keyword to the Type of its first catalog row.
        /// <para>Returns <c>null</c> for an unknown keyword.</para>
        /// </summary>
        public static string TypeForKeyword(string keyword)
        {
            // A null or empty keyword returns null without building the index.
            if (string.IsNullOrEmpty(keyword)) return null;
            EnsureKeywordIndex();
            return _typeByKeyword.TryGetValue(keyword, out string type) ? type : null;
        }

        /// <summary>
        /// True only for keywords that have a row in the default catalog (rows from other catalog
        /// files carry a non-empty <c>Source</c>).
        /// </summary>
        public static bool IsVanillaKeyword(string keyword)
        {
            if (string.IsNullOrEmpty(keyword)) return false;
            EnsureKeywordIndex();
            return _vanillaKeywords.Contains(keyword);
        }

        // ---------------- verification instrument ----------------

        /// <summary>
        /// Diff the catalog against the hardcoded lists (debug/self-check only).
        /// Logs one line per category: OK, or the keywords missing and extra.
        /// </summary>
        public static void LogCoverageParity()
        {
            // Any exception is logged, so the check never throws to its caller.
            try
            {
                CompareSet("Pickable", KeywordsOfType("Pickable"),
                    WorldObjectConfig.PickablesRadar.Concat(WorldObjectConfig.PickablesDiscovery));
                // Catalog rows of type Ore, Tree and Spawner are pooled and checked together
                // against the hardcoded ore lists.
                CompareSet("Ore/Tree/Spawner", KeywordsOfType("Ore").Concat(KeywordsOfType("Tree")).Concat(KeywordsOfType("Spawner")).Distinct(StringComparer.OrdinalIgnoreCase),
                    WorldObjectConfig.OresRadar.Concat(WorldObjectConfig.OresDiscovery));
                CompareSet("Location", KeywordsOfType("Location"),
                    WorldObjectConfig.LocationsRadar.Concat(WorldObjectConfig.LocationsDiscovery));
                // Item1 is the keyword element of each creature definition, as deconstructed in
                // GenerateFromCurrentModel.
                var model = WorldObjectConfig.BiomeCreatureCategories.SelectMany(c => c.CreatureDefinitions.Select(d => d.Item1));
                CompareSet("Creature", KeywordsOfType("Creature"), model);
            }
            catch (Exception ex) { ModSettings.Log?.LogWarning($"[ObjectCatalog] parity check failed: {ex.Message}"); }
        }

        private static void CompareSet(string label, IEnumerable<string> catalog, IEnumerable<string> model)
        {
            var cat = new HashSet<string>(catalog, StringComparer.OrdinalIgnoreCase);
            // Empty model entries are dropped. Catalog keywords are never empty, because Parse
            // skips such rows.
            var mod = new HashSet<string>(model.Where(s => !string.IsNullOrEmpty(s)), StringComparer.OrdinalIgnoreCase);
            var missing = mod.Except(cat).ToList();   // in model, not in catalog
            var extra   = cat.Except(mod).ToList();   // in catalog, not in model
            // Differences are logged at info only; this check never changes the catalog.
            if (missing.Count == 0 && extra.Count == 0)
                ModSettings.Log?.LogInfo($"[ObjectCatalog] parity {label}: OK ({cat.Count} keywords).");
            else
                ModSettings.Log?.LogInfo($"[ObjectCatalog] parity {label}: catalog differs from model (expected if a file was trimmed) — " +
                    $"missing-from-catalog=[{string.Join(",", missing)}] extra-in-catalog=[{string.Join(",", extra)}].");
        }

        // ---------------- internals ----------------

        private static string CatalogPath => Path.Combine(ModSettings.ModFolder, FileName);

        /// <summary>Shipped, hand-curated default catalog compiled in as an embedded resource.</summary>
        private const string EmbeddedDefaultResource = "OneMapToRuleThemAll.DefaultCatalog.txt";

        private static string ReadEmbeddedDefault()
        {
            try
            {
                using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(EmbeddedDefaultResource))
                {
                    // Null means the resource is not in the assembly. Callers treat null and empty
                    // alike as having no shipped default.
                    if (s == null) return null;
                    // StreamReader with no encoding given reads UTF-8 and honours a byte order
                    // mark.
                    using (var r = new StreamReader(s)) return r.ReadToEnd();
                }
            }
            catch (Exception ex) { ModSettings.Log?.LogWarning($"[ObjectCatalog] embedded default read failed: {ex.Message}"); return null; }
        }

        /// <summary>
        /// Append the uncommented rows of the shipped default catalog that are ABSENT from the
        /// existing catalog file.
        /// <para>
        /// <b>Append-only. Never replaces a row, never disables one.</b> Identity is Type and Keyword,
        /// commented-out rows included, so a row the user commented out is never added again.
        /// </para>
        /// Rows are copied whole from the embedded file, including their Prefabs column.
        /// </summary>
        public static void BackfillMissingRows()
        {
            try
            {
                string path = CatalogPath;
                // An absent file is left for EnsureCatalogFile, which writes the whole default
                // instead.
                if (!File.Exists(path)) return;      // an absent file is EnsureCatalogFile's job

                string embedded = ReadEmbeddedDefault();
                if (string.IsNullOrEmpty(embedded)) return;

                // Built from every line of the file, commented or not, because RowIdentity strips
                // leading '#'. A row the user commented out therefore stops its live twin from
                // being appended.
                var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in File.ReadAllLines(path))
                {
                    string key = RowIdentity(line);
                    if (key != null) have.Add(key);
                }

                var missing = new List<string>();
                foreach (string raw in embedded.Split('\n'))
                {
                    // Splitting on '\n' and trimming '\r' reads LF and CRLF resources alike.
                    string line = raw.TrimEnd('\r');
                    if (line.TrimStart().StartsWith("#")) continue;      // comment-outs return via BackfillCommentedRows
                    string key = RowIdentity(line);
                    if (key == null || have.Contains(key)) continue;
                    // Added to the set so a row repeated in the shipped file is appended only
                    // once.
                    have.Add(key);
                    missing.Add(line.TrimEnd());
                }

                if (missing.Count == 0) return;
                var block = new StringBuilder();
                block.AppendLine();
                block.AppendLine("# Added by One Map To Rule Them All 2.8.3:");
                block.AppendLine("# objects the mod learned to recognise after this catalog was written.");
                block.AppendLine("# Comment a line out to opt back out; it will not be re-added.");
                foreach (string line in missing) block.AppendLine(line);

                string existing = File.ReadAllText(path);
                // EndsWith("\n") also covers CRLF. An unterminated last row gets a line break so
                // the appended block starts on its own line.
                if (existing.Length > 0 && !existing.EndsWith("\n")) existing += Environment.NewLine;
                // Write to a temporary file in the same folder first, then swap it in.
                string temporary = path + ".tmp";
                // The full new content goes to the temporary file first. If that write throws, the
                // catch logs it and the catalog file is left unchanged.
                File.WriteAllText(temporary, existing + block.ToString());
                if (File.Exists(path)) File.Delete(path);
                File.Move(temporary, path);

                ModSettings.Log?.LogInfo(
                    $"[ObjectCatalog] backfilled {missing.Count} shipped row(s) into {FileName}: " +
                    string.Join(", ", missing.Select(l => RowIdentity(l)?.Replace('\0', ':'))));
            }
            catch (Exception ex) { ModSettings.Log?.LogWarning($"[ObjectCatalog] BackfillMissingRows failed: {ex.Message}"); }
        }

        /// <summary>
        /// Object types the mod has only just learned to recognise. BackfillCommentedRows offers
        /// each as a commented-out row (never active).
        /// </summary>
        private static readonly HashSet<string> DeliverEvenIfCommented = new HashSet<string>(
            new[] { "Oak", "Birch", "Pine", "ScorchedTree", "AncientTree", "BearCave", "DNBossroom",
                    "DNgammeltrollFrac01", "DNgammeltrollFrac02", "DNhut01", "FrozenShip01DN", "FrozenShip02DN",
                    "FrozenShip03DN", "IcePond1", "LumberCamp", "MorkBorg", "NorthMemorialPlace", "NorthVillage",
                    "TheHole01", "AncientUpgradeStation", "GoblinHut01", "GoblinHut02", "GoblinHut03", "LargeBone",
                    "TimberTree", "AncestralMemorial", "PileofRubble", "WardrobeShaft", "MaliciousIce",
                    "KallFimbulbringer", "AspectoftheLightningStag", "AspectoftheLivingForest", "AspectoftheWrithingDead",
                    "AspectoftheDragonMother", "AspectoftheTwistedSoul", "AspectoftheCrawlingMatriarch",
                    "AspectoftheEmeraldFlame" }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Deliver, <em>commented out</em>, the commented rows of the shipped catalog whose keyword is on
        /// <see cref="DeliverEvenIfCommented"/> and whose identity the existing file does not have,
        /// commented or not. Never uncomments anything — the opt-in is the user's.
        /// </summary>
        public static void BackfillCommentedRows()
        {
            try
            {
                string path = CatalogPath;
                if (!File.Exists(path)) return;
                string embedded = ReadEmbeddedDefault();
                if (string.IsNullOrEmpty(embedded)) return;

                // The user's preferences — what is present and what they have opted out of.
                var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in File.ReadAllLines(path))
                {
                    string key = RowIdentity(line);
                    if (key != null) have.Add(key);
                }

                var offered = new List<string>();
                foreach (string raw in embedded.Split('\n'))
                {
                    string line = raw.TrimEnd('\r');
                    // Only commented rows of the shipped file are considered here.
                    if (!line.TrimStart().StartsWith("#")) continue;     // uncommented ⇒ BackfillMissingRows
                    string key = RowIdentity(line);
                    // A row present in either form, commented or live, is skipped. A deleted row
                    // has no identity in the file, so it is offered again on the next run.
                    if (key == null || have.Contains(key)) continue;
                    // RowIdentity is "Type\0Keyword" — offer the newly-recognised ones commented out.
                    int z = key.IndexOf('\0');
                    string keyword = z >= 0 ? key.Substring(z + 1) : "";
                    // The keyword match is case-insensitive through the set's comparer.
                    if (!DeliverEvenIfCommented.Contains(keyword)) continue;
                    have.Add(key);
                    // Copied with its '#' prefix, so the delivered row stays inactive until the
                    // user uncomments it.
                    offered.Add(line.TrimEnd());
                }

                if (offered.Count == 0) return;
                var block = new System.Text.StringBuilder();
                block.AppendLine();
                block.AppendLine("# Added by One Map To Rule Them All 2.8.3:");
                block.AppendLine("# object types the mod has only just learned to recognise. They are");
                block.AppendLine("# commented out, i.e. NOT tracked — uncomment the ones you want.");
                block.AppendLine("# Comment a line out to opt back out; it will not be re-added. DELETING");
                block.AppendLine("# a line does not stick — it will come back on the next launch.");
                foreach (string line in offered) block.AppendLine(line);

                string existing = File.ReadAllText(path);
                if (existing.Length > 0 && !existing.EndsWith("\n")) existing += Environment.NewLine;
                string temporary = path + ".tmp";
                File.WriteAllText(temporary, existing + block.ToString());
                if (File.Exists(path)) File.Delete(path);
                File.Move(temporary, path);
                ModSettings.Log?.LogInfo(
                    $"[ObjectCatalog] delivered {offered.Count} newly-recognised commented row(s) " +
                    $"into {FileName}: " + string.Join(", ", offered.Select(l => RowIdentity(l)?.Replace('\0', ':'))));
            }
            catch (Exception ex) { ModSettings.Log?.LogWarning($"[ObjectCatalog] BackfillCommentedRows failed: {ex.Message}"); }
        }

        /// <summary>Catalog Types that carry an identity. Anything else cannot be a row.</summary>
        private static readonly HashSet<string> RowTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Pickable", "Ore", "Location", "Creature", "Spawner", "Tree", "Critter" };

        /// <summary>Identity of a catalog row, comment-out prefixes tolerated; null for anything that is not a row.</summary>
        private static string RowIdentity(string raw)
        {
            if (raw == null) return null;
            string line = raw.Trim();
            while (line.StartsWith("#")) line = line.Substring(1).Trim();    // tolerates a doubled-up "# # Dvergr ..." comment
            if (line.Length == 0) return null;
            int c = line.IndexOf('#');
            if (c >= 0) line = line.Substring(0, c).Trim();
            string[] p = line.Split('|');
            if (p.Length < 3) return null;
            // A row starts Biome | Type | Keyword; its identity is Type and Keyword.
            string type = p[1].Trim();
            if (type.Equals("Critter", StringComparison.OrdinalIgnoreCase)) type = "Creature";
            string keyword = p[2].Trim();
            // Identity is Type and Keyword joined by a NUL character. Biome is left out, unlike
            // RowKey, so a row moved to another biome still counts as present for backfill. A
            // header line such as "Biome | Type | Keyword" parses to type "Type", which is not in
            // RowTypes, so it yields null rather than a false identity.
            return RowTypes.Contains(type) && keyword.Length > 0 ? $"{type}\0{keyword}" : null;
        }

        /// <summary>Write the shipped default catalog when none exists; without one, write the generated model.</summary>
        public static void EnsureCatalogFile()
        {
            try
            {
                string path = CatalogPath;
                // An existing catalog is never overwritten here, whatever it contains.
                if (File.Exists(path)) return;
                string embedded = ReadEmbeddedDefault();
                if (!string.IsNullOrEmpty(embedded))
                {
                    // The shipped text is written verbatim. Only when it is missing or empty is a
                    // catalog generated from the hardcoded model, with the Serialize header.
                    File.WriteAllText(path, embedded);
                    ModSettings.Log?.LogInfo($"[ObjectCatalog] wrote shipped default catalog: {path}");
                }
                else
                {
                    File.WriteAllText(path, Serialize(GenerateFromCurrentModel()));
                    ModSettings.Log?.LogWarning($"[ObjectCatalog] embedded default missing; wrote fallback model catalog: {path}");
                }
            }
            catch (Exception ex) { ModSettings.Log?.LogWarning($"[ObjectCatalog] EnsureCatalogFile failed: {ex.Message}"); }
        }
    }
}
