/*
 * Attaches discovery and radar tracker components to world objects as they spawn, and keeps
 * auto-placed map pins in step with harvesting and respawning. Each Awake postfix classifies its
 * object through WorldObjectIdentification and hands the resulting keywords to AttachTrackers,
 * which adds a ProximityWatcher and/or RadarPinComponent only when none is present and the
 * matching client flag is on. The Pickable.SetPicked and Destructible.Destroy hooks remove
 * trackers or toggle the checked state of a nearby pin through AutoPinPlacer, so harvested
 * resources read as checked and respawned ones as unchecked. ReScanForKeywordChanges repeats the
 * classification over every live object, then removes trackers whose keyword has left the
 * configured sets.
 */
using HarmonyLib;
using UnityEngine;

namespace OneMapToRuleThemAll;

/// <summary>
/// Harmony postfix hooks that attach ProximityWatcher and/or RadarPinComponent
/// to world objects on spawn (Awake) or respawn (SetPicked false).
/// Uses WorldObjectIdentification helpers for detection and WorldObjectConfig for keyword data.
/// </summary>
public static class WorldObjectPatches
{
    // ========================================
    //  PATCH 1: ObjectDB.Awake — load radar icons once all prefabs are available
    // ========================================

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    private class ObjectDBAwakeHook
    {
        /// <summary>
        /// Runs after the original ObjectDB.Awake body, so RadarIconLoader receives the filled
        /// database instance directly.
        /// </summary>
        private static void Postfix(ObjectDB __instance)
        {
            RadarIconLoader.LoadAll(__instance);
        }
    }

    // ========================================
    //  SHARED: Attach/destroy discovery and radar trackers
    //  Used by all Awake hooks and SetPicked hook.
    // ========================================

    /// <summary>
    /// Attach ProximityWatcher and/or RadarPinComponent to a GameObject.
    /// Checks the client-active flags before attaching.
    /// </summary>
    private static void AttachTrackers(
        GameObject go, string? discoveryKw, string? radarKw, float discoveryRadius)
    {
        // The existing-component check keeps attachment idempotent: an Awake hook,
        // SetPicked(false) and a rescan can all reach the same object, and without the check each
        // would add another watcher. A null keyword means the identifier found no discovery match,
        // and discoveryRadius is only used for this component.
        if (discoveryKw != null && go.GetComponent<ProximityWatcher>() == null && AutoPinConfig.ClientActive)
        {
            var w = go.AddComponent<ProximityWatcher>();
            w.Initialize(discoveryKw, discoveryRadius);
        }

        // Radar is decided independently of discovery, so an object can get either, both or
        // neither; for example, discoveryKw null with radarKw set adds only a RadarPinComponent.
        if (radarKw != null && go.GetComponent<RadarPinComponent>() == null && RadarConfig.ClientActive)
        {
            var r = go.AddComponent<RadarPinComponent>();
            r.Initialize(radarKw);
        }
    }

    // ========================================
    //  RESCAN — Re-evaluate all objects and cleanup disabled trackers
    // ========================================

