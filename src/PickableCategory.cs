using System;
using BepInEx.Configuration;

namespace OneMapToRuleThemAll
{
    // Pickable map-marker category.
    //   * DiscoveryKeywords are used for map-marker discovery.
    //   * RadarKeywords are used for radar icon lookup.
    // Empty arrays mean that category has no consumer of that role.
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
        /// An empty array means discovery finds nothing for this category, with no null check
        /// needed.
        /// </summary>
        public string[] DiscoveryKeywords = Array.Empty<string>();
        public string[] RadarKeywords = Array.Empty<string>();
    }
}
