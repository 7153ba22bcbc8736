using System;
using BepInEx.Configuration;
using HarmonyLib;

namespace OneMapToRuleThemAll
{
    public class PickableCategory
    {
        public string CategoryName;
        public ConfigEntry<float> DiscoveryRadiusEntry;
        public ConfigEntry<float> RadarRadiusEntry;
        public ConfigEntry<string> TrackedDiscoveryEntry;
        public ConfigEntry<string> TrackedRadarEntry;
        public float ActiveDiscoveryRadius;
        public float ActiveRadarRadius;
        /// <summary>
        /// Both keyword arrays start empty, never null, so a category without keywords can be
        /// looped safely.
        /// </summary>
        public string[] DiscoveryKeywords = Array.Empty<string>();
        public string[] RadarKeywords = Array.Empty<string>();
    }
}
