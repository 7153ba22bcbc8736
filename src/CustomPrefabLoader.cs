/*
 * Reads every "*.customprefabs.txt" file in the mod folder and turns each colon-separated line
 * into a custom pickable, ore, location or critter entry in the shared WorldObjectConfig lists.
 * Each load first removes what the previous load added, then parses the files, then writes each
 * custom pickable category's keyword list back into its server config entries. Icon item names
 * collected along the way are handed to RadarIconLoader at the end. The two config files are
 * remembered on the first LoadAll, so Reload does nothing until LoadAll has run once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace OneMapToRuleThemAll;

public static class CustomPrefabLoader
{
    // loading sources

    private static ConfigFile _serverConfig;
    private static ConfigFile _clientConfig;

    // file reload

    public static void Reload()
    {
        // Both files are set only by LoadAll, so a Reload before the first load is ignored.
        if (_serverConfig == null || _clientConfig == null) return;

        // Custom entries are rebuilt before WorldObjectConfig reloads, and icons are rebuilt last
        // so they see the new custom icon map; icon loading waits until ObjectDB exists.
        LoadAll(_serverConfig, _clientConfig);
        WorldObjectConfig.Reload(); 

        if (ObjectDB.instance != null)
            RadarIconLoader.LoadAll(ObjectDB.instance);
    }

    // loading

    private static readonly Dictionary<string, string> _pendingCustomIcons
        = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public static void LoadAll(ConfigFile serverConfig, ConfigFile clientConfig)
    {
        _serverConfig = serverConfig;
        _clientConfig = clientConfig;

        _pendingCustomIcons.Clear();
        WorldObjectConfig.CustomOresKeywords.Clear();
        WorldObjectConfig.CustomLocationsKeywords.Clear();

        // The previous custom names are copied before the sets are cleared, because they are
        // needed next to strip only the categories this loader added from the shared lists;
        // without this a reload would keep stale or duplicate categories.
        var prevPickable = new HashSet<string>(_customPickableBiomes, StringComparer.OrdinalIgnoreCase);
        var prevCritter  = new HashSet<string>(_customCritterCategories, StringComparer.OrdinalIgnoreCase);
        _customPickableBiomes.Clear();
        _customCritterCategories.Clear();

        WorldObjectConfig.PickableCategories.RemoveAll(c => prevPickable.Contains(c.CategoryName));
        WorldObjectConfig.BiomeCritterCategories.RemoveAll(c => prevCritter.Contains(c.CategoryName));

        string dir = ModSettings.ModFolder;
        // With no mod folder the lists stay emptied and no icons are registered, so the previous
        // custom icon map stays in RadarIconLoader.
        if (!Directory.Exists(dir)) return;

        foreach (string file in Directory.GetFiles(dir, "*.customprefabs.txt"))
            LoadFile(file);

        // Only categories created here are synced, so keywords merged into a pre-existing category
        // are not written back to config. Each entry was bound with the first keyword seen as its
        // default; here it is overwritten with the full comma list, e.g. keywords "A" and "B" give
        // "A,B".
        foreach (string biome in _customPickableBiomes)
        {
            PickableCategory cat = WorldObjectConfig.PickableCategories
                .FirstOrDefault(c => string.Equals(c.CategoryName, biome,
                                                   StringComparison.OrdinalIgnoreCase));
            if (cat == null) continue;

            string discJoined  = string.Join(",", cat.DiscoveryKeywords);
            string radarJoined = string.Join(",", cat.RadarKeywords);

            // Assigned only when the text differs, so an unchanged list does not set the entry
            // again.
            if (cat.TrackedDiscoveryEntry != null && cat.TrackedDiscoveryEntry.Value != discJoined)
                cat.TrackedDiscoveryEntry.Value = discJoined;

            if (cat.TrackedRadarEntry != null && cat.TrackedRadarEntry.Value != radarJoined)
                cat.TrackedRadarEntry.Value = radarJoined;
        }

        RadarIconLoader.RegisterCustomIcons(_pendingCustomIcons);
    }

    private static void LoadFile(string path)
    {
        // Both extensions are stripped, so "Foo.customprefabs.txt" gives the tag "Foo".
        string modTag = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(path));

        foreach (string rawLine in File.ReadAllLines(path))
        {
            string line = rawLine.Trim();
            // Everything after the first '#' is a comment, so no field can contain '#'.
            int commentIdx = line.IndexOf('#');
            if (commentIdx >= 0) line = line.Substring(0, commentIdx).Trim();
            if (string.IsNullOrEmpty(line)) continue;

            string[] parts = line.Split(':');
            // Lines with fewer than three colon-separated fields, or an unknown first field, are
            // skipped without notice.
            if (parts.Length < 3) continue;

            string category = parts[0].Trim().ToLowerInvariant();

            switch (category)
            {
                case "pickable":
                    LoadPickable(parts, modTag);
                    break;
                case "ore":
                    LoadOre(parts);
                    break;
                case "location":
                    LoadLocation(parts);
                    break;
                case "critter":
                    LoadCritter(parts);
                    break;
            }
        }
    }

    /// <summary>
    /// Expects pickable:biome:keyword:displayName[:enabled[:iconItem]]. The first line for a biome
    /// creates its category and binds its config section; later lines for it only add keywords.
    /// </summary>
    private static void LoadPickable(string[] parts, string modTag)
    {
        if (parts.Length < 4) return;

        string biome              = parts[1].Trim();
        // "Modded" is replaced by the file's tag, so each mod file gets its own category; the
        // category name is also the config section suffix.
        if (string.Equals(biome, "Modded", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(modTag))
            biome = modTag;

        string keyword                    = parts[2].Trim();
        string localisationKeyword        = parts[3].Trim();
        bool   enabled                    = parts.Length  < 5
                                            || ParseEnabled(parts[4]);
        string iconItemName               = parts.Length >= 6 ? parts[5].Trim() : "";

        if (!enabled || string.IsNullOrEmpty(keyword) || string.IsNullOrEmpty(biome)) return;
        PickableCategory cat = WorldObjectConfig.PickableCategories
            .FirstOrDefault(c => string.Equals(c.CategoryName, biome,
                                               StringComparison.OrdinalIgnoreCase));

        if (cat == null)
        {
            cat = new PickableCategory
            {
                CategoryName = biome,
            };

            string cfgSection = "Server.CustomPickables." + biome;

            cat.DiscoveryRadiusEntry = _serverConfig.Bind(
                cfgSection, "DiscoveryRadius", 6.0f,
                $"How close (meters) the player must approach a {biome} pickable " +
                "to trigger a discovery pin. Maximum 150.");

            cat.RadarRadiusEntry = _serverConfig.Bind(
                cfgSection, "RadarRadius", 50.0f,
                $"How close (meters) the player must be to a {biome} pickable " +
                "for its radar pin to appear. Maximum 150.");

            // The radii are read once when the category is created, so an edited radius entry is
            // picked up on the next load only through a fresh category.
            cat.ActiveDiscoveryRadius = cat.DiscoveryRadiusEntry.Value;
            cat.ActiveRadarRadius   = cat.RadarRadiusEntry.Value;

            cat.DiscoveryKeywords = Array.Empty<string>();
            cat.RadarKeywords     = Array.Empty<string>();

            cat.TrackedDiscoveryEntry = _serverConfig.Bind(
                cfgSection, "TrackedDiscovery", keyword,
                $"Comma-separated keywords for {biome} pickables (custom).");

            cat.TrackedRadarEntry = _serverConfig.Bind(
                cfgSection, "TrackedRadar", keyword,
                $"Comma-separated keywords for {biome} pickables radar (custom).");

            WorldObjectConfig.PickableCategories.Add(cat);
            _customPickableBiomes.Add(biome);
        }

        // Distinct with an ignore-case comparer keeps a repeated keyword line from adding a
        // duplicate.
        cat.DiscoveryKeywords = cat.DiscoveryKeywords.Append(keyword).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        cat.RadarKeywords     = cat.RadarKeywords.Append(keyword).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        AutoPinConfig.EnsureAbbreviationEntry(keyword, DefaultAbbr(keyword, localisationKeyword), _serverConfig);

        if (!string.IsNullOrEmpty(iconItemName))
            _pendingCustomIcons[keyword] = iconItemName;
    }

    private static readonly HashSet<string> _customPickableBiomes   = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> _customCritterCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Expects ore:keyword:displayName[:enabled[:iconItem]]; the display name only feeds the
    /// default abbreviation.
    /// </summary>
    private static void LoadOre(string[] parts)
    {
        if (parts.Length < 3) return;

        string keyword    = parts[1].Trim();
        string localisationKeyword = parts[2].Trim();
        bool   enabled    = parts.Length < 4 || ParseEnabled(parts[3]);
        string iconItemName = parts.Length >= 5 ? parts[4].Trim() : "";

        if (!enabled || string.IsNullOrEmpty(keyword)) return;

        WorldObjectConfig.CustomOresKeywords.Add(keyword);
        AutoPinConfig.EnsureAbbreviationEntry(keyword, DefaultAbbr(keyword, localisationKeyword), _serverConfig);

        if (!string.IsNullOrEmpty(iconItemName))
            _pendingCustomIcons[keyword] = iconItemName;
    }

    /// <summary>
    /// Same field layout as ore, added to the custom locations list instead.
    /// </summary>
    private static void LoadLocation(string[] parts)
    {
        if (parts.Length < 3) return;

        string keyword    = parts[1].Trim();
        string localisationKeyword = parts[2].Trim();
        bool   enabled    = parts.Length < 4 || ParseEnabled(parts[3]);
        string iconItemName = parts.Length >= 5 ? parts[4].Trim() : "";

        if (!enabled || string.IsNullOrEmpty(keyword)) return;

        WorldObjectConfig.CustomLocationsKeywords.Add(keyword);
        AutoPinConfig.EnsureAbbreviationEntry(keyword, DefaultAbbr(keyword, localisationKeyword), _serverConfig);

        if (!string.IsNullOrEmpty(iconItemName))
            _pendingCustomIcons[keyword] = iconItemName;
    }

    /// <summary>
    /// Expects critter:category:displayName:prefab with an optional icon item and toggle. With five
    /// fields the fifth is read as the toggle if it is "true" or "false", otherwise as the icon
    /// item, so "critter:C:N:P:false" disables the line while "critter:C:N:P:Item" uses "Item" as
    /// icon. Without an icon item the prefab name is used.
    /// </summary>
    private static void LoadCritter(string[] parts)
    {
        if (parts.Length < 4) return;

        
        string catName      = parts[1].Trim();
        string displayName  = parts[2].Trim();
        string prefabName   = parts[3].Trim();
        string iconItemName = parts.Length >= 5 ? parts[4].Trim() : prefabName;
        bool enabled = true;
        if (parts.Length >= 6)
        {
            enabled = ParseEnabled(parts[5]);
        }
        else if (parts.Length >= 5)
        {
            string maybeToggle = parts[4].Trim().ToLowerInvariant();
            if (maybeToggle == "true" || maybeToggle == "false")
            {
                enabled = ParseEnabled(parts[4]);
                iconItemName = prefabName; 
            }
        }

        if (!enabled || string.IsNullOrEmpty(catName) || string.IsNullOrEmpty(prefabName)) return;

        string derivedKw = WorldObjectConfig.DeriveMatchKeyword(prefabName);

        BiomeCritterCategory cat = WorldObjectConfig.BiomeCritterCategories
            .FirstOrDefault(c => string.Equals(c.CategoryName, catName,
                                               StringComparison.OrdinalIgnoreCase));

        if (cat == null)
        {
            cat = new BiomeCritterCategory { CategoryName = catName };
            // New critter categories get a fixed 50 m radar radius with no config entry.
            cat.ActiveRadarRadius = 50f;
            WorldObjectConfig.BiomeCritterCategories.Add(cat);
            _customCritterCategories.Add(catName);
        }

        
        // A creature is skipped when both its derived keyword and display name already exist in
        // the category, ignoring case.
        if (cat.CreatureDefinitions.Any(d =>
                string.Equals(d.Item1, derivedKw, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(d.Item2, displayName, StringComparison.OrdinalIgnoreCase)))
            return;

        
        cat.CreatureDefinitions.Add((derivedKw, displayName, iconItemName));
    }

    /// <summary>
    /// Anything other than "false" enables, so "no" or "0" still count as enabled.
    /// </summary>
    private static bool ParseEnabled(string s) => !string.Equals(s.Trim(), "false", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A display name with two or more words becomes an uppercase acronym capped at five letters,
    /// e.g. "red cave glow" gives "RCG" and six words keep the first five initials. Otherwise the
    /// keyword itself is used, cut to six characters, e.g. "Blackberry" gives "Blackb". Empty words
    /// from doubled spaces or underscores are dropped, so each word has a first letter.
    /// </summary>
    private static string DefaultAbbr(string keyword, string displayName)
    {
        string[] words = displayName.Split(new[] { ' ', '_' },
            System.StringSplitOptions.RemoveEmptyEntries);

        if (words.Length >= 2)
        {
            string acronym = string.Concat(
                words.Select(w => char.ToUpper(w[0])));
            return acronym.Length > 5 ? acronym.Substring(0, 5) : acronym;
        }

        return keyword.Length <= 6 ? keyword : keyword.Substring(0, 6);
    }
}
