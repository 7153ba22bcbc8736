/*
 * Migrates this mod's config files on disk in three independent steps, sharing no state beyond the
 * files themselves and the mod log. MigrateIfNeeded rewrites the unified .cfg text in memory: it
 * prefixes old client section headers, then appends every key of the legacy standalone file under
 * Server.* headers, writes the result once, renames the legacy file to .bak, and reloads the
 * ConfigFile. MigrateFilesToSubfolder moves files from the config root into ModSettings.ModFolder.
 * MigrateCustomPrefabsToCatalog only scans the mod folder, so it sees root-level
 * *.customprefabs.txt files only after the subfolder move has placed them there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;

namespace OneMapToRuleThemAll
{
    /// <summary>
    /// Config-file migrations. Each is guarded; replaced originals are kept as <c>.bak</c>.
    ///
    /// Current history:
    ///   (a) Unprefixed [MapPin.*] / [Radar.*] sections renamed to [Client.*], and the
    ///       legacy standalone settings .cfg merged into the unified .cfg as [Server.*].
    ///   (b) creatures.txt and *.customprefabs.txt moved from the config root into
    ///       the mod's subfolder.
    ///   (c) *.customprefabs.txt rows converted into per-tag .catalog.txt files.
    /// </summary>
    public static class ConfigMigration
    {
        // ── (a) Sections ────────────────────────────────────────────────
        //
        // The standalone One_Map_To_Rule_Them_All_Settings.cfg used to hold
        // sections that the unified .cfg now owns. Copy them over as
        // [Server.*] sections and rename the standalone to .bak.

        private const string OldServerFileName = "One_Map_To_Rule_Them_All_Settings.cfg";

        /// <summary>
        /// (a) Prefixes the unified .cfg's client sections with <c>Client.</c> and
        /// appends every value of the legacy standalone settings file under
        /// <c>Server.&lt;section&gt;</c>, then reloads the config.
        /// </summary>
        public static void MigrateIfNeeded(ConfigFile config)
        {
            string oldPath     = Path.Combine(Paths.ConfigPath, OldServerFileName);
            string unifiedPath = config.ConfigFilePath;

            bool hasLegacySettings = File.Exists(oldPath);
            // A missing unified file is treated as empty text, so the merged output then holds
            // only the legacy values.
            string content        = File.Exists(unifiedPath) ? File.ReadAllText(unifiedPath) : "";
            bool hasUnprefixed    = HasUnprefixedClientSections(content);

            // Once migrated, the legacy file is gone and the headers start with "[Client.", so
            // later starts return here without writing anything.
            if (!hasLegacySettings && !hasUnprefixed) return;

            try
            {
                // Prefixing runs before the legacy sections are appended, so the appended
                // [Server.*] headers are never touched by it.
                string merged = hasUnprefixed ? PrefixClientSections(content) : content;

                if (hasLegacySettings)
                {
                    var parsed = ParseIni(oldPath);
                    if (parsed.Count > 0)
                    {
                        var sb = new StringBuilder(merged);
                        // Starting from null forces a header before the first entry. A new header
                        // is written each time the section differs from the previous entry's, so
                        // Map,Map,Radar yields [Server.Map] with two keys, then [Server.Radar].
                        string currentSection = null;
                        foreach (var (section, key, value) in parsed)
                        {
                            string targetSection = "Server." + section;
                            if (targetSection != currentSection)
                            {
                                // The blank line keeps each new header apart from whatever text
                                // precedes it.
                                sb.AppendLine();
                                sb.AppendLine($"[{targetSection}]");
                                currentSection = targetSection;
                            }
                            sb.AppendLine($"{key} = {value}");
                        }
                        merged = sb.ToString();
                    }
                }

                File.WriteAllText(unifiedPath, merged, Encoding.UTF8);
                // Renamed only once its values are written, so a failed write is retried next start.
                if (hasLegacySettings) RenameOld(oldPath);
                // Reload makes the ConfigFile re-read the rewritten text, so entries already bound
                // pick up the migrated values.
                config.Reload();

                var reasons = new List<string>();
                if (hasUnprefixed)     reasons.Add("renamed client sections to Client.* prefix");
                if (hasLegacySettings)  reasons.Add("merged One_Map_To_Rule_Them_All_Settings.cfg into Server.* sections");
                ModSettings.Log?.LogInfo($"[ConfigMigration] {string.Join("; ", reasons)}.");
            }
            catch (Exception ex)
            {
                // Any exception here skips the rename if it happened before it, so the legacy file
                // stays in place and migration is attempted again on the next start.
                ModSettings.Log?.LogWarning($"[ConfigMigration] Migration failed: {ex.Message}");
            }
        }

        private static bool HasUnprefixedClientSections(string content)
        {
            // Splitting on '\n' leaves any '\r' at line ends; Trim removes it before the prefix
            // test.
            string[] lines = content.Split('\n');
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.StartsWith("[MapPin.") || line.StartsWith("[Radar.")) return true;
            }
            return false;
        }

        private static string PrefixClientSections(string content)
        {
            string[] lines = content.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string trimmed = lines[i].Trim();
                // "[MapPin.Foo]" becomes "[Client.MapPin.Foo]" because Substring(1) drops only the
                // '['. The rewritten line is the trimmed one, so its indentation and trailing '\r'
                // are lost.
                if (trimmed.StartsWith("[MapPin.") || trimmed.StartsWith("[Radar."))
                {
                    if (!trimmed.StartsWith("[Client."))
                        lines[i] = "[Client." + trimmed.Substring(1);
                }
            }
            // Lines that were not rewritten are rejoined unchanged.
            return string.Join("\n", lines);
        }

        private static List<(string section, string key, string value)> ParseIni(string path)
        {
            var result = new List<(string, string, string)>();
            // Stays empty until the first header, so keys above any section are skipped.
            string currentSection = "";

            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // "[ Map ]" gives the section "Map".
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                // Skips lines with no '=' (eq is -1) and lines starting with '=' (eq is 0).
                if (eq < 1) continue;
                if (string.IsNullOrEmpty(currentSection)) continue;
                string key = line.Substring(0, eq).Trim();
                // Only the first '=' splits the line, so "a = b=c" gives key "a" and value "b=c".
                string value = line.Substring(eq + 1).Trim();
                if (!string.IsNullOrEmpty(key)) result.Add((currentSection, key, value));
            }
            return result;
        }

        // ── (b) Files from the config root into the mod subfolder ──────

        public static void MigrateFilesToSubfolder()
        {
            string configDir = Paths.ConfigPath;
            string modFolder = ModSettings.ModFolder;

            string oldCreatures = Path.Combine(configDir, "OneMapToRuleThemAll.creatures.txt");
            string newCreatures = Path.Combine(modFolder, "OneMapToRuleThemAll.creatures.txt");
            // The move happens only when the destination is absent; if both copies exist, the
            // subfolder copy wins and the root copy is left alone.
            if (File.Exists(oldCreatures) && !File.Exists(newCreatures))
            {
                File.Move(oldCreatures, newCreatures);
                ModSettings.Log?.LogInfo("[ConfigMigration] Moved creatures.txt to subfolder.");
            }

            // The pattern search covers only the config root itself, not its subfolders.
            foreach (string file in Directory.GetFiles(configDir, "*.customprefabs.txt"))
            {
                string target = Path.Combine(modFolder, Path.GetFileName(file));
                if (!File.Exists(target))
                {
                    File.Move(file, target);
                    ModSettings.Log?.LogInfo($"[ConfigMigration] Moved {Path.GetFileName(file)} to subfolder.");
                }
            }
        }

        private static void RenameOld(string oldPath)
        {
            // An earlier .bak is deleted first, because File.Move fails when the destination
            // exists.
            string bak = oldPath + ".bak";
            if (File.Exists(bak)) File.Delete(bak);
            File.Move(oldPath, bak);
        }

        // ── (c) *.customprefabs.txt → <tag>.catalog.txt ────────────────
        //
        // Every legacy file becomes a catalog file of the same tag holding its
        // enabled rows; the original is retired to .migrated.bak. An existing
        // catalog file is never overwritten.
        public static void MigrateCustomPrefabsToCatalog()
        {
            string folder = ModSettings.ModFolder;
            if (!Directory.Exists(folder)) return;

            foreach (string path in Directory.GetFiles(folder, "*.customprefabs.txt"))
            {
                try
                {
                    // Stripping two extensions turns "Foo.customprefabs.txt" into
                    // "Foo.customprefabs" and then "Foo".
                    string modTag = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(path));
                    string catalogPath = Path.Combine(folder, modTag + ".catalog.txt");
                    if (File.Exists(catalogPath))
                    {
                        // An existing catalog file is kept as is; the legacy file is retired
                        // without being read.
                        RetireMigrated(path);
                        continue;
                    }

                    List<string> lines = ConvertLegacyLines(File.ReadAllLines(path), modTag);
                    // If every row was disabled or unparseable, no catalog file is written.
                    if (lines.Count == 0)
                    {
                        RetireMigrated(path);
                        continue;
                    }

                    var sb = new StringBuilder();
                    sb.AppendLine($"# {modTag}.catalog.txt — migrated from {Path.GetFileName(path)}");
                    sb.AppendLine("# Format:  Biome | Type | Keyword | Display | Abbr | Icon");
                    sb.AppendLine("# This file is NOT overwritten on subsequent startups. Edit freely;");
                    sb.AppendLine($"# toggle objects per-object under Client.<Biome>.{modTag} / Server.<Biome>.{modTag}.");
                    sb.AppendLine();
                    foreach (string line in lines)
                        sb.AppendLine(line);

                    File.WriteAllText(catalogPath, sb.ToString(), Encoding.UTF8);
                    // Retiring happens only after the catalog is written, so a failed write leaves
                    // the legacy file for the next run.
                    RetireMigrated(path);
                    ModSettings.Log?.LogInfo(
                        $"[ConfigMigration] Converted {Path.GetFileName(path)} -> {modTag}.catalog.txt ({lines.Count} enabled entries).");
                }
                catch (Exception ex)
                {
                    // A failure affects only this file; the loop continues with the next one.
                    ModSettings.Log?.LogWarning($"[ConfigMigration] Failed to convert {Path.GetFileName(path)}: {ex.Message}");
                }
            }
        }

        // Legacy rows (colon-separated, '#' starts a comment):
        //   Pickable:Biome:Keyword:Display[:Enabled[:Icon]]
        //   Ore|Location:Keyword:Display[:Enabled[:Icon]]
        //   Critter:Biome:Display:Prefab[:Icon][:Enabled]
        // Disabled rows are dropped.
        private static List<string> ConvertLegacyLines(string[] lines, string modTag)
        {
            var result = new List<string>();
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // A '#' anywhere cuts off the rest of the row, including inside a display name.
                int hash = line.IndexOf('#');
                if (hash >= 0) line = line.Substring(0, hash).Trim();
                if (line.Length == 0) continue;

                // Fields are split on every ':', so no field can contain a colon.
                string[] parts = line.Split(':');
                if (parts.Length < 3) continue;

                string kind = parts[0].Trim().ToLowerInvariant();
                string biome, type, keyword, display;
                string icon = "";

                if (kind == "pickable")
                {
                    if (parts.Length < 4) continue;
                    biome = parts[1].Trim();
                    // A biome of "Modded" (any case) or an empty biome is replaced by the file's
                    // tag.
                    if (string.Equals(biome, "Modded", StringComparison.OrdinalIgnoreCase) || biome.Length == 0)
                        biome = modTag;
                    keyword = parts[2].Trim();
                    display = parts[3].Trim();
                    // A row is dropped only when its enabled field exists and reads "false".
                    if (parts.Length >= 5 && !ParseEnabled(parts[4])) continue;
                    if (parts.Length >= 6) icon = parts[5].Trim();
                    type = "Pickable";
                }
                else if (kind == "ore" || kind == "location")
                {
                    // Ore and Location rows carry no biome field, so the keyword sits at index 1
                    // and the biome is always the tag.
                    keyword = parts[1].Trim();
                    display = parts[2].Trim();
                    if (parts.Length >= 4 && !ParseEnabled(parts[3])) continue;
                    if (parts.Length >= 5) icon = parts[4].Trim();
                    biome = modTag;
                    type = kind == "ore" ? "Ore" : "Location";
                }
                else
                {
                    // Any kind other than pickable, ore, location or critter is dropped here.
                    if (kind != "critter" || parts.Length < 4) continue;
                    string critterBiome = parts[1].Trim();
                    display = parts[2].Trim();
                    string prefab = parts[3].Trim();
                    string critterIcon = parts.Length >= 5 ? parts[4].Trim() : "";
                    bool enabled = true;
                    // With six fields the enabled flag is index 5. With exactly five, index 4 may
                    // be an icon or a flag: "Critter:Meadows:Boar:Boar:false" is dropped, while
                    // "...:Boar:BoarIcon" keeps BoarIcon as the icon.
                    if (parts.Length >= 6)
                    {
                        enabled = ParseEnabled(parts[5]);
                    }
                    else if (parts.Length >= 5)
                    {
                        string lower = critterIcon.ToLowerInvariant();
                        if (lower == "true" || lower == "false")
                        {
                            enabled = ParseEnabled(critterIcon);
                            critterIcon = "";
                        }
                    }
                    if (!enabled) continue;
                    // Creature rows match on a keyword derived from the prefab name, not on the
                    // display text.
                    keyword = WorldObjectConfig.DeriveMatchKeyword(prefab);
                    biome = critterBiome.Length > 0 ? critterBiome : modTag;
                    icon = critterIcon;
                    type = "Creature";
                }

                // Rows without a keyword are dropped, and a missing display name falls back to the
                // keyword.
                if (string.IsNullOrEmpty(keyword)) continue;
                if (string.IsNullOrEmpty(display)) display = keyword;
                // Columns follow the catalog header: Biome | Type | Keyword | Display | Abbr |
                // Icon, with Abbr computed from the display name.
                result.Add($"{biome} | {type} | {keyword} | {display} | {CatalogGenerator.PascalAbbr(display)} | {icon}");
            }
            return result;
        }

        private static bool ParseEnabled(string s)
        {
            // Only "false" (any case, trimmed) disables a row; values such as "no" or "0" count as
            // enabled.
            return !string.Equals(s.Trim(), "false", StringComparison.OrdinalIgnoreCase);
        }

        private static void RetireMigrated(string path)
        {
            // An earlier .migrated.bak is replaced, as in RenameOld, so File.Move does not fail.
            string bak = path + ".migrated.bak";
            if (File.Exists(bak)) File.Delete(bak);
            File.Move(path, bak);
        }
    }
}