    /// <summary>
    /// Called when keyword configuration changes.
    /// Scans all relevant types, attaches tracker components for configured keywords,
    /// and destroys tracker components whose keyword has been disabled.
    /// </summary>
    public static void ReScanForKeywordChanges()
    {
        // --- Phase 1: Ensure objects with configured keywords have their trackers ---

        foreach (var pickable in Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
        {
            // Skips pickables in their picked state, as the Awake hook does; they receive trackers
            // later through SetPicked(false) when they respawn.
            if (!pickable.CanBePicked()) continue;
            var id = WorldObjectIdentification.IdentifyPickable(pickable.gameObject);
            if (id.IsTracked)
                AttachTrackers(pickable.gameObject, id.DiscoveryKeyword, id.RadarKeyword, id.DiscoveryRadius);
        }

        foreach (var d in Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None))
        {
            // Only Result is used here; the IsOre flag, which drives pin unchecking in the Awake
            // hook, is ignored, so a rescan never changes pin state.
            var id = WorldObjectIdentification.IdentifyDestructible(d.gameObject).Result;
            if (id.IsTracked)
                AttachTrackers(d.gameObject, id.DiscoveryKeyword, id.RadarKeyword, id.DiscoveryRadius);
        }

        foreach (var loc in Object.FindObjectsByType<Location>(FindObjectsSortMode.None))
        {
            var id = WorldObjectIdentification.IdentifyLocation(loc.gameObject);
            if (id.IsTracked)
                AttachTrackers(loc.gameObject, id.DiscoveryKeyword, id.RadarKeyword, id.DiscoveryRadius);
        }

        // Characters are rescanned so keyword changes reach creatures that spawned before the
        // change.
        foreach (var c in Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
        {
            var id = WorldObjectIdentification.IdentifyCreature(c.gameObject);
            if (id.IsTracked)
                AttachTrackers(c.gameObject, id.DiscoveryKeyword, id.RadarKeyword, id.DiscoveryRadius);
        }

        // Beehives are classified through IdentifyCreature, the same path the Character and Fish
        // hooks use.
        foreach (var h in Object.FindObjectsByType<Beehive>(FindObjectsSortMode.None))
        {
            var id = WorldObjectIdentification.IdentifyCreature(h.gameObject);
            if (id.IsTracked)
                AttachTrackers(h.gameObject, id.DiscoveryKeyword, id.RadarKeyword, id.DiscoveryRadius);
        }

        // Fish are scanned separately because they are found by their Fish component, not by
        // Character.
        foreach (var f in Object.FindObjectsByType<Fish>(FindObjectsSortMode.None))
        {
            var id = WorldObjectIdentification.IdentifyCreature(f.gameObject);
            if (id.IsTracked)
                AttachTrackers(f.gameObject, id.DiscoveryKeyword, id.RadarKeyword, id.DiscoveryRadius);
        }

        foreach (var w in Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None))
        {
            // IdentifyWearNTear returns a wrapper like IdentifyDestructible; only its Result
            // matters for tracker attachment.
            var id = WorldObjectIdentification.IdentifyWearNTear(w.gameObject).Result;
            if (id.IsTracked)
                AttachTrackers(w.gameObject, id.DiscoveryKeyword, id.RadarKeyword, id.DiscoveryRadius);
        }

        // --- Phase 2: Cleanup disabled trackers ---

        // Cleanup ProximityWatchers whose keyword is disabled or client-inactive
        foreach (var watcher in Object.FindObjectsByType<ProximityWatcher>(FindObjectsSortMode.None))
        {
            // Phase 1 only adds trackers, so this pass is the only place that removes them when a
            // keyword or the client flag is switched off; with ClientActive false every watcher is
            // destroyed. Object.Destroy takes effect after the current frame, so destroyed
            // components can still show up in a search made in the same frame.
            if (!IsKeywordDiscoveryTracked(watcher.Keyword) || !AutoPinConfig.ClientActive)
                Object.Destroy(watcher);
        }

        // Cleanup RadarPinComponents whose keyword is disabled or client-inactive
        foreach (var pin in Object.FindObjectsByType<RadarPinComponent>(FindObjectsSortMode.None))
        {
            // Mirrors the watcher cleanup, using the radar keyword set and
            // RadarConfig.ClientActive instead.
            if (!IsKeywordRadarTracked(pin.Keyword) || !RadarConfig.ClientActive)
                Object.Destroy(pin);
        }
    }

    /// <summary>
    /// Membership in the currently configured discovery set; a keyword that has been removed from
    /// the configuration returns false, and its watcher is then destroyed.
    /// </summary>
    private static bool IsKeywordDiscoveryTracked(string keyword) =>
        WorldObjectConfig.DiscoveryKeywordSet.Contains(keyword);

