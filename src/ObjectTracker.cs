using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace OneMapToRuleThemAll
{
    /// <summary>
    /// Harmony hooks for each supported object type. Component attachments ride on
    /// the underlying object's awake (Pickable/Destructible/Location/Character/
    /// Beehive/Fish/WearNTear). All identification reads come from
    /// <see cref="WorldObjectIdentification"/>, so the per-hook code is just
    /// "is this thing one of ours, if so attach components."
    /// </summary>
    public static class ObjectTracker
    {
        /// <summary>
        /// Remembers the delegate and the ZDOMan it was added to, so the subscription hook can tell
        /// an existing subscription from a new world's ZDOMan.
        /// </summary>
        private static Action<ZDO> _zdoHandler;
        private static ZDOMan _subscribedTo;
        /// <summary>
        /// Veins already identified as tracked, so the update catch-up skips them even when no
        /// component could attach (client switches off).
        /// </summary>
        private static readonly ConditionalWeakTable<MineRock5, object> _trackedVeins = new ConditionalWeakTable<MineRock5, object>();

        private static void AttachTrackers(GameObject go, string discoveryKw, string radarKw, float discoveryRadius)
        {
            // Both counters count calls, including calls that end up attaching nothing.
            StutterMonitor.AddAttachTrackerCall();
            PerfGauges.AttachTrackerCalls++;

            // Ensure icon materials are loaded for both keywords.
            RadarIconLoader.EnsureLiveIcon(discoveryKw, go);
            RadarIconLoader.EnsureLiveIcon(radarKw, go);

            // A null keyword skips that tracker, so a call may attach only one of the two
            // components, or neither.
            if (discoveryKw != null && AutoPinConfig.ClientActive && WorldObjectConfig.ServerAllowsDiscovery(discoveryKw))
            {
                var watcher = go.GetComponent<ProximityWatcher>();
                // An existing watcher is re-initialized and reset rather than skipped. This is
                // what lets a rescan or a respawn push a changed keyword or radius into an
                // already-spawned instance.
                if (watcher == null)
                {
                    // Each attach has its own try/catch, so a failing discovery attach still lets
                    // the radar attach run.
                    try { go.AddComponent<ProximityWatcher>().Initialize(discoveryKw, discoveryRadius); }
                    catch (Exception ex) { ModSettings.Log?.LogWarning($"[OneMap] discovery attach failed for '{discoveryKw}': {ex.Message}"); }
                }
                else
                {
                    try { watcher.Initialize(discoveryKw, discoveryRadius); watcher.ResetForConfigChange(); }
                    catch (Exception ex) { ModSettings.Log?.LogWarning($"[OneMap] discovery re-arm failed for '{discoveryKw}': {ex.Message}"); }
                }
            }
            // An existing RadarPinComponent is re-initialized only when its keyword changed, like
            // the watcher, so a renamed keyword reaches an already-spawned instance.
            var radar = go.GetComponent<RadarPinComponent>();
            if (radarKw != null && (radar == null || radar.Keyword != radarKw) && RadarConfig.ClientActive)
            {
                try { (radar ?? go.AddComponent<RadarPinComponent>()).Initialize(radarKw); }
                catch (Exception ex) { ModSettings.Log?.LogWarning($"[OneMap] radar attach failed for '{radarKw}': {ex.Message}"); }
            }
        }

        /// <summary>
        /// Re-walk every live tracked object in the scene and reconcile its components
        /// against the current keyword config. The Awake Postfix runs once per
        /// instantiation and never re-runs on config change, so without this, changing
        /// a config-driven keyword leaves every already-spawned instance ticking with
        /// its stale cached keyword.
        ///
        /// Reconciles both directions: attaches/refreshes components still tracked,
        /// and STRIPS components whose keyword is no longer in the set — otherwise a
        /// removed keyword's ProximityWatcher would keep firing forever.
        /// </summary>
        public static void ReScanForKeywordChanges()
        {
            foreach (var pickable in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
            {
                // Already-picked pickables are skipped, matching the Awake hook. They regain
                // trackers through SetPicked(false) when they respawn.
                if (!pickable.CanBePicked()) continue;
                var ident = WorldObjectIdentification.IdentifyPickable(pickable.gameObject);
                if (ident.IsTracked)
                    AttachTrackers(pickable.gameObject, ident.DiscoveryKeyword, ident.RadarKeyword, ident.DiscoveryRadius);
            }
            foreach (var dest in UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None))
            {
                // Destructible, WearNTear, MineRock and tree identification return a wrapper, with
                // the tracking data in Result. The other identify calls return it directly.
                var ident = WorldObjectIdentification.IdentifyDestructible(dest.gameObject).Result;
                if (ident.IsTracked)
                    AttachTrackers(dest.gameObject, ident.DiscoveryKeyword, ident.RadarKeyword, ident.DiscoveryRadius);
            }
            foreach (var loc in UnityEngine.Object.FindObjectsByType<Location>(FindObjectsSortMode.None))
            {
                var ident = WorldObjectIdentification.IdentifyLocation(loc.gameObject);
                if (ident.IsTracked)
                    AttachTrackers(loc.gameObject, ident.DiscoveryKeyword, ident.RadarKeyword, ident.DiscoveryRadius);
            }
            foreach (var c in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
            {
                var ident = WorldObjectIdentification.IdentifyCreature(c.gameObject);
                if (ident.IsTracked)
                    AttachTrackers(c.gameObject, ident.DiscoveryKeyword, ident.RadarKeyword, ident.DiscoveryRadius);
            }
            foreach (var hive in UnityEngine.Object.FindObjectsByType<Beehive>(FindObjectsSortMode.None))
            {
                // Beehives and fish are identified as creatures, the same way as Characters.
                var ident = WorldObjectIdentification.IdentifyCreature(hive.gameObject);
                if (ident.IsTracked)
                    AttachTrackers(hive.gameObject, ident.DiscoveryKeyword, ident.RadarKeyword, ident.DiscoveryRadius);
            }
            foreach (var fish in UnityEngine.Object.FindObjectsByType<Fish>(FindObjectsSortMode.None))
            {
                var ident = WorldObjectIdentification.IdentifyCreature(fish.gameObject);
                if (ident.IsTracked)
                    AttachTrackers(fish.gameObject, ident.DiscoveryKeyword, ident.RadarKeyword, ident.DiscoveryRadius);
            }
            foreach (var wnt in UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None))
            {
                var ident = WorldObjectIdentification.IdentifyWearNTear(wnt.gameObject).Result;
                if (ident.IsTracked)
                    AttachTrackers(wnt.gameObject, ident.DiscoveryKeyword, ident.RadarKeyword, ident.DiscoveryRadius);
            }
            foreach (var rock in UnityEngine.Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None))
            {
                var ident = WorldObjectIdentification.IdentifyMineRock(rock.gameObject).Result;
                if (ident.IsTracked)
                    AttachTrackers(rock.gameObject, ident.DiscoveryKeyword, ident.RadarKeyword, ident.DiscoveryRadius);
            }
            foreach (var mr5 in UnityEngine.Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None))
            {
                // placePin is false so a rescan only attaches trackers. It never clears the
                // checked state of an ore pin the player has already crossed off.
                TryTrackMineRock5(mr5, placePin: false);
            }
            foreach (var root in UnityEngine.Object.FindObjectsByType<ResourceRoot>(FindObjectsSortMode.None))
            {
                var ident = WorldObjectIdentification.IdentifyResourceRoot(root.gameObject);
                if (ident.IsTracked)
                    AttachTrackers(root.gameObject, ident.DiscoveryKeyword, ident.RadarKeyword, ident.DiscoveryRadius);
            }
            foreach (var tree in UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None))
            {
                var ident = WorldObjectIdentification.IdentifyTree(tree.gameObject).Result;
                if (ident.IsTracked)
                    AttachTrackers(tree.gameObject, ident.DiscoveryKeyword, ident.RadarKeyword, ident.DiscoveryRadius);
            }

            // Strip components whose keyword dropped out of the configured set, or
            // whose GameObject no longer resolves to a tracked entry at all.
            foreach (var pw in UnityEngine.Object.FindObjectsByType<ProximityWatcher>(FindObjectsSortMode.None))
            {
                // A watcher goes if any of these fail: its keyword is still configured, discovery
                // is enabled client-side, the server permits it, and the object still resolves to
                // a discovery keyword through IdentifyAny.
                if (!IsKeywordDiscoveryTracked(pw.Keyword) || !AutoPinConfig.ClientActive || !WorldObjectConfig.ServerAllowsDiscovery(pw.Keyword)
                    || WorldObjectIdentification.IdentifyAny(pw.gameObject).DiscoveryKeyword == null)
                    UnityEngine.Object.Destroy(pw);
            }
            foreach (var rc in UnityEngine.Object.FindObjectsByType<RadarPinComponent>(FindObjectsSortMode.None))
            {
                // Radar has no server permission check, unlike discovery. It depends only on the
                // keyword set, the client switch and the object's current radar keyword.
                if (!IsKeywordRadarTracked(rc.Keyword) || !RadarConfig.ClientActive
                    || WorldObjectIdentification.IdentifyAny(rc.gameObject).RadarKeyword == null)
                    UnityEngine.Object.Destroy(rc);
            }
        }

        private static bool IsKeywordDiscoveryTracked(string keyword)
        {
            return WorldObjectConfig.DiscoveryKeywordSet.Contains(keyword);
        }

        private static bool IsKeywordRadarTracked(string keyword)
        {
            return WorldObjectConfig.RadarKeywordSet.Contains(keyword);
        }

        /// <summary>
        /// "Remove Pin on Mine-Out". A world ZDO was destroyed: if its keyword never
        /// respawns, the matching pin is removed or has its amount decremented —
        /// locally when map sync is off, otherwise in the server's pin store.
        /// Destructibles that leave minable remains are skipped; the remains handle
        /// their own removal once mined.
        /// </summary>
        private static void OnZdoDestroyed(ZDO zdo)
        {
            // The handler runs inside ZDOMan's destroy event. Every failure is caught and logged
            // so it never propagates into the code raising the event.
            try
            {
                if (zdo == null) return;
                if (!ServerGlobalConfig.ActiveRemoveMinedOutPins) return;
                // Evaluated before any scene lookup, so peers that will not act return cheaply.
                bool serverSide = ZNetProxy.IsServer(ZNetProxy.ZNetInstance);
                // With map sync off, pins live locally, so any peer handles its own removal. With
                // sync on, only the server acts. A client with sync on returns below and leaves
                // the server to update its pin store.
                bool clientSide = !MapSyncConfig.ActiveEnabled;
                if (!serverSide && !clientSide) return;

                var scene = ZNetScene.instance;
                if (scene == null) return;
                // The prefab comes from the ZDO's prefab hash, because the scene object may
                // already be gone. It is null when the hash is unknown to this scene.
                var prefab = scene.GetPrefab(zdo.GetPrefab());
                if (prefab == null) return;
                string prefabName = PrefabIndex.CleanName(prefab);
                string kw, category;
                // The bool result is ignored. An unresolved name leaves kw null or empty, which
                // the next line treats as untracked.
                ResolvedIdentity.TryResolve(prefabName, out kw, out category);
                if (string.IsNullOrEmpty(kw)) return;

                // Only keywords that never respawn are safe to remove a pin for.
                if (!WorldObjectIdentification.KeywordNeverRespawns(kw)) return;

                // A Destructible that spawns minable remains leaves its own ore pin
                // alone when destroyed: the remains carry the ore's identity and
                // handle their own mined-out removal.
                var destructible = prefab.GetComponent<Destructible>();
                var spawnWhenDestroyed = destructible != null ? destructible.m_spawnWhenDestroyed : null;
                if (spawnWhenDestroyed != null &&
                    (spawnWhenDestroyed.GetComponent<MineRock5>() != null ||
                     spawnWhenDestroyed.GetComponent<MineRock>() != null))
                {
                    ModSettings.Log?.LogInfo($"[MinedOut] {prefabName} leaves minable remains ({spawnWhenDestroyed.name}); waiting for those to be mined out.");
                    return;
                }

                // The position comes from the ZDO, not a transform, for the same reason. The ZDO
                // itself is passed on with it.
                var pos = zdo.GetPosition();
                ModSettings.Log?.LogInfo($"[MinedOut] {prefabName} -> {category}:{kw} destroyed at {pos}; updating pins.");
                // clientSide wins even on a server: a server with map sync off updates its local
                // pins, not the server store.
                if (clientSide)
                    AutoPinPlacer.RemoveOrDecrementLocalPin(pos, kw, zdo);
                else
                    MapPinSynchronizer.RemoveOrDecrementServerPin(pos, kw, zdo);
            }
            catch (Exception ex) { ModSettings.Log?.LogWarning($"[MinedOut] ZDO-destroyed handler failed: {ex}"); }
        }

        // MineRock5 logic shared by Awake and CheckForUpdate hooks and the rescan.
        // placePin=true clears the nearby pin's checked state for ores;
        // placePin=false only attaches trackers.
        private static void TryTrackMineRock5(MineRock5 instance, bool placePin)
        {
            if (instance == null) return;
            // MineRock5 shares MineRock identification.
            var ident = WorldObjectIdentification.IdentifyMineRock(instance.gameObject);
            if (!ident.Result.IsTracked) return;
            _trackedVeins.GetValue(instance, _ => new object());

            // For ores, the presence of a live vein un-checks the nearby pin, so a loaded or
            // respawned vein reads as not yet found.
            if (placePin && ident.IsOre && ident.Result.DiscoveryKeyword != null && AutoPinConfig.ActiveEnabled)
                AutoPinPlacer.SetNearbyPinChecked(instance.transform.position, ident.Result.DiscoveryKeyword, checkedState: false);

            AttachTrackers(instance.gameObject, ident.Result.DiscoveryKeyword, ident.Result.RadarKeyword, ident.Result.DiscoveryRadius);
        }

        // ====================================================================
        // ObjectDB.Awake — load all radar icons once the item database exists.
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private class ObjectDBAwakeHook
        {
            private static void Postfix(ObjectDB __instance)
            {
                RadarIconLoader.LoadAll(__instance);
            }
        }

        // Pickable.Awake — attach trackers to tracked pickables that can still be picked.
        [HarmonyPatch(typeof(Pickable), "Awake")]
        private class PickableAwakeHook
        {
            private static void Postfix(Pickable __instance)
            {
                if (!__instance.CanBePicked()) return;
                var ident = WorldObjectIdentification.IdentifyPickable(__instance.gameObject);
                if (!ident.IsTracked) return;
                AttachTrackers(__instance.gameObject, ident.DiscoveryKeyword, ident.RadarKeyword, ident.DiscoveryRadius);
            }
        }

        [HarmonyPatch(typeof(Pickable), "SetPicked")]
        private class PickableSetPickedHook
        {
            /// <summary>
            /// picked=false means the pickable respawned. picked=true means it was just harvested.
            /// </summary>
            private static void Postfix(Pickable __instance, bool picked)
            {
                var ident = WorldObjectIdentification.IdentifyPickable(__instance.gameObject);
                if (!ident.IsTracked) return;

                if (picked)
                {
                    // Destroy both components immediately — nothing is left to find.
                    var watcher = __instance.GetComponent<ProximityWatcher>();
                    if (watcher != null) UnityEngine.Object.Destroy(watcher);
                    var radar = __instance.GetComponent<RadarPinComponent>();
                    if (radar != null) UnityEngine.Object.Destroy(radar);

                    // Mark the pin as checked right away, without waiting for the
                    // watcher's distance check.
                    if (ident.DiscoveryKeyword != null && AutoPinConfig.ActiveEnabled)
                        AutoPinPlacer.SetNearbyPinChecked(__instance.transform.position, ident.DiscoveryKeyword, checkedState: true);
                }
                else
                {
                    // Respawned — re-attach both trackers in case they were removed.
                    // Clear the checked state first so the restored pin reads as not
                    // found.
                    if (ident.DiscoveryKeyword != null && AutoPinConfig.ActiveEnabled)
                        AutoPinPlacer.SetNearbyPinChecked(__instance.transform.position, ident.DiscoveryKeyword, checkedState: false);
                    // If the components survived, AttachTrackers re-initializes and resets the
                    // existing watcher rather than adding a second one.
                    AttachTrackers(__instance.gameObject, ident.DiscoveryKeyword, ident.RadarKeyword, ident.DiscoveryRadius);
                }
            }
        }

        // ZNetScene.Awake — subscribe once to ZDOMan.m_onZDODestroyed so destroyed
        // world objects can update their pins.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private class ZdoDestroyedSubscriptionHook
        {
            private static void Postfix()
            {
                try
                {
                    var zdoMan = ZDOMan.instance;
                    if (zdoMan == null) return;
                    // ZNetScene.Awake can run more than once while the same ZDOMan lives.
                    // Subscribing again would add a second handler, and each destroyed ZDO would
                    // then remove or decrement its pin twice. A new ZDOMan instance fails the
                    // reference check and gets a fresh subscription.
                    if (_zdoHandler != null && ReferenceEquals(_subscribedTo, zdoMan)) return; // already subscribed to this instance
                    _zdoHandler = OnZdoDestroyed;
                    _subscribedTo = zdoMan;
                    zdoMan.m_onZDODestroyed += _zdoHandler;
                    ModSettings.Log?.LogInfo("[MinedOut] subscribed to ZDOMan.m_onZDODestroyed.");
                }
                catch (Exception ex) { ModSettings.Log?.LogWarning($"[MinedOut] subscription failed: {ex.Message}"); }
            }
        }

        // Destructible.Awake / Destructible.Destroy — ores and other tracked
        // destructibles.
        [HarmonyPatch(typeof(Destructible), "Awake")]
        private class DestructibleAwakeHook
        {
            private static void Postfix(Destructible __instance)
            {
                var ident = WorldObjectIdentification.IdentifyDestructible(__instance.gameObject);
                if (!ident.Result.IsTracked) return;
                if (ident.IsOre && ident.Result.DiscoveryKeyword != null && AutoPinConfig.ActiveEnabled)
                    AutoPinPlacer.SetNearbyPinChecked(__instance.transform.position, ident.Result.DiscoveryKeyword, checkedState: false);
                AttachTrackers(__instance.gameObject, ident.Result.DiscoveryKeyword, ident.Result.RadarKeyword, ident.Result.DiscoveryRadius);
            }
        }

        /// <summary>
        /// The explicit parameter list selects the Destroy(HitData) overload.
        /// </summary>
        [HarmonyPatch(typeof(Destructible), "Destroy", new[] { typeof(HitData) })]
        private class DestructibleDestroyHook
        {
            // This is a Prefix so the game object and its transform are still intact when
            // identified. NoteOreDepleted runs only for ores with a discovery keyword.
            private static void Prefix(Destructible __instance)
            {
                try
                {
                    if (!AutoPinConfig.ActiveEnabled) return;
                    var ident = WorldObjectIdentification.IdentifyDestructible(__instance.gameObject);
                    if (!ident.IsOre || ident.Result.DiscoveryKeyword == null) return;
                    AutoPinPlacer.NoteOreDepleted(__instance.transform.position, ident.Result.DiscoveryKeyword);
                }
                catch (Exception ex)
                {
                    ModSettings.Log?.LogWarning($"[Destructible.Destroy] mined-out pin update failed: {ex.Message}");
                }
            }
        }

        // MineRock.Start — attach trackers to tracked MineRocks.
        [HarmonyPatch(typeof(MineRock), "Start")]
        private class MineRockStartHook
        {
            private static void Postfix(MineRock __instance)
            {
                var ident = WorldObjectIdentification.IdentifyMineRock(__instance.gameObject);
                if (!ident.Result.IsTracked) return;
                if (ident.IsOre && ident.Result.DiscoveryKeyword != null && AutoPinConfig.ActiveEnabled)
                    AutoPinPlacer.SetNearbyPinChecked(__instance.transform.position, ident.Result.DiscoveryKeyword, checkedState: false);
                AttachTrackers(__instance.gameObject, ident.Result.DiscoveryKeyword, ident.Result.RadarKeyword, ident.Result.DiscoveryRadius);
            }
        }

        // MineRock5.Awake — multi-part ore veins.
        [HarmonyPatch(typeof(MineRock5), "Awake")]
        private class MineRock5AwakeHook
        {
            private static void Postfix(MineRock5 __instance)
            {
                TryTrackMineRock5(__instance, placePin: true);
            }
        }

        // Catch-up for MineRock5s that were not identified at Awake: once
        // CheckForUpdate runs, attach trackers if none are present yet.
        [HarmonyPatch(typeof(MineRock5), "CheckForUpdate")]
        private class MineRock5CheckForUpdateHook
        {
            private static void Postfix(MineRock5 __instance)
            {
                try
                {
                    if (__instance == null) return;
                    var go = __instance.gameObject;
                    // Either component, or an earlier identification, means this instance was
                    // already tracked. Returning here keeps the un-check and attach from repeating
                    // on every update.
                    if (go.GetComponent<ProximityWatcher>() != null ||
                        go.GetComponent<RadarPinComponent>() != null || _trackedVeins.TryGetValue(__instance, out _)) return;
                    // placePin is true, so an ore vein caught up here also has its nearby pin
                    // un-checked, once.
                    TryTrackMineRock5(__instance, placePin: true);
                }
                catch { /* never break the game's own delayed-update chain */ }
            }
        }

        // ResourceRoot.Awake — same watcher/radar logic as Pickable.
        [HarmonyPatch(typeof(ResourceRoot), "Awake")]
        private class ResourceRootAwakeHook
        {
            private static void Postfix(ResourceRoot __instance)
            {
                var ident = WorldObjectIdentification.IdentifyResourceRoot(__instance.gameObject);
                if (!ident.IsTracked) return;
                AttachTrackers(__instance.gameObject, ident.DiscoveryKeyword, ident.RadarKeyword, ident.DiscoveryRadius);
            }
        }

        // TreeBase.Awake — tracked trees; attach both discovery and radar trackers.
        [HarmonyPatch(typeof(TreeBase), "Awake")]
        private class TreeBaseAwakeHook
        {
            private static void Postfix(TreeBase __instance)
            {
                try
                {
                    if (__instance == null) return;
                    var ident = WorldObjectIdentification.IdentifyTree(__instance.gameObject);
                    if (!ident.Result.IsTracked) return;

                    // Skip instances without a valid networked ZDO.
                    var nview = __instance.GetComponent<ZNetView>();
                    // The ZNetView check comes after identification, so untracked trees return
                    // before the component lookup.
                    if (nview == null || !nview.IsValid()) return;

                    if (ident.IsOre && ident.Result.DiscoveryKeyword != null && AutoPinConfig.ActiveEnabled)
                        AutoPinPlacer.SetNearbyPinChecked(__instance.transform.position, ident.Result.DiscoveryKeyword, checkedState: false);
                    AttachTrackers(__instance.gameObject, ident.Result.DiscoveryKeyword, ident.Result.RadarKeyword, ident.Result.DiscoveryRadius);
                }
                catch (Exception ex)
                {
                    ModSettings.Log?.LogWarning($"[TreeBase.Awake] tree tracking failed: {ex.Message}");
                }
            }
        }

        // TreeBase.SpawnLog — a tree was felled; note the depletion for its pin.
        [HarmonyPatch(typeof(TreeBase), "SpawnLog", new[] { typeof(Vector3) })]
        private class TreeBaseSpawnLogHook
        {
            private static void Postfix(TreeBase __instance)
            {
                try
                {
                    if (__instance == null) return;
                    if (!AutoPinConfig.ActiveEnabled) return;
                    var ident = WorldObjectIdentification.IdentifyTree(__instance.gameObject);
                    // Only trees identified as ore feed the depletion note. Other tracked trees
                    // keep their trackers and pins unchanged here.
                    if (!ident.IsOre || ident.Result.DiscoveryKeyword == null) return;
                    AutoPinPlacer.NoteOreDepleted(__instance.transform.position, ident.Result.DiscoveryKeyword);
                }
                catch (Exception ex)
                {
                    ModSettings.Log?.LogWarning($"[TreeBase.SpawnLog] felled-tree pin update failed: {ex.Message}");
                }
            }
        }

        // Location.Awake — tracked world locations.
        [HarmonyPatch(typeof(Location), "Awake")]
        private class LocationAwakeHook
        {
            private static void Postfix(Location __instance)
            {
                var ident = WorldObjectIdentification.IdentifyLocation(__instance.gameObject);
                if (!ident.IsTracked) return;
                AttachTrackers(__instance.gameObject, ident.DiscoveryKeyword, ident.RadarKeyword, ident.DiscoveryRadius);
            }
        }

        // Character.Awake — every creature.
        [HarmonyPatch(typeof(Character), "Awake")]
        private class CharacterAwakeHook
        {
            private static void Postfix(Character __instance)
            {
                var ident = WorldObjectIdentification.IdentifyCreature(__instance.gameObject);
                if (!ident.IsTracked) return;
                AttachTrackers(__instance.gameObject, ident.DiscoveryKeyword, ident.RadarKeyword, ident.DiscoveryRadius);
            }
        }

        // Beehive.Awake — hives are not Characters, so they need their own hook.
        [HarmonyPatch(typeof(Beehive), "Awake")]
        private class BeehiveAwakeHook
        {
            private static void Postfix(Beehive __instance)
            {
                var ident = WorldObjectIdentification.IdentifyCreature(__instance.gameObject);
                if (!ident.IsTracked) return;
                AttachTrackers(__instance.gameObject, ident.DiscoveryKeyword, ident.RadarKeyword, ident.DiscoveryRadius);
            }
        }

        // Fish.Awake — fish are not Characters, so they need their own hook.
        [HarmonyPatch(typeof(Fish), "Awake")]
        private class FishAwakeHook
        {
            private static void Postfix(Fish __instance)
            {
                var ident = WorldObjectIdentification.IdentifyCreature(__instance.gameObject);
                if (!ident.IsTracked) return;
                AttachTrackers(__instance.gameObject, ident.DiscoveryKeyword, ident.RadarKeyword, ident.DiscoveryRadius);
            }
        }

        // WearNTear.Awake — structural pieces that go through WearNTear rather
        // than Destructible.
        [HarmonyPatch(typeof(WearNTear), "Awake")]
        private class WearNTearAwakeHook
        {
            private static void Postfix(WearNTear __instance)
            {
                var ident = WorldObjectIdentification.IdentifyWearNTear(__instance.gameObject);
                if (!ident.Result.IsTracked) return;
                AttachTrackers(__instance.gameObject, ident.Result.DiscoveryKeyword, ident.Result.RadarKeyword, ident.Result.DiscoveryRadius);
            }
        }

        // WearNTear.Destroy — mark the nearby pin as checked before the piece is
        // removed.
        [HarmonyPatch(typeof(WearNTear), "Destroy", new[] { typeof(HitData), typeof(bool) })]
        private class WearNTearDestroyHook
        {
            // This is a Prefix for the same reason. Unlike Destructible, there is no ore filter:
            // any WearNTear with a discovery keyword gets its nearby pin checked directly.
            private static void Prefix(WearNTear __instance)
            {
                try
                {
                    if (!AutoPinConfig.ActiveEnabled) return;
                    var ident = WorldObjectIdentification.IdentifyWearNTear(__instance.gameObject);
                    if (ident.Result.DiscoveryKeyword == null) return;
                    AutoPinPlacer.SetNearbyPinChecked(__instance.transform.position, ident.Result.DiscoveryKeyword, checkedState: true);
                }
                catch (Exception ex) { ModSettings.Log?.LogWarning($"[OneMap] WearNTear destroy cross-off failed: {ex.Message}"); }
            }
        }
    }
}
