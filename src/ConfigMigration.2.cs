using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;

namespace OneMapToRuleThemAll
{
    /// <summary>
    /// Handles migration from the v1.1 single config format to the v1.2 split format.
    ///
    /// Migration strategy: when upgrading from v1.1, merge the standalone
    /// One_Map_To_Rule_Them_All_Settings.cfg into the main BepInEx config as [Server]
    /// sections, then rename the old file to .bak. Client-side
    /// config sections (MapPin.*, Radar.*) are prefixed with [Client.*]. This ensures
    /// a single config file for all server/locked overrides.
    /// </summary>
    public static class ConfigMigration
    {
        // Old v1.1 config file format was INI
        private const string OldServerFileName = "One_Map_To_Rule_Them_All_Settings.cfg";

        /// <summary>
        /// Migrate from v1.1 to v1.2. Merges standalone server config into the
        /// main BepInEx config as [Server] sections, prefixes legacy client
        /// sections with [Client.*], then renames the old file to .bak.
        /// </summary>
        public static void MigrateIfNeeded(ConfigFile config)
        {
            // The legacy file is looked up in the BepInEx config root, not next to the main config
            // file.
            string oldServerPath = Path.Combine(BepInEx.Paths.ConfigPath, OldServerFileName);
            string mainConfigPath = config.ConfigFilePath;

            bool legacyStandaloneExists = File.Exists(oldServerPath);
            string mainContent = File.Exists(mainConfigPath) ? File.ReadAllText(mainConfigPath) : "";
            bool hasUnprefixedClientSections = HasUnprefixedClientSections(mainContent);

            // Nothing to do when there is no legacy file and no plain MapPin./Radar. header; this
            // keeps migration idempotent once both steps have run.
            if (!legacyStandaloneExists && !hasUnprefixedClientSections)
            {
                return;
            }

            try
            {
                // Client headers are prefixed before the server sections are appended, so the
                // appended Server.* headers are never touched by the prefix pass.
                string newContent = hasUnprefixedClientSections ? PrefixClientSections(mainContent) : mainContent;

                if (legacyStandaloneExists)
                {
                    var legacyEntries = ParseIni(oldServerPath);
                    // An empty or comment-only legacy file adds nothing, but it is still renamed
                    // to .bak below so migration does not repeat.
                    if (legacyEntries.Count > 0)
                    {
                        var sb = new StringBuilder(newContent);
                        string currentSection = null;

                        // Entries arrive in file order, so a section header is only written when
                        // the section changes; a section that reappears later in the legacy file
                        // gets a second header.
                        foreach (var (section, key, value) in legacyEntries)
                        {
                            string mainSection = "Server." + section;
                            if (mainSection != currentSection)
                            {
                                sb.AppendLine();
                                sb.AppendLine($"[{mainSection}]");
                                currentSection = mainSection;
                            }
                            sb.AppendLine($"{key} = {value}");
                        }

                        newContent = sb.ToString();
                    }

                    // The legacy file is renamed before the main config is written; if the write
                    // then fails, the merged entries exist only in the .bak file.
                    RenameOld(oldServerPath);
                }

                // The main config is rewritten on disk first and then reloaded, so the ConfigFile
                // picks up the new Client.* and Server.* sections.
                File.WriteAllText(mainConfigPath, newContent, Encoding.UTF8);
                config.Reload();

                var actions = new List<string>();
                if (hasUnprefixedClientSections)
                    actions.Add("renamed client sections to Client.* prefix");
                if (legacyStandaloneExists)
                    actions.Add("merged One_Map_To_Rule_Them_All_Settings.cfg into Server.* sections");
                ModSettings.Log?.LogInfo($"[ConfigMigration] {string.Join("; ", actions)}.");
            }
            catch (Exception ex)
            {
                ModSettings.Log?.LogWarning($"[ConfigMigration] Migration failed: {ex.Message}");
            }
        }

        /// <summary>Detect legacy client section headers that still use plain [MapPin] / [Radar] names.</summary>
        private static bool HasUnprefixedClientSections(string content)
        {
            foreach (var line in content.Split('\n'))
            {
                string trimmed = line.Trim();
                // Only dotted headers such as [MapPin.X] count; a bare [MapPin] header does not
                // trigger migration.
                if (trimmed.StartsWith("[MapPin.") || trimmed.StartsWith("[Radar."))
                    return true;
            }
            return false;
        }

        /// <summary>Replace legacy client section headers with [Client.*] prefix names.</summary>
        private static string PrefixClientSections(string content)
        {
            string[] lines = content.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string trimmed = lines[i].Trim();
                // The Client. check can never be true here, since a line starting with [MapPin. or
                // [Radar. cannot also start with [Client.
                if ((trimmed.StartsWith("[MapPin.") || trimmed.StartsWith("[Radar.")) &&
                    !trimmed.StartsWith("[Client."))
                {
                    // Example: "[Radar.Range]" becomes "[Client.Radar.Range]". The trimmed text
                    // replaces the line, so leading whitespace and a trailing "\r" are dropped.
                    lines[i] = "[Client." + trimmed.Substring(1);
                }
            }
            return string.Join("\n", lines);
        }

        /// <summary>Parse an INI file into (section, key, value) tuples, skipping comments.</summary>
        private static List<(string section, string key, string value)> ParseIni(string path)
        {
            var result = new List<(string, string, string)>();
            string currentSection = "";

            foreach (string rawLine in File.ReadAllLines(path))
            {
                string trimmed = rawLine.Trim();
                if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("#"))
                    continue;

                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    currentSection = trimmed.Substring(1, trimmed.Length - 2).Trim();
                    continue;
                }

                int eq = trimmed.IndexOf('=');
                // Lines with no '=', a leading '=', or appearing before any section header are
                // skipped.
                if (eq < 1 || string.IsNullOrEmpty(currentSection))
                    continue;

                string key = trimmed.Substring(0, eq).Trim();
                // Only the first '=' splits, so values may themselves contain '='.
                string value = trimmed.Substring(eq + 1).Trim();

                if (string.IsNullOrEmpty(key))
                    continue;

                result.Add((currentSection, key, value));
            }

            return result;
        }

        /// <summary>Move existing data files from the config root to the subfolder.</summary>
        public static void MigrateFilesToSubfolder()
        {
            string oldFolder = BepInEx.Paths.ConfigPath;
            string newFolder = ModSettings.ModFolder;

            string oldCreatures = Path.Combine(oldFolder, "OneMapToRuleThemAll.creatures.txt");
            string newCreatures = Path.Combine(newFolder, "OneMapToRuleThemAll.creatures.txt");
            // An existing file in the mod folder is never overwritten; the root copy is then left
            // in place.
            if (File.Exists(oldCreatures) && !File.Exists(newCreatures))
            {
                File.Move(oldCreatures, newCreatures);
                ModSettings.Log?.LogInfo("[ConfigMigration] Moved creatures.txt to subfolder.");
            }

            foreach (string oldFile in Directory.GetFiles(oldFolder, "*.customprefabs.txt"))
            {
                string newFile = Path.Combine(newFolder, Path.GetFileName(oldFile));
                if (!File.Exists(newFile))
                {
                    File.Move(oldFile, newFile);
                    ModSettings.Log?.LogInfo($"[ConfigMigration] Moved {Path.GetFileName(oldFile)} to subfolder.");
                }
            }
        }

        private static void RenameOld(string oldPath)
        {
            string backupPath = oldPath + ".bak";
            // A previous backup is deleted first because File.Move throws when the target exists.
            if (File.Exists(backupPath))
                File.Delete(backupPath);
            File.Move(oldPath, backupPath);
        }
    }
}
