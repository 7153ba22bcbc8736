using System;
using System.Collections.Generic;
using UnityEngine;

namespace OneMapToRuleThemAll
{
    // Creature category: an authored (language, prefabName, radarText)
    // creature list, the active ordered (prefabName, radarText) list, and a
    // keyword list for substring matching against GameObject names.
    public class BiomeCreatureCategory
    {
        public string CategoryName;
        public List<(string Language, string PrefabName, string RadarText)> CreatureDefinitions = new List<(string, string, string)>();
        public List<(string PrefabName, string RadarText)> ActiveOrderedCreatures = new List<(string, string)>();
        /// <summary>
        /// This starts empty rather than null, so matching loops run zero times until keywords are
        /// assigned.
        /// </summary>
        public string[] Keywords = Array.Empty<string>();
    }
}
