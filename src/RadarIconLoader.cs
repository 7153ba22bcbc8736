using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace OneMapToRuleThemAll
{
    /// <summary>
    /// Keyword-to-sprite table for radar pins, plus caches of misses so each prefab or item id is
    /// looked up at most once between LoadAll calls.
    /// </summary>
    public static class RadarIconLoader
    {
        private static readonly Dictionary<string, Sprite> _icons = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Sprite> _idSprites = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        // Prefab NAMES already walked without a drop-table/name icon - never walk the same prefab twice.
        private static readonly HashSet<string> _noDropPrefabs = new HashSet<string>(StringComparer.Ordinal);
        // Item-prefab ids already proven to have no usable drop icon.
        private static readonly HashSet<string> _idNoSprite = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Keywords whose _icons entry is a render-cache snapshot rather than a settled source
        // sprite — may be upgraded by a later EnsureLiveIcon call.
        private static readonly HashSet<string> _renderSourced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Whether we already tried to resolve a real drop sprite for each render-sourced prefab
        // (retry once per prefab, then stay on the snapshot).
        private static readonly HashSet<string> _upgradeWalked = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Maps a radar keyword to the item prefab whose icon stands for it. An unknown type or
        /// keyword returns the keyword unchanged, and a null or empty keyword returns as given.
        /// Example: ("ore", "Copper") gives "CopperOre", while ("creature", "Copper") gives
        /// "Copper".
        /// </summary>
        public static string DefaultItemName(string type, string keyword)
        {
            if (string.IsNullOrEmpty(keyword))
                return keyword;

            Dictionary<string, string> map = null;
            // A null type becomes "", which matches no case, so the keyword is returned as is.
            switch ((type ?? "").ToLowerInvariant())
            {
                case "pickable": map = PickableItemNames; break;
                case "ore": map = OreItemNames; break;
                case "location": map = LocationItemNames; break;
            }

            string result;
            return map != null && map.TryGetValue(keyword, out result) ? result : keyword;
        }

        // Pickable icon keyword -> item prefab name.
        private static readonly Dictionary<string, string> PickableItemNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Raspberry", "Raspberry" }, { "Blueberry", "Blueberries" }, { "Mushroom", "Mushroom" },
            { "MushroomYellow", "MushroomYellow" }, { "MushroomBlue", "MushroomBlue" }, { "Thistle", "Thistle" },
            { "Cloudberry", "Cloudberry" }, { "Barley", "Barley" }, { "Flax", "Flax" },
            { "Onion", "Onion" }, { "SeedOnion", "OnionSeeds" }, { "Carrot", "Carrot" },
            { "SeedCarrot", "CarrotSeeds" }, { "Turnip", "Turnip" }, { "SeedTurnip", "TurnipSeeds" },
            { "MountainCaveObsidian", "Obsidian" }, { "Chitin", "Chitin" }, { "Crystal", "Crystal" },
            { "SurtlingCore", "SurtlingCore" }, { "BlackCore", "BlackCore" }, { "Dandelion", "Dandelion" },
            { "Flint", "Flint" }, { "JotunPuff", "MushroomJotunpuff" }, { "Magecap", "MushroomMagecap" },
            { "Totem", "GoblinTotem" }
        };

        private static readonly Dictionary<string, string> OreItemNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Copper", "CopperOre" }, { "Tin", "TinOre" }, { "Iron", "IronOre" },
            { "Silver", "SilverOre" }, { "Obsidian", "Obsidian" }, { "Flametal", "FlametalOre" },
            { "GiantBrain", "SoftTissue" }, { "GiantSkull", "BlackMarble" }, { "GiantRibs", "BlackMarble" },
            { "GiantArm", "BlackMarble" }, { "LeviathanLava", "FlametalOre" }
        };

        private static readonly Dictionary<string, string> LocationItemNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "SunkenCrypt", "IronScrap" }, { "Crypt", "SurtlingCore" }, { "MountainCave", "Crystal" },
            { "Vendor", "HelmetYule" }, { "MudPile", "IronScrap" }, { "TrollCave", "TrophyFrostTroll" },
            { "DrakeNest", "DragonEgg" }, { "TarPit", "Tar" }, { "Henge", "ShieldBlackmetal" }, { "Beehive", "QueenBee" }
        };

        // Custom keyword -> item prefab name
        private static readonly Dictionary<string, string> _customIconMap =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static void RegisterCustomIcons(Dictionary<string, string> map)
        {
            // This replaces the map rather than merging into it. _icons is not touched here, so
            // the new entries show up only at the next LoadAll.
            _customIconMap.Clear();
            foreach (var kv in map) _customIconMap[kv.Key] = kv.Value;
        }

        // Catalog rows supply their own item ids; creature rows never seed the item-icon table.
        // The result replaces the whole custom icon map.
        public static void RegisterCatalogIcons()
        {
            var rows = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in ObjectCatalog.Load())
            {
                if (string.IsNullOrWhiteSpace(row.Icon)) continue;
                if (string.Equals(row.Type, "Creature", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.IsNullOrEmpty(row.Keyword)) continue;
                // When two rows share a keyword (compared case-insensitively), the later row wins.
                rows[row.Keyword] = row.Icon;
            }
            RegisterCustomIcons(rows);
        }

        // Cheap check whether an item prefab exists
        public static bool ItemExists(string itemName)
        {
            if (string.IsNullOrEmpty(itemName)) return false;
            var db = ObjectDB.instance;
            // Before the database exists every name counts as present, so a check this early never
            // rejects a configured item.
            if (db == null) return true; // database not built yet — assume it resolves
            return db.GetItemPrefab(itemName.GetStableHashCode()) != null;
        }

        public static void LoadAll(ObjectDB db)
        {
            // Every cache is cleared first, so ids and misses resolved against an earlier database
            // are not reused.
            _icons.Clear();
            _idSprites.Clear();
            _noDropPrefabs.Clear();
            _idNoSprite.Clear();
            _renderSourced.Clear();
            _upgradeWalked.Clear();

            // Later tables overwrite earlier ones for the same keyword, so custom entries beat
            // creature entries, which beat the built-in tables.
            LoadIcons(db, PickableItemNames);
            LoadIcons(db, OreItemNames);
            LoadIcons(db, LocationItemNames);
            LoadIcons(db, WorldObjectConfig.GetCreatureIconMap());
            LoadIcons(db, _customIconMap);
        }

        private static void LoadIcons(ObjectDB db, Dictionary<string, string> nameMap)
        {
            foreach (var kv in nameMap)
            {
                var keyword = kv.Key;
                var itemName = kv.Value;

                // A missing item, or an item without an icon, leaves the keyword unset. TryGetIcon
                // then reports false, and the cluster pin gets no sprite.
                var itemPrefab = db.GetItemPrefab(itemName.GetStableHashCode());
                if (itemPrefab == null) continue;

                var itemDrop = itemPrefab.GetComponent<ItemDrop>();
                if (itemDrop == null) continue;

                // Only the first icon is used; any other variants are ignored.
                var icon = itemDrop.m_itemData?.m_shared?.m_icons?.FirstOrDefault();
                if (icon != null) _icons[keyword] = icon;
            }
        }

        public static bool TryGetIcon(string keyword, out Sprite sprite)
        {
            sprite = null;
            if (string.IsNullOrEmpty(keyword)) return false;
            return _icons.TryGetValue(keyword, out sprite);
        }

        // ---- Item id -> sprite, cached for hits and misses ----

        public static Sprite SpriteForItemId(string itemId)
        {
            // A miss is cached only when the prefab exists but has no sprite. A missing database
            // or prefab is not cached, so a later call tries again.
            if (string.IsNullOrEmpty(itemId)) return null;

            Sprite cached;
            if (_idSprites.TryGetValue(itemId, out cached)) return cached;
            if (_idNoSprite.Contains(itemId)) return null;

            var db = ObjectDB.instance;
            if (db == null) return null;

            var prefab = db.GetItemPrefab(itemId.GetStableHashCode());
            if (prefab == null) return null;

            var itemDrop = prefab.GetComponent<ItemDrop>();
            var sprite = itemDrop?.m_itemData?.m_shared?.m_icons?.FirstOrDefault();
            if (sprite != null) _idSprites[itemId] = sprite;
            else _idNoSprite.Add(itemId);

            return sprite;
        }

        // Create-time hook: prefab walk FIRST, render-cache only when the walk has nothing.
        // Existing drop-sprite sources are never tagged as live renders and never overwritten.
        public static void EnsureLiveIcon(string keyword, GameObject go)
        {
            if (string.IsNullOrEmpty(keyword) || go == null) return;

            var prefabName = go.name;

            // Order of checks: a settled source sprite is final. A snapshot gets one upgrade walk
            // per prefab name, so another prefab with the same keyword still gets its own walk.
            // Prefabs already marked as having no drop are never walked again.
            if (_icons.ContainsKey(keyword))
            {
                // A source sprite is already settled — never replace it with a snapshot.
                if (!_renderSourced.Contains(keyword)) return;

                // Snapshot-pinned: retry the real drop-icon resolve once per prefab; after that stay.
                if (!_upgradeWalked.Add(prefabName)) return;
            }

            // Already walked without a drop icon — never walk it again
            if (_noDropPrefabs.Contains(prefabName)) return;

            PerfGauges.IconResolveAttempts++;
            string itemId = PrefabIndex.ResolveDropIcon(go);
            // The walk found no item, so the prefab is marked and a camera render is requested
            // instead.
            if (string.IsNullOrEmpty(itemId))
            {
                _noDropPrefabs.Add(prefabName); // remember the walk so we never repeat it
                PerfGauges.IconResolveFailures++;
                IconRenderQueue.Request(keyword, prefabName);
                return;
            }

            var sprite = SpriteForItemId(itemId);
            if (sprite != null)
            {
                // Setting the source sprite and removing the render marker together keeps a later
                // PublishRenderedIcon from replacing it.
                _icons[keyword] = sprite; // source sprite wins; drop any snapshot-pinned marker
                _renderSourced.Remove(keyword);
            }
            else
            {
                // Only an item proven to have no sprite falls back to the camera snapshot
                if (_idNoSprite.Contains(itemId))
                {
                    _noDropPrefabs.Add(prefabName);
                    IconRenderQueue.Request(keyword, prefabName);
                }
                // If the miss came from a missing database or prefab, the id is not in
                // _idNoSprite. The prefab then stays unmarked, and the next call for it walks
                // again.
                PerfGauges.IconResolveFailures++;
            }
        }

        // Camera-rendered icon for a prefab whose walk found nothing. Snapshot wins only while
        // nothing is settled for the keyword — a late callback never clobbers a drop sprite or
        // an earlier snapshot. Once settled as a snapshot, a later source sprite (EnsureLiveIcon) may win.
        public static void PublishRenderedIcon(string keyword, Sprite sprite)
        {
            if (string.IsNullOrEmpty(keyword) || sprite == null) return;
            // Together with the next check, a snapshot is stored only when the keyword has no
            // entry at all. The first snapshot for a keyword is the one that stays.
            if (_icons.ContainsKey(keyword) && !_renderSourced.Contains(keyword)) return;
            if (_renderSourced.Contains(keyword)) return;

            _icons[keyword] = sprite;
            _renderSourced.Add(keyword);
            // Labels are rebuilt because having an icon changes what the pin text hides, and the
            // discovery pins already on the map take the drawn icon.
            ConfigApplyScheduler.Request(ConfigApplyScheduler.Work.RadarLabels | ConfigApplyScheduler.Work.AppendPins);
        }
    }
}
