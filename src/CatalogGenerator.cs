using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace OneMapToRuleThemAll
{
    // The classifier behind the exact-name identity table, the mod-prefab scan and
    // om_gencatalog. It reads only the prefab itself (components, names, localized
    // name, drop item) and the mod's hardcoded model, so its answer depends on the
    // prefab set, the language and the mod version: the identity cache fingerprint.
    //
    // A prefab is first given a category by its components. Its group is then the
    // model keyword of a matching type that its yield or its name carries (the
    // legacy substring grammar, translated to one group per prefab); with no such
    // keyword the group is derived from its localized name, its yield or its own name.
    public static class CatalogGenerator
    {
        // One classifier answer. A struct: callers read an answer they did not find.
        public struct Classified
        {
            public bool Tracked;
            public string GroupId;
            public string Type;
            public string Display;
            public string Icon;
            // The object has a name of its own, not just its prefab name.
            public bool Named;
        }

        // Items that every tree, stump or rock yields; such a yield says nothing about the object.
        private static readonly HashSet<string> BulkItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood", "Stone", "Grausten", "Resin" };

        // Curated wild structures: built like a piece (WearNTear, Piece) but standing in the
        // world on their own, filed as landmarks.
        private static readonly HashSet<string> WildStructures = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Beehive" };

        // The model's rows (Type, Keyword, Icon) with their squashed keyword, read once: the
        // stock keyword set.
        private static List<(CatalogEntry Row, string Key)> _model;

        public static bool IsBulkYield(string itemId)
            => !string.IsNullOrEmpty(itemId) && BulkItems.Contains(itemId);

        public static bool IsWildStructure(string prefabName)
            => !string.IsNullOrEmpty(prefabName) && WildStructures.Contains(PrefabIndex.CleanName(prefabName));

        // "Copper vein" -> "CopperVein": every word capitalised, separators removed.
        public static string PascalAbbr(string display)
        {
            if (string.IsNullOrEmpty(display)) return "";
            var sb = new StringBuilder(display.Length);
            bool wordStart = true;
            foreach (char c in display)
            {
                if (!char.IsLetterOrDigit(c)) { wordStart = true; continue; }
                sb.Append(wordStart ? char.ToUpperInvariant(c) : c);
                wordStart = false;
            }
            return sb.ToString();
        }

        public static Classified Classify(GameObject prefab) => Classify(prefab, fragment: false);

        // The parent ore of minable remains (*_frac and the like): the group the remains
        // would have as a whole object. Null when the prefab is not remains of an ore.
        public static string FragmentGroupId(GameObject prefab)
        {
            Classified c = Classify(prefab, fragment: true);
            return c.Tracked && c.Type == "Ore" ? c.GroupId : null;
        }

        // A zone location is known only by its prefab name: a model location keyword it
        // carries, else the keyword the mod scan derives from the name (its catalog row's).
        // A location drops nothing, so it has no icon.
        public static Classified ClassifyLocation(string prefabName)
        {
            string name = PrefabIndex.CleanName(prefabName);
            if (name.Length == 0) return default;
            CatalogEntry row = BestModelRow("Location", name, null);
            string group = row != null ? row.Keyword : CustomPrefabScanner.DeriveLocationKeyword(name);
            if (string.IsNullOrEmpty(group)) return default;
            return new Classified
            {
                Tracked = true, GroupId = group, Type = "Location",
                Display = row?.Display ?? group, Icon = "", Named = row != null,
            };
        }

        private static Classified Classify(GameObject prefab, bool fragment)
        {
            if (prefab == null) return default;
            string name = PrefabIndex.CleanName(prefab);
            if (name.Length == 0 || prefab.GetComponent<Player>() != null) return default;
            // Remains are never an object of their own; FragmentGroupId asks for them alone.
            if (PrefabIndex.IsFractureDebris(name) != fragment) return default;

            string category = Category(prefab, name);
            if (category == null) return default;
            if (category == "Location" && prefab.GetComponent<Location>() != null) return ClassifyLocation(name);

            string display = PrefabIndex.ResolveDisplayName(prefab);
            string icon = PrefabIndex.ResolveDropIcon(prefab) ?? "";
            bool named = !string.IsNullOrEmpty(display) && !display.StartsWith("$", StringComparison.Ordinal)
                         && !string.Equals(display, name, StringComparison.OrdinalIgnoreCase);

            CatalogEntry row = BestModelRow(category, name, icon);
            // A branch or a stone lying on the ground is not worth a pin.
            if (row == null && category == "Pickable" && IsBulkYield(icon)) return default;

            string group = row != null ? row.Keyword : DeriveGroup(name, named ? display : null, category == "Ore" ? icon : null);
            if (string.IsNullOrEmpty(group)) return default;
            return new Classified
            {
                Tracked = true,
                GroupId = group,
                Type = row != null ? row.Type : category,
                Display = named ? display : group,
                Icon = icon,
                Named = named,
            };
        }

        // The category the components give, or null for an object that is never pinned.
        // Spawners come first: a creature nest is also Destructible but never a deposit.
        private static string Category(GameObject go, string name)
        {
            if (go.GetComponent<SpawnArea>() != null) return "Spawner";
            if (go.GetComponent<Pickable>() != null) return "Pickable";
            if (go.GetComponent<Location>() != null) return "Location";
            if (go.GetComponent<Character>() != null || go.GetComponent<Fish>() != null) return "Creature";
            if (go.GetComponent<TreeBase>() != null) return "Tree";
            if (go.GetComponent<MineRock>() != null || go.GetComponent<MineRock5>() != null
                || go.GetComponent<ResourceRoot>() != null) return "Ore";
            var destructible = go.GetComponent<Destructible>();
            if (destructible != null)
            {
                // A deposit: it turns into a mine rock, or it yields something besides bulk.
                GameObject spawned = destructible.m_spawnWhenDestroyed;
                if (spawned != null && (spawned.GetComponent<MineRock>() != null || spawned.GetComponent<MineRock5>() != null))
                    return "Ore";
                string yield = PrefabIndex.ResolveDropIcon(go);
                return !string.IsNullOrEmpty(yield) && !IsBulkYield(yield) ? "Ore" : null;
            }
            return IsWildStructure(name) ? "Location" : null;
        }

        // The model row that fits best: yielding the row's item counts more than carrying its
        // keyword in the name, and the longer keyword wins a tie ("MushroomYellow" over
        // "Mushroom"). A breakable prop filed as a landmark (a mud pile) matches a location
        // keyword. Only pickable and ore rows name what the object yields.
        private static CatalogEntry BestModelRow(string category, string name, string icon)
        {
            string key = Squash(name);
            CatalogEntry best = null;
            int bestScore = 0, bestLength = 0;
            foreach (var (row, keyword) in Model())
            {
                bool sameType = string.Equals(row.Type, category, StringComparison.OrdinalIgnoreCase);
                if (!sameType && !(category == "Ore" && string.Equals(row.Type, "Location", StringComparison.OrdinalIgnoreCase)))
                    continue;
                bool yields = !string.IsNullOrEmpty(icon) && string.Equals(icon, row.Icon, StringComparison.OrdinalIgnoreCase)
                              && (row.Type == "Pickable" || row.Type == "Ore");
                int score = (yields ? 2 : 0) + (key.Contains(keyword) ? 1 : 0);
                if (score == 0 || score < bestScore || (score == bestScore && keyword.Length <= bestLength)) continue;
                best = row;
                bestScore = score;
                bestLength = keyword.Length;
            }
            return best;
        }

        // A group no model keyword answers: the localized name when there is one, else an
        // ore's yield (size variants of one rock share it), else the prefab name without its
        // variant digits.
        private static string DeriveGroup(string name, string display, string oreYield)
        {
            if (!string.IsNullOrEmpty(display))
            {
                string fromDisplay = Identifier(display);
                if (fromDisplay.Length > 0) return fromDisplay;
            }
            if (!string.IsNullOrEmpty(oreYield)) return Identifier(oreYield);
            string id = Identifier(name);
            string trimmed = id.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
            return trimmed.Length > 0 ? trimmed : id;
        }

        private static List<(CatalogEntry Row, string Key)> Model()
        {
            if (_model != null) return _model;
            try
            {
                _model = ObjectCatalog.GenerateFromCurrentModel()
                    .Where(e => !string.IsNullOrEmpty(e.Type))
                    .Select(e => (e, Squash(e.Keyword)))
                    .Where(m => m.Item2.Length > 0)
                    .ToList();
            }
            catch (Exception e)
            {
                // Not cached, so the next call tries again.
                ModSettings.Log?.LogWarning($"[CatalogGenerator] model keywords unavailable: {e.Message}");
                return new List<(CatalogEntry Row, string Key)>();
            }
            return _model;
        }

        // Letters and digits only, case kept: "Pile of Rubble" -> "PileofRubble".
        private static string Identifier(string s)
            => s == null ? "" : new string(s.Where(char.IsLetterOrDigit).ToArray());

        // The form names and keywords are compared in: "giant_skull" and "GiantSkull" agree.
        private static string Squash(string s) => Identifier(s).ToLowerInvariant();

        // ---- om_gencatalog -----------------------------------------------------

        // Writes catalog.generated.txt: one row per group the classifier finds in the live
        // prefab set and the enabled zone locations, with the prefabs it holds in a comment.
        // The name does not end in .catalog.txt, so the catalog never loads it.
        public static void Generate(Terminal context)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) { context?.AddString("OneMapToRuleThemAll: ZNetScene not ready (load a world first)."); return; }

            var groups = new Dictionary<string, (CatalogEntry Entry, List<string> Prefabs)>(StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int prefabs = 0, locations = 0;
            foreach (GameObject go in scene.m_prefabs)
            {
                if (go == null) continue;
                string name = PrefabIndex.CleanName(go);
                if (name.Length == 0 || !seen.Add(name)) continue;
                try
                {
                    if (AddRow(groups, Classify(go), name, "General")) prefabs++;
                }
                catch (Exception ex) { ModSettings.Log?.LogWarning($"[om_gencatalog] {name}: {ex.Message}"); }
            }

            ZoneSystem zone = ZoneSystem.instance;
            if (zone?.m_locations != null)
                foreach (ZoneSystem.ZoneLocation loc in zone.m_locations)
                {
                    if (loc == null || !loc.m_enable || string.IsNullOrEmpty(loc.m_prefabName)) continue;
                    if (!seen.Add(loc.m_prefabName)) continue;
                    if (AddRow(groups, ClassifyLocation(loc.m_prefabName), loc.m_prefabName, CustomPrefabScanner.MapBiome(loc.m_biome) ?? "General")) locations++;
                }

            var sb = new StringBuilder();
            sb.AppendLine("# OneMapToRuleThemAll — GENERATED catalog proposal (review only; never loaded)");
            sb.AppendLine($"# plugin {Plugin.PluginVersion}   groups={groups.Count}   prefabs={prefabs}   zone-locations={locations}");
            sb.AppendLine("# Keyword = the group id the classifier gives these exact prefab names (the comment");
            sb.AppendLine("# after each row lists them). Biome comes from ZoneSystem for locations, else General.");
            sb.AppendLine("# To adopt rows, copy them into a *.catalog.txt file.");
            sb.AppendLine("#");
            sb.AppendLine("# Format:  Biome | Type | Keyword | Display | Abbr | Icon");
            string lastType = null;
            foreach (var g in groups.Values.OrderBy(g => g.Entry.Type, StringComparer.OrdinalIgnoreCase)
                         .ThenBy(g => g.Entry.Biome, StringComparer.OrdinalIgnoreCase)
                         .ThenBy(g => g.Entry.Keyword, StringComparer.OrdinalIgnoreCase))
            {
                if (g.Entry.Type != lastType)
                {
                    sb.AppendLine();
                    sb.AppendLine("# ── " + g.Entry.Type + " ─────────────────────────────────────────────");
                    lastType = g.Entry.Type;
                }
                sb.AppendLine(g.Entry.Serialize() + "   # " + string.Join(";", g.Prefabs));
            }

            string path = Path.Combine(ModSettings.ModFolder, "catalog.generated.txt");
            try
            {
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                string okMsg = $"OneMapToRuleThemAll: generated {groups.Count} catalog rows " +
                    $"({prefabs} prefabs, {locations} locations) to {path}";
                context?.AddString(okMsg);
                ModSettings.Log?.LogInfo($"[om_gencatalog] {okMsg}");
            }
            catch (Exception ex)
            {
                string fail = "OneMapToRuleThemAll: catalog generation failed: " + ex.Message;
                context?.AddString(fail);
                ModSettings.Log?.LogWarning($"[om_gencatalog] {fail}");
            }
        }

        // Adds a tracked answer to its group's row (the first prefab of a group sets it).
        private static bool AddRow(Dictionary<string, (CatalogEntry Entry, List<string> Prefabs)> groups,
            Classified c, string prefab, string biome)
        {
            if (!c.Tracked) return false;
            string key = c.Type + "|" + c.GroupId;
            if (!groups.TryGetValue(key, out var group))
            {
                string display = string.IsNullOrEmpty(c.Display) ? c.GroupId : c.Display;
                group = (new CatalogEntry
                {
                    Biome = biome, Type = c.Type, Keyword = c.GroupId, Display = display,
                    Abbr = PascalAbbr(display), Icon = c.Icon ?? "",
                }, new List<string>());
                groups[key] = group;
            }
            group.Prefabs.Add(prefab);
            return true;
        }
    }
}
