/*
 * Resolves radar keywords to item icons taken from ObjectDB. Built-in tables, the creature map
 * from WorldObjectConfig and the custom map from CustomPrefabLoader each name, per keyword, an
 * item prefab whose first icon becomes the keyword's sprite. RegisterCustomIcons only stores
 * names; the sprites change on the next LoadAll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OneMapToRuleThemAll;

public static class RadarIconLoader
{
    /// <summary>
    /// Sprites resolved by the last LoadAll, looked up by keyword without case.
    /// </summary>
    private static readonly Dictionary<string, Sprite> _icons = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

    private static readonly Dictionary<string, string> PickableItemNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "Raspberry",    "Raspberry" },
        { "Blueberry",    "Blueberries" },
        { "Mushroom",     "Mushroom" },
        { "Thistle",      "Thistle" },
        { "Cloudberry",   "Cloudberry" },
        { "Barley",       "Barley" },
        { "Flax",         "Flax" },
        { "Onion",        "Onion" },
        { "Carrot",       "Carrot" },
        { "Turnip",       "Turnip" },
        { "Chitin",       "Chitin" },
        { "Crystal",      "Crystal" },
        { "SurtlingCore", "SurtlingCore" },
        { "BlackCore",    "BlackCore" },
        { "Dandelion",    "Dandelion" },      
        { "Flint",        "Flint" },          
        { "JotunPuff",    "MushroomJotunpuff" },
        { "Magecap",      "MushroomMagecap" },
        { "Totem",        "GoblinTotem" },    
    };

    private static readonly Dictionary<string, string> OreItemNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "Copper",   "CopperOre" },
        { "Tin",      "TinOre" },
        { "Iron",     "IronOre" },
        { "Silver",   "SilverOre" },
        { "Obsidian", "Obsidian" },
    };

    private static readonly Dictionary<string, string> LocationItemNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "SunkenCrypt",  "IronScrap" },                  
        { "Crypt",        "SurtlingCore" },
        { "MountainCave", "Crystal" },
        { "Vendor",       "HelmetYule" },                 
        { "MudPile",      "IronScrap" },                  
        { "TrollCave",    "TrophyFrostTroll" },           
        { "DrakeNest",    "DragonEgg" },
        { "TarPit",       "Tar" },                        
        { "Henge",        "ShieldBlackmetal" },           
        { "Beehive",      "QueenBee" },                   
    };

    private static readonly Dictionary<string, string> _customIconMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); 
    /// <summary>
    /// Replaces the whole custom map with a copy of the given entries.
    /// </summary>
    public static void RegisterCustomIcons(Dictionary<string, string> map)
    {
        _customIconMap.Clear();
        foreach (KeyValuePair<string, string> kvp in map)
            _customIconMap[kvp.Key] = kvp.Value;
    }

    /// <summary>
    /// Maps are loaded in order and a later one overwrites an earlier one for the same keyword, so
    /// custom icons win over creature and built-in ones.
    /// </summary>
    public static void LoadAll(ObjectDB db)
    {
        _icons.Clear();
        LoadIcons(db, PickableItemNames);
        LoadIcons(db, OreItemNames);
        LoadIcons(db, LocationItemNames);
        LoadIcons(db, WorldObjectConfig.GetCreatureIconMap());
        LoadIcons(db, _customIconMap);
    }

    /// <summary>
    /// Items are found by the stable hash of their prefab name; a missing prefab, a prefab without
    /// ItemDrop, or an item without icons is skipped, leaving any earlier sprite for that keyword.
    /// </summary>
    private static void LoadIcons(ObjectDB db, Dictionary<string, string> nameMap)
    {
        foreach (KeyValuePair<string, string> kvp in nameMap)
        {
            string keyword   = kvp.Key;
            string itemName  = kvp.Value;

            GameObject prefab = db.GetItemPrefab(itemName.GetStableHashCode());
            if (prefab == null) continue;

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null) continue;

            Sprite sprite = drop.m_itemData?.m_shared?.m_icons?.FirstOrDefault();
            if (sprite == null) continue;

            _icons[keyword] = sprite; 
        }
    }

    /// <summary>
    /// False until LoadAll has found a sprite for the keyword; callers then keep the pin's default
    /// icon.
    /// </summary>
    public static bool TryGetIcon(string keyword, out Sprite sprite)
    {
        return _icons.TryGetValue(keyword, out sprite);
    }
}
