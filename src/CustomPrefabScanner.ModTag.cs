using UnityEngine;

namespace OneMapToRuleThemAll
{
    public static partial class CustomPrefabScanner
    {
        /// <summary>
        /// The sanitized name of the plug-in whose asset bundle serves this prefab, or null for
        /// the game's own prefabs and for any prefab ModPrefabIndex could not attribute.
        /// </summary>
        private static string ExtractModTag(string prefabName, GameObject prefab)
        {
            string name = prefab != null ? PrefabIndex.CleanName(prefab) : PrefabIndex.CleanName(prefabName);
            return ModPrefabIndex.TryGetMod(name, out string mod) && !string.IsNullOrEmpty(mod) ? mod : null;
        }
    }
}
