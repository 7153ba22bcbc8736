using System;

namespace OneMapToRuleThemAll
{
    // Pickable map-marker category.
    //   * DiscoveryKeywords are used for map-marker discovery.
    //   * RadarKeywords are used for radar icon lookup.
    // Empty arrays mean that category has no consumer of that role.
    public class PickableCategory
    {
        public string CategoryName;
        /// <summary>
        /// An empty array means discovery finds nothing for this category, with no null check
        /// needed.
        /// </summary>
        public string[] DiscoveryKeywords = Array.Empty<string>();
        public string[] RadarKeywords = Array.Empty<string>();
    }
}
