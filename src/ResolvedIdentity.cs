using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace OneMapToRuleThemAll;

// Resolved plain-language identities, keyed by EXACT prefab name.
//
// The table is built from the two collections that hold every prefab that can
// exist in the world: ZNetScene's m_prefabs and ZoneSystem's m_locations. There
// is no pattern matching in identification afterwards: an object is tracked iff
// its exact name is a key.
public static class ResolvedIdentity
{
    private static bool _built;
    public static bool IsBuilt => _built;
    public static int Count => _table.Count;

    // name -> (groupId, type); an untracked entry means exact-name-known untracked.
    private static readonly Dictionary<string, CatalogGenerator.Classified> _table =
        new Dictionary<string, CatalogGenerator.Classified>(StringComparer.OrdinalIgnoreCase);

    // rawName -> groupId cache for the call sites that only receive the raw
    // game name ("X (Clone)").
    private static readonly Dictionary<string, string> _rawNameGroups =
        new Dictionary<string, string>(StringComparer.Ordinal);

    // How the last build obtained its answers: "cache" when the table was loaded
    // from disk, "classified" when the classifier ran. Reported by verify-cache.
    public static string LastBuildSource { get; private set; } = "none";

    // The only types an override may resolve to.
    private static readonly string[] CanonicalTypes =
        { "Pickable", "Ore", "Location", "Creature", "Spawner", "Tree" };

    // ---- on-disk cache ------------------------------------------------------
    // The cache holds the classifier's table of tracked prefabs. It is keyed by a
    // fingerprint of the mod version, the language, the prefab set and the enabled
    // locations; any change there makes the file stale and it is rebuilt.
    private const string CacheFileName = "OneMapToRuleThemAll.identity.cache";
    private const string FingerprintMarker = "# fingerprint: ";
    private const string RowCountMarker = "# rows: ";
    // A file without its terminator line was cut short and is rejected.
    private const string TerminatorLine = "# end";

    private static string CachePath => Path.Combine(ModSettings.ModFolder, CacheFileName);

    private static bool _loggedNotReady;

    // Where localization is unavailable this returns null, and Build() classifies
    // WITHOUT the cache.
    private static string ComputeFingerprint(ZNetScene scene, ZoneSystem zone)
    {
        try
        {
            var lang = PrefabIndex.LocalizationState();
            if (lang == null) return null; // not ready yet: classify live, cache nothing

            int n = 0, xor = 17; long sum = 0;
            foreach (var go in scene.m_prefabs)
            {
                if (go == null) continue;
                string name = PrefabIndex.CleanName(go);
                if (string.IsNullOrEmpty(name)) continue;
                int h = StringExtensionMethods.GetStableHashCode(name);
                n++; xor ^= h; sum += h;
            }

            // locations: enabled ones only
            int ln = 0, lxor = 17;
            if (zone?.m_locations != null)
                foreach (var loc in zone.m_locations)
                {
                    if (loc == null || !loc.m_enable) continue;
                    string name = loc.m_prefabName;
                    if (string.IsNullOrEmpty(name)) continue;
                    ln++; lxor ^= StringExtensionMethods.GetStableHashCode(name);
                }

            return $"{Plugin.PluginVersion}|{lang}|{n}|" +
                   $"{xor}|{sum}|{ln}|{lxor}";
        }
        catch (Exception e)
        {
            ModSettings.Log?.LogWarning($"[ResolvedIdentity] fingerprint failed: {e.Message}");
            return null;
        }
    }

    // Reads the cache and repopulates _table as side effects. Returns false if
    // the file is missing, stale, or unreadable — the caller then reclassifies.
    private static bool TryLoadCache(string fingerprint)
    {
        try
        {
            string path = CachePath;
            if (!File.Exists(path)) return false;

            string[] lines = File.ReadAllLines(path);

            bool fingerprintMatched = false;
            bool sawEnd = false;
            int declaredRows = -1;
            var loaded = new Dictionary<string, CatalogGenerator.Classified>(
                StringComparer.OrdinalIgnoreCase);

            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("#", StringComparison.Ordinal))
                {
                    if (line.StartsWith(FingerprintMarker, StringComparison.Ordinal))
                        fingerprintMatched = string.Equals(
                            line.Substring(FingerprintMarker.Length).Trim(),
                            fingerprint, StringComparison.Ordinal);
                    else if (line.StartsWith(RowCountMarker, StringComparison.Ordinal))
                        int.TryParse(line.Substring(RowCountMarker.Length).Trim(),
                            out declaredRows);
                    else if (string.Equals(line, TerminatorLine, StringComparison.Ordinal))
                        sawEnd = true;
                    continue;
                }
                if (!fingerprintMatched) return false;

                string[] parts = line.Split('|');
                if (parts.Length < 3) return false;
                string name = parts[0].Trim();
                string group = parts[1].Trim();
                string type = parts[2].Trim();
                if (name.Length == 0 || group.Length == 0) return false; // corrupt row
                loaded[name] = new CatalogGenerator.Classified
                {
                    Tracked = true, GroupId = group, Type = type,
                };
            }

