/*
 * Resolves Valheim world GameObjects to a prefab name, a localized display name, a drop icon name
 * and a category label, using only the game components they carry. Display names come from an
 * ordered chain of component probes, then go through Localize, which reaches the game's
 * Localization singleton by reflection and caches the type lookup on first use. Drop icons follow
 * drop tables for at most two hops until an ItemDrop prefab is found. TypeGuess and the audit
 * predicates classify objects by component checks. PrefabNameFromZdo reads the network-registered
 * prefab and logs its first failure only once.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OneMapToRuleThemAll
{
    // Single source of truth for resolving a world GameObject to a prefab name,
    // a tracker-category type guess, and a Valheim-localized display name. The
    // discoverable-entity AUDIT shares this exact logic with tracker resolution so
    // the two can never disagree.
    public static class PrefabIndex
    {
        // Shared mesh name of the MineRock5 prefabs; it does not identify a single
        // prefab, so a ZDO lookup that lands on it reports no name.
        public const string SharedMineRock5Name = "___MineRock5 m_meshFilter";

        // ---- Localization: map a prefab's raw name to its game display name ----
        private static Type _locType;
        /// <summary>
        /// Set after the first type lookup, so a missing Localization type is not searched for
        /// again; _locType then stays null and every later localization call gives up at once.
        /// </summary>
        private static bool _locResolved;

        /// <summary>
        /// One-shot guard, so a PrefabNameFromZdo exception that repeats on every object writes a
        /// single warning instead of flooding the log.
        /// </summary>
        private static bool _loggedZdoLookupFailure;

        /// <summary>
        /// Removes every "(Clone)" wherever it occurs, so "Rock(Clone) 1" becomes "Rock 1"; the
        /// string overload below cuts at the marker instead.
        /// </summary>
        public static string CleanName(GameObject go)
        {
            if (go == null) return "";
            return go.name.Replace("(Clone)", "").Trim();
        }

        /// <summary>
        /// Drops everything from the first "(Clone)" onward, so "Rock(Clone) 1" becomes "Rock",
        /// unlike the GameObject overload.
        /// </summary>
        public static string CleanName(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            int cloneIndex = raw.IndexOf("(Clone)", StringComparison.Ordinal);
            return (cloneIndex < 0 ? raw : raw.Substring(0, cloneIndex)).Trim();
        }

        // Localization singleton: static `instance` property, falling back to the
        // `m_instance` field; null while the game has not created it yet.
        private static object LocalizationInstance()
        {
            if (!_locResolved)
            {
                _locType = AccessTools.TypeByName("Localization");
                _locResolved = true;
            }
            if (_locType == null) return null;
            try
            {
                // The static property is tried first and the m_instance field only when it yields
                // null; any reflection exception, such as neither member existing, is reported as
                // no instance.
                return Traverse.Create(_locType).Property("instance").GetValue()
                       ?? Traverse.Create(_locType).Field("m_instance").GetValue();
            }
            catch { return null; }
        }

        /// <summary>
        /// The selected Localization language, or "unknown" when the language is
        /// empty. Returns null when Localization is not available yet or the canary
        /// token "$item_wood" does not localize.
        /// </summary>
        public static string LocalizationState()
        {
            try
            {
                var instance = LocalizationInstance();
                if (instance == null) return null;
                // A token that comes back unchanged means the translation tables are not loaded
                // yet, so the caller treats localization as unavailable rather than reading raw
                // tokens as names.
                var canary = Traverse.Create(instance).Method("Localize", new object[] { "$item_wood" }).GetValue<string>();
                // Trim-normalized compare: a padded echo of the token is still a miss.
                if (string.IsNullOrEmpty(canary) ||
                    string.Equals(canary.Trim(), "$item_wood", StringComparison.Ordinal))
                    return null;
                // GetSelectedLanguage is only asked once the canary has proved translations work,
                // so a non-null result always implies working localization.
                var lang = Traverse.Create(instance).Method("GetSelectedLanguage", Array.Empty<object>()).GetValue<string>();
                return string.IsNullOrEmpty(lang) ? "unknown" : lang;
            }
            catch { return null; }
        }

        /// <summary>
        /// Never returns null: empty input gives "", and with no Localization instance, an empty
        /// result or a reflection exception, the cleaned token itself is returned, e.g.
        /// "Boar(Clone)" gives "Boar".
        /// </summary>
        private static string Localize(string token)
        {
            if (string.IsNullOrEmpty(token)) return "";
            token = token.Replace("(Clone)", "").Trim();
            try
            {
                var instance = LocalizationInstance();
                if (instance == null) return token;
                var localized = Traverse.Create(instance).Method("Localize", new object[] { token }).GetValue<string>();
                return string.IsNullOrEmpty(localized) ? token : localized.Trim();
            }
            catch { return token; }
        }

        /// <summary>
        /// Probes run in a fixed priority and the first one that yields a name wins, so a HoverText
        /// text beats a Pickable name on the same hierarchy. Each GetComponentInParent(true)
        /// searches this object and its ancestors, inactive ones included. If nothing matches or a
        /// probe throws before a name is set, the cleaned object name is used instead.
        /// </summary>
        public static string ResolveDisplayName(GameObject go)
        {
            if (go == null) return "";
            string name = null;
            try
            {
                var hoverText = go.GetComponentInParent<HoverText>(true);
                if (hoverText != null && !string.IsNullOrEmpty(hoverText.m_text))
                    name = hoverText.m_text;

                if (name == null)
                {
                    var spawner = go.GetComponentInParent<CreatureSpawner>(true);
                    if (spawner != null && spawner.m_creaturePrefab != null)
                        name = spawner.m_creaturePrefab.name;
                }
                if (name == null)
                {
                    var pickable = go.GetComponentInParent<Pickable>(true);
                    if (pickable != null)
                    {
                        if (!string.IsNullOrEmpty(pickable.m_overrideName))
                        {
                            // An explicit override takes precedence over the name of the item the
                            // pickable yields.
                            name = pickable.m_overrideName;
                        }
                        else if (pickable.m_itemPrefab != null)
                        {
                            // The (object) cast makes this a plain reference comparison rather
                            // than Unity's overloaded null check; the shared item name, typically
                            // a "$" token, is preferred over the raw prefab name.
                            var itemDrop = pickable.m_itemPrefab.GetComponent<ItemDrop>();
                            name = (object)itemDrop != null && itemDrop.m_itemData?.m_shared != null &&
                                   !string.IsNullOrEmpty(itemDrop.m_itemData.m_shared.m_name)
                                ? itemDrop.m_itemData.m_shared.m_name
                                : pickable.m_itemPrefab.name;
                        }
                    }
                }
                if (name == null)
                {
                    var bed = go.GetComponentInParent<Bed>(true);
                    if (bed != null) name = bed.GetHoverName();
                }
                if (name == null)
                {
                    var treeLog = go.GetComponentInParent<TreeLog>(true);
                    if (treeLog != null) name = treeLog.name;
                }
                if (name == null)
                {
                    var location = go.GetComponentInParent<Location>(true);
                    if (location != null) name = location.name;
                }
                if (name == null)
                {
                    var mineRock5 = go.GetComponentInParent<MineRock5>(true);
                    if (mineRock5 != null && !string.IsNullOrEmpty(mineRock5.m_name))
                        name = mineRock5.m_name;
                }
                if (name == null)
                {
                    var mineRock = go.GetComponentInParent<MineRock>(true);
                    if (mineRock != null && !string.IsNullOrEmpty(mineRock.m_name))
                        name = mineRock.m_name;
                }
                if (name == null)
                {
                    var tree = go.GetComponentInParent<TreeBase>(true);
                    if (tree != null) name = tree.name;
                }
                if (name == null)
                {
                    var destructible = go.GetComponentInParent<Destructible>(true);
                    if (destructible != null) name = destructible.name;
                }
                if (name == null)
                {
                    var character = go.GetComponentInParent<Character>(true);
                    if (character != null && !string.IsNullOrEmpty(character.m_name))
                        name = character.m_name;
                }
                if (name == null)
                {
                    var itemDrop = go.GetComponentInParent<ItemDrop>(true);
                    if (itemDrop != null && itemDrop.m_itemData?.m_shared != null)
                        name = itemDrop.m_itemData.m_shared.m_name;
                }
                if (name == null)
                {
                    var piece = go.GetComponentInParent<Piece>(true);
                    if (piece != null && !string.IsNullOrEmpty(piece.m_name))
                        name = piece.m_name;
                }
            }
            catch { }
            // Names taken from component fields are usually localization tokens, so this turns
            // them into display text; plain prefab names pass through unchanged when no
            // translation matches.
            return Localize(string.IsNullOrEmpty(name) ? CleanName(go) : name);
        }

        /// <summary>
        /// Depth 2 allows object, drop, drop's drop. Example: a tree with no drop-table item falls
        /// back to its log prefab, the log's first drop is checked at depth 0, and being an
        /// ItemDrop its cleaned name is returned.
        /// </summary>
        public static string ResolveDropIcon(GameObject go)
        {
            return ResolveDropItem(go, 2);
        }

        private static string ResolveDropItem(GameObject go, int depth)
        {
            if (go == null) return "";
            try
            {
                // The ItemDrop test comes before the depth check, so the last allowed hop can
                // still return a name while going deeper stops.
                if (go.GetComponent<ItemDrop>() != null) return CleanName(go);
                if (depth <= 0) return "";

                GameObject drop = null;
                // Only components on this exact object count, not on parents, and only the first
                // matching branch in this order picks the next hop.
                if (go.TryGetComponent<Pickable>(out var pickable) && pickable.m_itemPrefab != null)
                    drop = pickable.m_itemPrefab;
                else if (go.TryGetComponent<MineRock5>(out var mineRock5))
                    drop = FirstDrop(mineRock5.m_dropItems);
                else if (go.TryGetComponent<MineRock>(out var mineRock))
                    drop = FirstDrop(mineRock.m_dropItems);
                else if (go.TryGetComponent<DropOnDestroyed>(out var dropOnDestroyed))
                    drop = FirstDrop(dropOnDestroyed.m_dropWhenDestroyed);
                else if (go.TryGetComponent<TreeBase>(out var tree))
                    drop = FirstDrop(tree.m_dropWhenDestroyed) ?? tree.m_logPrefab;
                else if (go.TryGetComponent<TreeLog>(out var treeLog))
                    drop = FirstDrop(treeLog.m_dropWhenDestroyed);
                else if (go.TryGetComponent<CharacterDrop>(out var characterDrop))
                    drop = FirstCharacterDrop(characterDrop);
                else if (go.TryGetComponent<Destructible>(out var destructible))
                    drop = destructible.m_spawnWhenDestroyed;

                // Refusing a drop that is the object itself stops a direct self-loop; longer
                // cycles end when depth reaches zero and "" is returned.
                if (drop != null && drop != go)
                    return ResolveDropItem(drop, depth - 1);
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Returns the first entry with a non-null item in list order, ignoring drop weights and
        /// chances; null for a missing table, missing list or no usable entry.
        /// </summary>
        private static GameObject FirstDrop(DropTable table)
        {
            if (table?.m_drops == null) return null;
            foreach (var dropData in table.m_drops)
            {
                if (dropData.m_item != null) return dropData.m_item;
            }
            return null;
        }

        /// <summary>
        /// Only drops whose prefab name starts with "Trophy" (case-insensitive) count, so a
        /// creature without a trophy drop gives no icon.
        /// </summary>
        private static GameObject FirstCharacterDrop(CharacterDrop cd)
        {
            if (cd?.m_drops == null) return null;
            foreach (var drop in cd.m_drops)
            {
                if (drop?.m_prefab != null &&
                    drop.m_prefab.name.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase))
                    return drop.m_prefab;
            }
            return null;
        }

        /// <summary>
        /// Checks run in priority order on this object only, so one carrying both Pickable and
        /// Destructible reports "Pickable". Characters that are also Players are skipped here and,
        /// with no later match, end as "-".
        /// </summary>
        public static string TypeGuess(GameObject go)
        {
            if (go == null) return "-";
            if (go.GetComponent<Pickable>() != null) return "Pickable";
            if (go.GetComponent<MineRock5>() != null) return "Ore(MineRock5)";
            if (go.GetComponent<MineRock>() != null) return "Ore(MineRock)";
            if (go.GetComponent<Location>() != null) return "Location";
            if (go.GetComponent<Character>() != null && go.GetComponent<Player>() == null) return "Creature";
            if (go.GetComponent<TreeBase>() != null) return "Tree";
            if (go.GetComponent<Destructible>() != null) return "Destructible";
            return "-";
        }

        /// <summary>
        /// Tracking candidates are exactly the objects TypeGuess can label, keeping the two checks
        /// in step.
        /// </summary>
        public static bool IsTrackableCandidate(GameObject go)
        {
            return go != null && TypeGuess(go) != "-";
        }

        /// <summary>
        /// Broader than IsTrackableCandidate: it also admits ResourceRoot, WearNTear, Beehive and
        /// Fish objects, and Characters including players, so the audit sees objects the tracker
        /// never labels.
        /// </summary>
        public static bool IsAuditCandidate(GameObject go)
        {
            if (go == null) return false;
            return go.GetComponent<Pickable>() != null
                   || go.GetComponent<Destructible>() != null
                   || go.GetComponent<TreeBase>() != null
                   || go.GetComponent<MineRock>() != null
                   || go.GetComponent<MineRock5>() != null
                   || go.GetComponent<Location>() != null
                   || go.GetComponent<ResourceRoot>() != null
                   || go.GetComponent<WearNTear>() != null
                   || go.GetComponent<Beehive>() != null
                   || go.GetComponent<Character>() != null
                   || go.GetComponent<Fish>() != null;
        }

        /// <summary>
        /// Lists every matching component in fixed order joined by "+", e.g. a player gives
        /// "Character+Player"; SpawnArea appears here although IsAuditCandidate does not test for
        /// it.
        /// </summary>
        public static string AuditComponentSummary(GameObject go)
        {
            if (go == null) return "-";
            var parts = new List<string>(8);
            if (go.GetComponent<Pickable>() != null) parts.Add("Pickable");
            if (go.GetComponent<Destructible>() != null) parts.Add("Destructible");
            if (go.GetComponent<TreeBase>() != null) parts.Add("TreeBase");
            if (go.GetComponent<MineRock>() != null) parts.Add("MineRock");
            if (go.GetComponent<MineRock5>() != null) parts.Add("MineRock5");
            if (go.GetComponent<Location>() != null) parts.Add("Location");
            if (go.GetComponent<ResourceRoot>() != null) parts.Add("ResourceRoot");
            if (go.GetComponent<WearNTear>() != null) parts.Add("WearNTear");
            if (go.GetComponent<Beehive>() != null) parts.Add("Beehive");
            if (go.GetComponent<Character>() != null) parts.Add("Character");
            if (go.GetComponent<Player>() != null) parts.Add("Player");
            if (go.GetComponent<Fish>() != null) parts.Add("Fish");
            if (go.GetComponent<SpawnArea>() != null) parts.Add("SpawnArea");
            return parts.Count != 0 ? string.Join("+", parts) : "-";
        }

        public static bool IsSpawner(GameObject go)
        {
            return go != null && go.GetComponent<SpawnArea>() != null;
        }

        /// <summary>
        /// A WearNTear object counts as built only when it has none of the Destructible, MineRock
        /// or MineRock5 components, which separates player structures from breakable world objects.
        /// </summary>
        public static bool IsBuildPiece(GameObject go)
        {
            return go != null
                   && go.GetComponent<WearNTear>() != null
                   && go.GetComponent<Destructible>() == null
                   && go.GetComponent<MineRock>() == null
                   && go.GetComponent<MineRock5>() == null;
        }

        public static string PrefabNameFromZdo(GameObject go)
        {
            return PrefabNameFromZdo(go, out _);
        }

        /// <summary>
        /// everKnowable becomes true as soon as a ZNetView exists, even if a later step returns
        /// null, so false means the object has no network identity at all while true with null
        /// means a name could exist but was not available now.
        /// </summary>
        public static string PrefabNameFromZdo(GameObject go, out bool everKnowable)
        {
            everKnowable = false;
            if (go == null) return null;
            try
            {
                var netView = go.GetComponent<ZNetView>();
                if (netView == null) return null;
                everKnowable = true;
                if (!netView.IsValid()) return null;
                var zdo = netView.GetZDO();
                if (zdo == null) return null;
                var scene = ZNetScene.instance;
                if (scene == null) return null;
                // The ZDO's stored prefab hash is looked up in the scene's registered prefabs,
                // giving the spawned prefab even when the instance's own name was changed.
                var prefab = scene.GetPrefab(zdo.GetPrefab());
                if (prefab == null) return null;
                var name = CleanName(prefab);
                // Every MineRock5 variant shares this mesh name, so it cannot identify a prefab
                // and is reported as no name, with everKnowable still true.
                if (string.Equals(name, SharedMineRock5Name, StringComparison.Ordinal)) return null;
                return name;
            }
            catch (Exception ex)
            {
                // Only the first exception is logged, with its type and message; every failure
                // still returns null.
                if (!_loggedZdoLookupFailure)
                {
                    _loggedZdoLookupFailure = true;
                    ModSettings.Log?.LogWarning("[PrefabIndex] PrefabNameFromZdo failed (logged once): " +
                                                ex.GetType().Name + ": " + ex.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// Case-insensitive suffix match, e.g. "rock1_frac" or "Beech_test" give true; null or
        /// empty names give false.
        /// </summary>
        public static bool IsFractureDebris(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return name.EndsWith("_frac", StringComparison.OrdinalIgnoreCase)
                   || name.EndsWith("_fracture", StringComparison.OrdinalIgnoreCase)
                   || name.EndsWith("_fractured", StringComparison.OrdinalIgnoreCase)
                   || name.EndsWith("_destruction", StringComparison.OrdinalIgnoreCase)
                   || name.EndsWith("_test", StringComparison.OrdinalIgnoreCase);
        }
    }
}