    /// <summary>
    /// Same membership test against the radar keyword set.
    /// </summary>
    private static bool IsKeywordRadarTracked(string keyword) =>
        WorldObjectConfig.RadarKeywordSet.Contains(keyword);

    // ========================================
    //  PATCH 2: Pickable.Awake
    // ========================================

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Awake))]
    private class PickableAwakeHook
    {
        private static void Postfix(Pickable __instance)
        {
            // A pickable that wakes up already picked gets no trackers until it respawns.
            if (!__instance.CanBePicked()) return;

            // Identification runs after the picked check, so untracked or picked objects cost at
            // most one CanBePicked call.
            var id = WorldObjectIdentification.IdentifyPickable(__instance.gameObject);
            if (!id.IsTracked) return;

            AttachTrackers(__instance.gameObject, id.DiscoveryKeyword, id.RadarKeyword, id.DiscoveryRadius);
        }
    }

    // ========================================
    //  PATCH 3: Pickable.SetPicked
    // ========================================

    [HarmonyPatch(typeof(Pickable), "SetPicked")]
    private class PickableSetPickedHook
    {
        private static void Postfix(Pickable __instance, bool picked)
        {
            // Identification comes before the picked branch, so untracked pickables skip both
            // tracker removal and pin updates.
            var id = WorldObjectIdentification.IdentifyPickable(__instance.gameObject);
            if (!id.IsTracked) return;

            // The picked argument is the new state: true means harvested, false means respawned.
            if (picked)
            {
                // Harvested → destroy trackers + mark pin checked
                var watcher = __instance.GetComponent<ProximityWatcher>();
                // Destroys only the component, not the pickable's GameObject, which stays in the
                // world and can respawn.
                if (watcher != null) Object.Destroy(watcher);

                var radarPin = __instance.GetComponent<RadarPinComponent>();
                if (radarPin != null) Object.Destroy(radarPin);

                // Mark nearby discovered pin checked for keyword-tracked raw resources
                if (id.DiscoveryKeyword != null && AutoPinConfig.ActiveEnabled)
                    AutoPinPlacer.SetNearbyPinChecked(__instance.transform.position, id.DiscoveryKeyword, true);
            }
            else
            {
                // Respawned → uncheck pin + attach trackers
                if (id.DiscoveryKeyword != null && AutoPinConfig.ActiveEnabled)
                    AutoPinPlacer.SetNearbyPinChecked(__instance.transform.position, id.DiscoveryKeyword, false);

                // Re-attachment still goes through the client-active flags and existing-component
                // checks in AttachTrackers.
                AttachTrackers(__instance.gameObject, id.DiscoveryKeyword, id.RadarKeyword, id.DiscoveryRadius);
            }
        }
    }

    // ========================================
    //  PATCH 4: Destructible.Awake
    // ========================================

    [HarmonyPatch(typeof(Destructible), nameof(Destructible.Awake))]
    private class DestructibleAwakeHook
    {
        private static void Postfix(Destructible __instance)
        {
            // The detection carries IsOre alongside the tracked Result; both are needed below.
            var detection = WorldObjectIdentification.IdentifyDestructible(__instance.gameObject);
            // Untracked destructibles return before any pin or tracker work.
            if (!detection.Result.IsTracked) return;

            // Uncheck discovered pins for respawning ore veins
            if (detection.IsOre && detection.Result.DiscoveryKeyword != null && AutoPinConfig.ActiveEnabled)
                AutoPinPlacer.SetNearbyPinChecked(
                    __instance.transform.position, detection.Result.DiscoveryKeyword, false);

            // Trackers are attached after the pin is unchecked, using the same Result fields that
            // ReScanForKeywordChanges uses.
            AttachTrackers(
                __instance.gameObject,
                detection.Result.DiscoveryKeyword, detection.Result.RadarKeyword,
                detection.Result.DiscoveryRadius);
        }
    }

    // ========================================
    //  PATCH 5: Destructible.Destroy
    // ========================================

    [HarmonyPatch(typeof(Destructible), nameof(Destructible.Destroy))]
    private class DestructibleDestroyHook
    {
        /// <summary>
        /// A prefix, so it runs before the original Destroy while the object and its transform
        /// position are still valid.
        /// </summary>
        private static void Prefix(Destructible __instance)
        {
            // Checks the cheap config flag before doing identification work.
            if (!AutoPinConfig.ActiveEnabled) return;

            var detection = WorldObjectIdentification.IdentifyDestructible(__instance.gameObject);
            // Non-ore destructibles and ore without a discovery keyword leave pins untouched;
            // unlike SetPicked, no tracker components are removed here.
            if (!detection.IsOre || detection.Result.DiscoveryKeyword == null) return;

            // Mark the nearby discovered pin checked when an ore vein is destroyed
            AutoPinPlacer.SetNearbyPinChecked(
                __instance.transform.position, detection.Result.DiscoveryKeyword, true);
        }
    }

    // ========================================
    //  PATCH 6: Location.Awake
    // ========================================

    [HarmonyPatch(typeof(Location), nameof(Location.Awake))]
    private class LocationAwakeHook
    {
        private static void Postfix(Location __instance)
        {
            // Locations follow the shared pattern: identify, return if untracked, attach.
            var id = WorldObjectIdentification.IdentifyLocation(__instance.gameObject);
            if (!id.IsTracked) return;

            AttachTrackers(__instance.gameObject, id.DiscoveryKeyword, id.RadarKeyword, id.DiscoveryRadius);
        }
    }

    // ========================================
    //  PATCH 7: Character.Awake — All creatures (discovery & radar)
    // ========================================

    [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
    private class CharacterAwakeHook
    {
        private static void Postfix(Character __instance)
        {
            // Covers every Character-derived object; IdentifyCreature decides whether it is
            // tracked.
            var id = WorldObjectIdentification.IdentifyCreature(__instance.gameObject);
            if (!id.IsTracked) return;

            AttachTrackers(__instance.gameObject, id.DiscoveryKeyword, id.RadarKeyword, id.DiscoveryRadius);
        }
    }

    // ========================================
    //  PATCH 8: Beehive.Awake — Honey resources
    // ========================================

    [HarmonyPatch(typeof(Beehive), nameof(Beehive.Awake))]
    private class BeehiveAwakeHook
    {
        private static void Postfix(Beehive __instance)
        {
            // Classified as a creature rather than a pickable, so beehives go through
            // IdentifyCreature and not the pickable path.
            var id = WorldObjectIdentification.IdentifyCreature(__instance.gameObject);
            if (!id.IsTracked) return;

            AttachTrackers(__instance.gameObject, id.DiscoveryKeyword, id.RadarKeyword, id.DiscoveryRadius);
        }
    }

    // ========================================
    //  PATCH 9: Fish.Awake — Fish (non-Character)
    // ========================================

    [HarmonyPatch(typeof(Fish), nameof(Fish.Awake))]
    private class FishAwakeHook
    {
        private static void Postfix(Fish __instance)
        {
            // Fish are hooked separately because they do not pass through the Character.Awake
            // hook.
            var id = WorldObjectIdentification.IdentifyCreature(__instance.gameObject);
            if (!id.IsTracked) return;

            AttachTrackers(__instance.gameObject, id.DiscoveryKeyword, id.RadarKeyword, id.DiscoveryRadius);
        }
    }

    // ========================================
    //  PATCH 10: WearNTear.Awake
    // ========================================

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Awake))]
    private class WearNTearAwakeHook
    {
        private static void Postfix(WearNTear __instance)
        {
            // Only Result is read; the wrapper's other data is not used for this object type.
            var detection = WorldObjectIdentification.IdentifyWearNTear(__instance.gameObject);
            if (!detection.Result.IsTracked) return;

            AttachTrackers(__instance.gameObject, detection.Result.DiscoveryKeyword,
                detection.Result.RadarKeyword, detection.Result.DiscoveryRadius);
        }
    }
}
