/*
 * Holds one creature category's configured definitions, its active ordered subset, a config-bound
 * radar radius with its active value, and a keyword list.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace OneMapToRuleThemAll
{
    public class BiomeCritterCategory
    {
        public string CategoryName;
        public List<(string cfgName, string engRef, string images)> CreatureDefinitions = new();
        public List<(string cfgName, string engRef)> ActiveOrderedCreatures = new();
        public ConfigEntry<float> RadarRadiusEntry;
        public float ActiveRadarRadius;
        public string[] Keywords = Array.Empty<string>();
    }
}