            if (!fingerprintMatched) return false;
            if (!sawEnd)
            {
                ModSettings.Log?.LogWarning(
                    "[ResolvedIdentity] cache is missing its end marker (truncated write?); reclassifying.");
                return false;
            }
            if (declaredRows >= 0 && declaredRows != loaded.Count)
            {
                ModSettings.Log?.LogWarning(
                    $"[ResolvedIdentity] cache row count mismatch (declared {declaredRows}, read {loaded.Count}); reclassifying.");
                return false;
            }
            if (loaded.Count == 0) return false;

            _table.Clear();
            foreach (var kv in loaded) _table[kv.Key] = kv.Value;
            return true;
        }
        catch (Exception e)
        {
            ModSettings.Log?.LogWarning($"[ResolvedIdentity] cache read failed: {e.Message}");
            return false;
        }
    }

    // Writes every TRACKED entry through a temporary file; untracked entries are
    // left to the classifier.
    private static void WriteCache(string fingerprint)
    {
        if (string.IsNullOrEmpty(fingerprint)) return;
        try
        {
            var rows = new List<string>();
            foreach (var kv in _table)
            {
                if (!kv.Value.Tracked || string.IsNullOrEmpty(kv.Value.GroupId)) continue;
                rows.Add($"{kv.Key}|{kv.Value.GroupId}|{kv.Value.Type}");
            }

            var sb = new StringBuilder();
            sb.AppendLine("# OneMapToRuleThemAll identity cache — GENERATED. Do not edit.");
            sb.AppendLine("# Delete this file to force a full reclassification on the next world load.");
            sb.AppendLine("# It is rebuilt automatically whenever the prefab set, the game language or");
            sb.AppendLine("# the mod version changes.");
            sb.AppendLine("# To CORRECT an identity, use the Prefabs column in the catalog instead — that is");
            sb.AppendLine("# authoritative, survives a rebuild, and syncs to clients.");
            sb.AppendLine("# Format:  prefabName | groupId | type");
            sb.AppendLine(FingerprintMarker + fingerprint);
            sb.AppendLine(RowCountMarker + rows.Count.ToString());
            foreach (string r in rows) sb.AppendLine(r);
            sb.AppendLine(TerminatorLine);

            string path = CachePath;
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
        catch (Exception e)
        {
            ModSettings.Log?.LogWarning($"[ResolvedIdentity] cache write failed: {e.Message}");
        }
    }

    // Discards the table and rebuilds it from the live prefab set.
    public static void Rebuild()
    {
        if (ZNetScene.instance == null) return;
        _table.Clear();
        _rawNameGroups.Clear();
        _built = false;
        Build();
    }

    public static void Build()
    {
        if (_built) return;
        ZNetScene scene = ZNetScene.instance;
        if (scene == null) return;

        ZoneSystem zone = ZoneSystem.instance;
        string fingerprint = ComputeFingerprint(scene, zone);
        if (fingerprint == null)
            ModSettings.Log?.LogWarning(
                "[ResolvedIdentity] localization is not ready; classifying WITHOUT the cache. " +
                "Some objects may not be identified this session, and nothing will be persisted.");
        else if (TryLoadCache(fingerprint))
        {
            LastBuildSource = "cache";
            FinishBuild(cached: true);
            return;
        }

        _table.Clear();
        try
        {
            foreach (GameObject go in scene.m_prefabs)
            {
                if (go == null) continue;
                try
                {
                    string name = PrefabIndex.CleanName(go);
                    if (string.IsNullOrEmpty(name) || _table.ContainsKey(name)) continue;
                    _table[name] = CatalogGenerator.Classify(go);
                }
                catch { /* one bad prefab is not fatal */ }
            }
        }
        catch (Exception e)
        {
            ModSettings.Log?.LogWarning($"[ResolvedIdentity] build failed: {e.Message}");
            _table.Clear();
            return;
        }

        try
        {
            if (zone?.m_locations != null)
                foreach (ZoneSystem.ZoneLocation loc in zone.m_locations)
                {
                    if (loc == null || !loc.m_enable) continue;
                    string name = loc.m_prefabName;
                    if (string.IsNullOrEmpty(name) || _table.ContainsKey(name)) continue;
                    _table[name] = CatalogGenerator.ClassifyLocation(name);
                }
        }
        catch (Exception e)
        {
            ModSettings.Log?.LogWarning($"[ResolvedIdentity] location pass failed: {e.Message}");
        }

        WriteCache(fingerprint);
        LastBuildSource = fingerprint == null ? "classified (uncached)" : "classified";
        FinishBuild(cached: false);
    }

    // Maps ore FRAGMENTS to their parent ore for prefabs the classifier left
    // untracked. It runs after every build, cached or not, and is never written
    // to the cache. Returns how many entries it added/changed.
    private static int ApplyFragmentSupplement()
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene == null) return 0;
        int changed = 0;
        foreach (GameObject go in scene.m_prefabs)
        {
            if (go == null) continue;
            try
            {
                string name = PrefabIndex.CleanName(go);
                if (string.IsNullOrEmpty(name)) continue;
                // Only supplement an identity the classifier did NOT reach.
                if (_table.TryGetValue(name, out var existing) && existing.Tracked) continue;
                string group = CatalogGenerator.FragmentGroupId(go);
                if (string.IsNullOrEmpty(group)) continue;
                // Require the keyword to be an ore.
                if (!string.Equals(ObjectCatalog.TypeForKeyword(group), "Ore",
                        StringComparison.OrdinalIgnoreCase)) continue;
                _table[name] = new CatalogGenerator.Classified
                {
                    Tracked = true,
                    Type = "Ore",
                    GroupId = group,
                    Display = group,
                    Icon = "",
                };
                changed++;
            }
            catch { /* one bad prefab is not fatal */ }
        }
        return changed;
    }

    private static void FinishBuild(bool cached)
    {
        int built = _table.Count;
        int frag = ApplyFragmentSupplement();
        int overrides = ApplyCatalogOverrides();
        _built = true;
        _loggedNotReady = false;
        _rawNameGroups.Clear();
        WorldObjectIdentification.ClearIdentificationCache();
        ModSettings.Log?.LogInfo(
            $"[ResolvedIdentity] {built} prefab(s) {(cached ? "loaded from cache" : "classified")}" +
            (frag > 0 ? $", {frag} minable fragment(s) mapped to their parent ore" : "") +
            (overrides > 0 ? $", {overrides} catalog override(s) applied" : "") +
            " (exact prefab-name identity).");
    }

    // The catalog's Prefabs column, applied LAST. A canonical Type on the catalog
    // row wins; otherwise the classifier's type is kept, or the row's own type for
    // a prefab the table does not hold.
    private static int ApplyCatalogOverrides()
    {
        int applied = 0;
        try
        {
            // name -> the keyword that last claimed it. The last claim wins.
            var claims = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (CatalogEntry c in ObjectCatalog.Load())
            {
                if (string.IsNullOrEmpty(c.Prefabs) || string.IsNullOrEmpty(c.Keyword))
                    continue;
                string type = CanonicalType(c.Type);
                foreach (string raw in c.Prefabs.Split(';'))
                {
                    string name = PrefabIndex.CleanName(raw.Trim());
                    if (string.IsNullOrEmpty(name)) continue;
                    if (claims.TryGetValue(name, out string prior))
                        ModSettings.Log?.LogWarning(
                            $"[ResolvedIdentity] prefab '{name}' is overridden twice ('{prior}' then '{c.Keyword}'); " +
                            "the last one wins.");
                    claims[name] = c.Keyword;
                    if (!_table.ContainsKey(name))
                        ModSettings.Log?.LogWarning(
                            $"[ResolvedIdentity] override for '{c.Keyword}' names prefab '{name}', which is not in " +
                            "this game's prefab set — check the spelling.");
                    string resolved = type ?? (_table.TryGetValue(name, out var classified)
                        ? classified.Type : c.Type);
                    _table[name] = new CatalogGenerator.Classified
                    {
                        Tracked = true, GroupId = c.Keyword, Type = resolved,
                    };
                    applied++;
                }
            }
        }
        catch (Exception e)
        {
            ModSettings.Log?.LogWarning($"[ResolvedIdentity] override pass failed: {e.Message}");
        }
        return applied;
    }

    // A Type override may only name one of the canonical types; it is returned
    // in the canonical spelling, or null when it is missing or unknown.
    private static string CanonicalType(string type)
    {
        if (string.IsNullOrEmpty(type)) return null;
        foreach (string ok in CanonicalTypes)
            if (string.Equals(ok, type, StringComparison.OrdinalIgnoreCase)) return ok;
        ModSettings.Log?.LogWarning(
            $"[ResolvedIdentity] override Type '{type}' is not one of {string.Join("/", CanonicalTypes)}; " +
            "keeping the classifier's type.");
        return null;
    }

    // Run in-world by the verify-cache console command. It classifies the LIVE
    // prefab set fresh, then diffs that against the live `_table`.
    //
    //   OVERRIDE   the catalog names the prefab and its identity differs from the
    //              classifier's. Expected; this is the point of Prefabs.
    //   FRAGMENT   a minable fragment mapped to its parent ore. Expected.
    //   DEFECT     anything else.
    public static List<string> VerifyAgainstFreshClassification()
    {
        var report = new List<string>();
        ZNetScene scene = ZNetScene.instance;
        if (scene == null) { report.Add("no world loaded: ZNetScene is null, nothing to verify."); return report; }
        if (!_built) { report.Add("the live table is not built; run this in-world after a world load."); return report; }

        // Which prefabs the catalog deliberately names.
        var overridden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (CatalogEntry c in ObjectCatalog.Load())
            if (!string.IsNullOrEmpty(c.Prefabs))
                foreach (string raw in c.Prefabs.Split(';'))
                {
                    string n = raw.Trim();
                    if (n.Length > 0) overridden.Add(n);
                }

        // Which prefabs are ore fragments.
        var fragments = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (GameObject go in scene.m_prefabs)
        {
            if (go == null) continue;
            try
            {
                string group = CatalogGenerator.FragmentGroupId(go);
                if (string.IsNullOrEmpty(group)) continue;
                if (!string.Equals(ObjectCatalog.TypeForKeyword(group), "Ore",
                        StringComparison.OrdinalIgnoreCase)) continue;
                string name = PrefabIndex.CleanName(go);
                if (!string.IsNullOrEmpty(name)) fragments.Add(name);
            }
            catch { }
        }

        // Fresh, independent classification of every prefab name...
        var fresh = new Dictionary<string, CatalogGenerator.Classified>(StringComparer.OrdinalIgnoreCase);
        foreach (GameObject go in scene.m_prefabs)
        {
            if (go == null) continue;
            try
            {
                string name = PrefabIndex.CleanName(go);
                if (string.IsNullOrEmpty(name) || fresh.ContainsKey(name)) continue;
                fresh[name] = CatalogGenerator.Classify(go);
            }
            catch { }
        }
        ZoneSystem zone = ZoneSystem.instance;
        if (zone?.m_locations != null)
            foreach (ZoneSystem.ZoneLocation loc in zone.m_locations)
            {
                if (loc == null || !loc.m_enable) continue;
                string name = loc.m_prefabName;
                if (string.IsNullOrEmpty(name) || fresh.ContainsKey(name)) continue;
                fresh[name] = CatalogGenerator.ClassifyLocation(name);
            }

        int overrides = 0, fragmentsOk = 0, missing = 0, extra = 0, differ = 0;
        foreach (var kv in fresh)
        {
            string freshGroup = kv.Value.Tracked ? kv.Value.GroupId : null;
            _table.TryGetValue(kv.Key, out var live);
            string liveGroup = live.Tracked ? live.GroupId : null;
            if (string.Equals(freshGroup ?? "", liveGroup ?? "", StringComparison.OrdinalIgnoreCase)
                && string.Equals(kv.Value.Type ?? "", live.Type ?? "", StringComparison.OrdinalIgnoreCase))
                continue;

            if (overridden.Contains(kv.Key))
            {
                overrides++;
                report.Add($"  OVERRIDE  {kv.Key}: classifier '{freshGroup ?? "-"}' -> catalog '{liveGroup ?? "-"}'");
            }
            else if (freshGroup == null && fragments.Contains(kv.Key))
            {
                fragmentsOk++;
                report.Add($"  FRAGMENT  {kv.Key}: minable remains mapped to parent ore '{liveGroup ?? "-"}'");
            }
            else if (liveGroup == null && freshGroup != null) { missing++; report.Add($"  MISSING   {kv.Key}: should be '{freshGroup}' but the live table has nothing"); }
            else if (liveGroup != null && freshGroup == null) { extra++; report.Add($"  EXTRA     {kv.Key}: live table says '{liveGroup}' but the classifier rejects it"); }
            else { differ++; report.Add($"  DIFFERENT {kv.Key}: classifier '{freshGroup}' vs live '{liveGroup}'"); }
        }
        foreach (var kv in _table)
            if (!fresh.ContainsKey(kv.Key))
            {
                // A catalog Prefabs name that is not in this game's prefab set is
                // reported with a wording of its own, not counted as a defect.
                if (overridden.Contains(kv.Key))
                    report.Add($"  ORPHAN OVERRIDE  {kv.Key}: named by a catalog override but not in this game's prefab set");
                else
                { extra++; report.Add($"  PHANTOM   {kv.Key}: in the live table but not in the current prefab set"); }
            }

        report.Insert(0, $"source={LastBuildSource} live={_table.Count} freshlyClassified={fresh.Count}");
        report.Insert(1,
            $"expected overrides={overrides} fragments={fragmentsOk}  " +
            $"DEFECTS: missing={missing} extra={extra} differing={differ}");
        report.Insert(2, LastBuildSource != "cache"
            ? "VERDICT: nothing to prove — this table was CLASSIFIED, not loaded from the cache, so this " +
              "compares a fresh classification against itself. Relaunch to load from the cache, then run this again."
            : (missing + extra + differ) == 0
                ? "VERDICT: cache matches a fresh classification. No defects."
                : "VERDICT: MISMATCH — the cache does not match a fresh classification. Do not trust it; delete "
                  + CacheFileName + " and relaunch.");
        return report;
    }

    // Returns false before the table is built instead of failing, and logs that
    // once per build.
    private static bool Ready()
    {
        if (_built) return true;
        if (!_loggedNotReady)
        {
            _loggedNotReady = true;
            ModSettings.Log?.LogWarning(
                "[ResolvedIdentity] identification ran before the prefab table was built; objects will report " +
                "as not tracked until it is. Expected build point is the ZoneSystem.Start postfix.");
        }
        return false;
    }

    public static string GroupIdForRawName(string rawName)                      => GroupIdForRawName(rawName, null);
    // When the raw name is not in the table, falls back to the prefab name the
    // instance's ZDO carries and answers with that prefab's identity.
    public static string GroupIdForRawName(string rawName, GameObject go)
    {
        if (string.IsNullOrEmpty(rawName)) return null;
        if (!Ready()) return null;
        if (_rawNameGroups.TryGetValue(rawName, out var cached)) return cached;

        string cleaned = PrefabIndex.CleanName(rawName);
        if (!string.IsNullOrEmpty(cleaned) && _table.TryGetValue(cleaned, out var classified))
        {
            string gid = classified.Tracked ? classified.GroupId : null;
            _rawNameGroups[rawName] = gid;
            return gid;
        }
        if (go != null)
        {
            string viaInstance = PrefabIndex.PrefabNameFromZdo(go, out bool everKnowable);
            if (viaInstance == null)
            {
                if (!everKnowable) _rawNameGroups[rawName] = null;
                return null;
            }
            if (!string.Equals(viaInstance, cleaned, StringComparison.OrdinalIgnoreCase))
            {
                if (!_table.TryGetValue(viaInstance, out var viaClassified) || !viaClassified.Tracked)
                    return null; // the canonical prefab is not tracked either
                return viaClassified.GroupId;
            }
        }
        if (!string.Equals(rawName, PrefabIndex.SharedMineRock5Name, StringComparison.Ordinal))
            _rawNameGroups[rawName] = null;
        return null;
    }

    public static bool TryResolve(string rawName, out string groupId, out string type)
    {
        groupId = null;
        type = null;
        if (!Ready()) return false;
        string name = PrefabIndex.CleanName(rawName);
        if (string.IsNullOrEmpty(name)) return false;
        if (!_table.TryGetValue(name, out var classified)) return false;
        if (!classified.Tracked) return true; // resolved, but deliberately not tracked
        groupId = classified.GroupId;
        type = classified.Type;
        return true;
    }
}
