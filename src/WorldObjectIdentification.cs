/*
 * Turns a Unity GameObject into tracking keywords for discovery and radar, plus a discovery
 * radius, picking a branch by the first matching component type in a fixed order. Each branch
 * memoizes by the object's exact name in its own dictionary and reports hits and misses to
 * StutterMonitor. All branches end in Resolve, which maps a name to a keyword and type, keeps the
 * keyword only if a configured set contains it, and picks a radius by type. Cached results,
 * untracked ones included, stay until ClearIdentificationCache empties all eight dictionaries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace OneMapToRuleThemAll
{
    public static class WorldObjectIdentification
    {
        /// <summary>
        /// Returns NotTracked when the name doesn't resolve, resolves to a null keyword, or yields
        /// a keyword in neither set. Example: a keyword only in the radar set with type "Pickable"
        /// gives a null discovery keyword, and the radius comes from
        /// GetPickableDiscoveryRadius(radarKeyword) through the ?? fallback.
        /// </summary>
        private static DestructibleIdentification Resolve(string name)
        {
            string keyword;
            string type;
            if (!ResolvedIdentity.TryResolve(name, out keyword, out type) || keyword == null)
            {
                return new DestructibleIdentification(IdentificationResult.NotTracked, false);
            }

            // Each keyword is kept independently, so a result can carry the discovery keyword, the
            // radar keyword, or both.
            string discoveryKeyword = WorldObjectConfig.DiscoveryKeywordSet.Contains(keyword) ? keyword : null;
            string radarKeyword = WorldObjectConfig.RadarKeywordSet.Contains(keyword) ? keyword : null;
            if (discoveryKeyword == null && radarKeyword == null)
            {
                return new DestructibleIdentification(IdentificationResult.NotTracked, false);
            }

            float discoveryRadius;
            bool isOre = false;
            // Ore, Spawner and Tree share the ore radius and set isOre. Creature gets 0. Any other
            // type, including null, falls to default and gets the locations radius. Matching is
            // case-sensitive.
            switch (type)
            {
                case "Pickable":
                    discoveryRadius = WorldObjectConfig.GetPickableDiscoveryRadius(discoveryKeyword ?? radarKeyword);
                    break;
                case "Ore":
                    discoveryRadius = WorldObjectConfig.ActiveOresDiscoveryRadius;
                    isOre = true;
                    break;
                case "Spawner":
                    discoveryRadius = WorldObjectConfig.ActiveOresDiscoveryRadius;
                    isOre = true;
                    break;
                case "Tree":
                    discoveryRadius = WorldObjectConfig.ActiveOresDiscoveryRadius;
                    isOre = true;
                    break;
                case "Creature":
                    discoveryRadius = 0;
                    break;
                default:
                    discoveryRadius = WorldObjectConfig.ActiveLocationsDiscoveryRadius;
                    break;
            }

            // Creatures never keep a discovery keyword. A creature whose keyword is only in the
            // discovery set therefore ends with both keywords null and is untracked.
            if (type == "Creature")
            {
                discoveryKeyword = null;
            }

            return new DestructibleIdentification(new IdentificationResult(discoveryKeyword, radarKeyword, discoveryRadius), isOre);
        }

        /// <summary>
        /// Compares the catalog type ignoring case and accepts only Ore and Tree, so a Spawner type
        /// returns false here even though Resolve sets isOre for it.
        /// </summary>
        public static bool KeywordNeverRespawns(string keyword)
        {
            string type = ObjectCatalog.TypeForKeyword(keyword);
            return string.Equals(type, "Ore", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(type, "Tree", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Cache entries are never evicted otherwise, so results computed under earlier keyword
        /// sets or radii keep being returned until this runs.
        /// </summary>
        public static void ClearIdentificationCache()
        {
            _pickableCache.Clear();
            _destructibleCache.Clear();
            _locationCache.Clear();
            _creatureCache.Clear();
            _resourceRootCache.Clear();
            _wearNTearCache.Clear();
            _mineRockCache.Clear();
            _treeCache.Clear();
        }

        /// <summary>
        /// The key is the raw go.name under ordinal comparison, so names differing in any character
        /// or in case get separate entries. Untracked results are stored too, so a name is resolved
        /// only once. The IsOre flag is dropped.
        /// </summary>
        public static IdentificationResult IdentifyPickable(GameObject go)
        {
            string name = go.name;
            if (_pickableCache.TryGetValue(name, out IdentificationResult result))
            {
                StutterMonitor.AddIdentifyHit();
                return result;
            }

            StutterMonitor.AddIdentifyMiss();
            IdentificationResult uncached = Resolve(name).Result;
            _pickableCache[name] = uncached;
            return uncached;
        }

        /// <summary>
        /// Same memoize pattern as IdentifyPickable, but it keeps the IsOre flag from Resolve.
        /// </summary>
        public static DestructibleIdentification IdentifyDestructible(GameObject go)
        {
            string name = go.name;
            if (_destructibleCache.TryGetValue(name, out DestructibleIdentification result))
            {
                StutterMonitor.AddIdentifyHit();
                return result;
            }

            StutterMonitor.AddIdentifyMiss();
            DestructibleIdentification uncached = IdentifyDestructibleUncached(name);
            _destructibleCache[name] = uncached;
            return uncached;
        }

        /// <summary>
        /// Shared by the destructible, tree and mine-rock paths. It stores nothing; each caller
        /// decides whether the result goes into a cache.
        /// </summary>
        private static DestructibleIdentification IdentifyDestructibleUncached(string name)
        {
            return Resolve(name);
        }

        /// <summary>
        /// Uses a separate cache from IdentifyDestructible, so the same name is resolved once per
        /// branch.
        /// </summary>
        public static DestructibleIdentification IdentifyTree(GameObject go)
        {
            string name = go.name;
            if (_treeCache.TryGetValue(name, out DestructibleIdentification result))
            {
                StutterMonitor.AddIdentifyHit();
                return result;
            }

            StutterMonitor.AddIdentifyMiss();
            DestructibleIdentification uncached = IdentifyDestructibleUncached(name);
            _treeCache[name] = uncached;
            return uncached;
        }

        public static IdentificationResult IdentifyLocation(GameObject go)
        {
            string name = go.name;
            if (_locationCache.TryGetValue(name, out IdentificationResult result))
            {
                StutterMonitor.AddIdentifyHit();
                return result;
            }

            StutterMonitor.AddIdentifyMiss();
            IdentificationResult uncached = Resolve(name).Result;
            _locationCache[name] = uncached;
            return uncached;
        }

        /// <summary>
        /// Same memoize pattern, kept in its own cache for the WearNTear branch.
        /// </summary>
        public static DestructibleIdentification IdentifyWearNTear(GameObject go)
        {
            string name = go.name;
            if (_wearNTearCache.TryGetValue(name, out DestructibleIdentification result))
            {
                StutterMonitor.AddIdentifyHit();
                return result;
            }

            StutterMonitor.AddIdentifyMiss();
            DestructibleIdentification uncached = IdentifyWearNTearUncached(name);
            _wearNTearCache[name] = uncached;
            return uncached;
        }

        private static DestructibleIdentification IdentifyWearNTearUncached(string name)
        {
            return Resolve(name);
        }

        /// <summary>
        /// Results for objects carrying exactly this shared name are never stored, so every such
        /// object repeats the resolve and ZDO lookup below.
        /// </summary>
        private static bool IsCacheableInstanceName(string instanceName)
        {
            return !string.Equals(instanceName, PrefabIndex.SharedMineRock5Name, StringComparison.Ordinal);
        }

        /// <summary>
        /// Steps, in order: if the cleaned name resolves, identify by it and cache it. With no ZDO
        /// prefab name, identify by the cleaned name without caching. If the ZDO name equals the
        /// cleaned name ignoring case, identify by it and cache it. Otherwise identify by the ZDO
        /// name without caching. Only a miss on the exact raw name reaches these steps.
        /// </summary>
        public static DestructibleIdentification IdentifyMineRock(GameObject go)
        {
            string name = go.name;
            if (_mineRockCache.TryGetValue(name, out DestructibleIdentification result))
            {
                StutterMonitor.AddIdentifyHit();
                return result;
            }

            StutterMonitor.AddIdentifyMiss();
            var cleanName = PrefabIndex.CleanName(name);
            // Only checks whether the cleaned name resolves. The keyword and type are discarded
            // and worked out again inside Resolve.
            if (ResolvedIdentity.TryResolve(cleanName, out _, out _))
            {
                var cachedIdentity = IdentifyDestructibleUncached(cleanName);
                if (IsCacheableInstanceName(name))
                {
                    _mineRockCache[name] = cachedIdentity;
                }
                return cachedIdentity;
            }

            var realName = PrefabIndex.PrefabNameFromZdo(go);
            // Left uncached, so a later call for the same name repeats the ZDO lookup instead of
            // reusing this result.
            if (realName == null)
            {
                return IdentifyDestructibleUncached(cleanName);
            }

            // The ZDO name adds nothing here, so the result depends only on the name and can be
            // cached like the first case.
            if (string.Equals(realName, cleanName, StringComparison.OrdinalIgnoreCase))
            {
                var unresolvedIdentity = IdentifyDestructibleUncached(cleanName);
                if (IsCacheableInstanceName(name))
                {
                    _mineRockCache[name] = unresolvedIdentity;
                }
                return unresolvedIdentity;
            }

            // The ZDO prefab name is read per object and can differ between objects that share
            // go.name, so this result is never stored under that name.
            return IdentifyDestructibleUncached(realName);
        }

        public static IdentificationResult IdentifyResourceRoot(GameObject go)
        {
            string name = go.name;
            if (_resourceRootCache.TryGetValue(name, out IdentificationResult result))
            {
                StutterMonitor.AddIdentifyHit();
                return result;
            }

            StutterMonitor.AddIdentifyMiss();
            IdentificationResult uncached = IdentifyResourceRootUncached(name);
            _resourceRootCache[name] = uncached;
            return uncached;
        }

        private static IdentificationResult IdentifyResourceRootUncached(string name)
        {
            return Resolve(name).Result;
        }

        /// <summary>
        /// Shares its cache with the Beehive branch of IdentifyAnyDetailed. Resolve strips the
        /// discovery keyword for the Creature type, so creatures are tracked through the radar
        /// keyword alone.
        /// </summary>
        public static IdentificationResult IdentifyCreature(GameObject go)
        {
            string name = go.name;
            if (_creatureCache.TryGetValue(name, out IdentificationResult result))
            {
                StutterMonitor.AddIdentifyHit();
                return result;
            }

            StutterMonitor.AddIdentifyMiss();
            IdentificationResult uncached = Resolve(name).Result;
            _creatureCache[name] = uncached;
            return uncached;
        }

        public static IdentificationResult IdentifyAny(GameObject go)
        {
            return IdentifyAnyDetailed(go).Result;
        }

        public static string AuditBranch(GameObject go)
        {
            return IdentifyAnyDetailed(go).Branch;
        }

        /// <summary>
        /// The first matching component in this order wins: Pickable, Destructible, TreeBase,
        /// Location, Character, Beehive, ResourceRoot, MineRock, MineRock5, WearNTear. For example,
        /// an object with both Destructible and WearNTear reports "Destructible". Branch holds the
        /// label that AuditBranch returns, with "-" meaning null or no match.
        /// </summary>
        public static DetailedIdentification IdentifyAnyDetailed(GameObject go)
        {
            // Unity's overloaded == also treats destroyed objects as null, so they return
            // NotTracked without touching any cache.
            if (go == null)
            {
                return new DetailedIdentification(IdentificationResult.NotTracked, false, "-");
            }

            if (go.GetComponent<Pickable>() != null)
            {
                return new DetailedIdentification(IdentifyPickable(go), false, "Pickable");
            }

            if (go.GetComponent<Destructible>() != null)
            {
                DestructibleIdentification r = IdentifyDestructible(go);
                return new DetailedIdentification(r.Result, r.IsOre, "Destructible");
            }

            if (go.GetComponent<TreeBase>() != null)
            {
                DestructibleIdentification r = IdentifyTree(go);
                return new DetailedIdentification(r.Result, r.IsOre, "TreeBase");
            }

            if (go.GetComponent<Location>() != null)
            {
                return new DetailedIdentification(IdentifyLocation(go), false, "Location");
            }

            if (go.GetComponent<Character>() != null)
            {
                return new DetailedIdentification(IdentifyCreature(go), false, "Creature");
            }

            // An untracked beehive doesn't return here. It falls through to the ResourceRoot,
            // MineRock and WearNTear checks, while its untracked result stays in the creature
            // cache.
            if (go.GetComponent<Beehive>() != null)
            {
                IdentificationResult beehiveResult = IdentifyCreature(go);
                if (beehiveResult.IsTracked)
                {
                    return new DetailedIdentification(beehiveResult, false, "Creature(Beehive)");
                }
            }

            if (go.GetComponent<ResourceRoot>() != null)
            {
                return new DetailedIdentification(IdentifyResourceRoot(go), false, "ResourceRoot");
            }

            if (go.GetComponent<MineRock>() != null)
            {
                DestructibleIdentification r = IdentifyMineRock(go);
                return new DetailedIdentification(r.Result, r.IsOre, "MineRock");
            }

            // MineRock5 shares IdentifyMineRock and its cache with MineRock. Only the branch label
            // differs.
            if (go.GetComponent<MineRock5>() != null)
            {
                DestructibleIdentification r = IdentifyMineRock(go);
                return new DetailedIdentification(r.Result, r.IsOre, "MineRock5");
            }

            if (go.GetComponent<WearNTear>() != null)
            {
                DestructibleIdentification r = IdentifyWearNTear(go);
                return new DetailedIdentification(r.Result, r.IsOre, "WearNTear");
            }

            return new DetailedIdentification(IdentificationResult.NotTracked, false, "-");
        }

        /// <summary>
        /// Tracked when either keyword is non-null. DiscoveryRadius is 0 for creatures and for
        /// NotTracked.
        /// </summary>
        public readonly struct IdentificationResult
        {
            public readonly string DiscoveryKeyword;
            public readonly string RadarKeyword;
            public readonly float DiscoveryRadius;
            public bool IsTracked => DiscoveryKeyword != null || RadarKeyword != null;

            public IdentificationResult(string discoveryKeyword, string radarKeyword, float discoveryRadius)
            {
                DiscoveryKeyword = discoveryKeyword;
                RadarKeyword = radarKeyword;
                DiscoveryRadius = discoveryRadius;
            }

            public static readonly IdentificationResult NotTracked = new IdentificationResult(null, null, 0);
        }

        /// <summary>
        /// Each cache is keyed by exact go.name under ordinal comparison and grows without bound
        /// until ClearIdentificationCache runs. Untracked results are stored as well.
        /// </summary>
        private static readonly Dictionary<string, IdentificationResult> _pickableCache = new Dictionary<string, IdentificationResult>(StringComparer.Ordinal);
        private static readonly Dictionary<string, DestructibleIdentification> _destructibleCache = new Dictionary<string, DestructibleIdentification>(StringComparer.Ordinal);
        private static readonly Dictionary<string, IdentificationResult> _locationCache = new Dictionary<string, IdentificationResult>(StringComparer.Ordinal);
        private static readonly Dictionary<string, IdentificationResult> _creatureCache = new Dictionary<string, IdentificationResult>(StringComparer.Ordinal);
        private static readonly Dictionary<string, IdentificationResult> _resourceRootCache = new Dictionary<string, IdentificationResult>(StringComparer.Ordinal);
        private static readonly Dictionary<string, DestructibleIdentification> _wearNTearCache = new Dictionary<string, DestructibleIdentification>(StringComparer.Ordinal);
        private static readonly Dictionary<string, DestructibleIdentification> _mineRockCache = new Dictionary<string, DestructibleIdentification>(StringComparer.Ordinal);
        
        private static readonly Dictionary<string, DestructibleIdentification> _treeCache = new Dictionary<string, DestructibleIdentification>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Carries the component branch label alongside the result, so callers can audit which path
    /// identified an object.
    /// </summary>
    public readonly struct DetailedIdentification
    {
        public readonly WorldObjectIdentification.IdentificationResult Result;
        public readonly bool IsOre;
        public readonly string Branch;

        public DetailedIdentification(WorldObjectIdentification.IdentificationResult result, bool isOre, string branch)
        {
            Result = result;
            IsOre = isOre;
            Branch = branch;
        }
    }

    /// <summary>
    /// IsOre is set only when Resolve matched the Ore, Spawner or Tree type. Every other outcome,
    /// including NotTracked, leaves it false.
    /// </summary>
    public readonly struct DestructibleIdentification
    {
        public readonly WorldObjectIdentification.IdentificationResult Result;
        public readonly bool IsOre;

        public DestructibleIdentification(WorldObjectIdentification.IdentificationResult result, bool isOre)
        {
            Result = result;
            IsOre = isOre;
        }
    }
}
