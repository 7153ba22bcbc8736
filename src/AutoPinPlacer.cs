using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Splatform;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;
using System.IO;

namespace OneMapToRuleThemAll
{
    /// <summary>
    /// Places discovery pins ("Copper ore", "Tin ore", "Copper deposit", ...) at matching pickables
    /// and keeps their counts in sync. The same per-keyword cluster radius decides both which pin a
    /// find belongs to and how far a count sweep reaches. With the mod active, new pins and
    /// relabels are sent to the server; otherwise they are kept in the local client pin list.
    /// </summary>
    public static class AutoPinPlacer
    {
        public const int CountUnknown = 0;

        // ---- Pin index: whole-pin-list bucketing by keyword ----

        private static bool _pinIndexDirty = true;
        private static readonly Dictionary<string, List<SharedPin>> _pinsByKeyword = new Dictionary<string, List<SharedPin>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// OverlapSphereNonAlloc fills at most 512 colliders and drops the rest, so a denser area
        /// reads as fewer objects than it holds.
        /// </summary>
        private static readonly Collider[] _overlapBuffer = new Collider[512];
        // Reusable working buffers for CountNearbyObjects, cleared and reused on every call instead
        // of allocating a HashSet plus two Lists each time. The sweeps run on the main thread, so
        // shared statics are safe.
        private static readonly HashSet<GameObject> _nearbyRootsBuffer = new HashSet<GameObject>();
        private static readonly List<UnityEngine.Vector3> _hitPosBuffer = new List<UnityEngine.Vector3>();
        private static readonly List<SharedPin> _ownerCandidates = new List<SharedPin>();

        // Neighbor-refresh coalescing: refreshing one pin probes the whole cluster and refreshes every
        // pin inside it, so several non-forced probes of the same cluster in one frame produce
        // identical results — keyed so each cluster runs once per frame. Forced probes are never
        // deduped.
        private static int _refreshFrameStamp = -1;
        private static readonly HashSet<string> _refreshedThisFrame = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static SharedPin FindNearbyPin(Vector3 position, string keyword)
        {
            if (_pinIndexDirty) RebuildPinIndex();

            float radius = AutoPinConfig.ClusterRadiusFor(keyword);
            float radiusSq = radius * radius;

            // Null maps to "", and the index never stores an empty keyword, so a null or empty
            // keyword finds no pin.
            if (!_pinsByKeyword.TryGetValue(keyword ?? "", out List<SharedPin> candidates)) return null;
            SharedPin closest = null;
            float closestSq = float.MaxValue;
            foreach (SharedPin pin in candidates)
            {
                float dx = pin.Pos.x - position.x;
                float dz = pin.Pos.z - position.z;
                // Height is ignored. A pin exactly at the radius does not match, because the test
                // is strict.
                float distSq = dx * dx + dz * dz;
                if (distSq < radiusSq && distSq < closestSq)
                {
                    closest = pin;
                    closestSq = distSq;
                }
            }
            return closest;
        }

        /// <summary>
        /// Update a discovery pin's count/label in place (if changed), refresh its minimap copy and,
        /// with the mod active, send the relabel to the server.
        /// </summary>
        public static void UpdateDiscoveryPin(SharedPin existing, int newCount, string keyword)
        {
            if (existing == null) return;
            string newName = AutoPinConfig.BuildLabel(keyword, newCount);
            bool nameChanged = existing.Name != newName;
            bool countChanged = existing.Count != newCount;
            // Returning early when nothing changed avoids a minimap rebuild and a server relabel.
            if (!nameChanged && !countChanged) return;

            StutterMonitor.AddPinRelabelCall();
            PerfGauges.PinRelabels++;
            // Look up the minimap copy *before* changing the name, so the refreshed pin can be
            // rebuilt from it.
            Minimap.PinData moldPin = MinimapProxy.Instance != null ? MapPinSynchronizer.FindMapPin(existing) : null;

            existing.Name = newName;
            existing.Count = newCount;
            MapPinSynchronizer.RefreshMinimapPinVisual(existing, keyword, moldPin);

            MapPinSynchronizer.NoteRelabel(existing);

            if (ModSettings.ModActive)
            {
                MapPinSynchronizer.SendRelabelToServer(existing);
            }
        }

        /// <summary>
        /// Flag the pin index dirty so the next query rebuilds it. Called from state-change sites.
        /// </summary>
        public static void InvalidatePinIndex()
        {
            _pinIndexDirty = true;
            // The prevention pins are invalidated together with this index, on the same state
            // changes.
            PreventionPins.Invalidate();
        }

        /// <summary>
        /// Rebuild the keyword bucket index from the client pin list. Only auto-placed pins with a
        /// keyword are indexed. The index is rebuilt at most once per state change.
        /// </summary>
        private static void RebuildPinIndex()
        {
            StutterMonitor.AddPinIndexRebuild();
            PerfGauges.PinIndexRebuilds++;
            PerfGauges.PinIndexRebuiltEntries += MapStateRepository.ClientPins.Count;
            _pinsByKeyword.Clear();
            foreach (SharedPin p in MapStateRepository.ClientPins)
            {
                // Only pins with OwnerId "auto" are indexed, so player-placed pins never absorb
                // finds or take part in counts.
                if (p.OwnerId != "auto") continue;
                string k = p.Keyword;
                if (string.IsNullOrEmpty(k)) continue;
                if (!_pinsByKeyword.TryGetValue(k, out List<SharedPin> lst))
                {
                    lst = new List<SharedPin>();
                    _pinsByKeyword[k] = lst;
                }
                lst.Add(p);
            }
            _pinIndexDirty = false;
        }

        /// <summary>
        /// Count every object whose group identity is <paramref name="keyword"/> within the given
        /// radius of origin AND attributable to this discovery pin. An object counts toward this pin
        /// only if no OTHER indexed pin of the same keyword is strictly closer (ties broken by
        /// ascending pin X, then pin Z), so two nearby pins of one keyword never both count the same
        /// object. Returns 0 when no matching object is found, otherwise at least 1.
        /// </summary>
        public static int CountNearbyObjects(Vector3 origin, string keyword, float radius)
        {
            StutterMonitor.AddCountNearbyObjectsCall();
            PerfGauges.CountSweeps++;
            // Ensure the keyword bucket is current before we snapshot the candidate pins below.
            if (_pinIndexDirty) RebuildPinIndex();
            // A keyword with no indexed pins leaves this null. Every matching object then counts
            // toward the probe.
            _pinsByKeyword.TryGetValue(keyword ?? "", out List<SharedPin> ownerCandidates);
            // The sphere is 3D, but ownership and the cut below use XZ distance only.
            int hits = Physics.OverlapSphereNonAlloc(origin, radius, _overlapBuffer);
            _nearbyRootsBuffer.Clear();
            _hitPosBuffer.Clear();
            float maxOwnerDistSq = 0f;
            for (int i = 0; i < hits; i++)
            {
                // Colliders are resolved to their root object, because the group identity and
                // position are read from the root.
                var objRoot = _overlapBuffer[i].transform.root.gameObject;
                if (!string.Equals(ResolvedIdentity.GroupIdForRawName(objRoot.name, objRoot), keyword, StringComparison.OrdinalIgnoreCase)) continue;
                // One object can have several colliders under the same root; the set makes each
                // root count once.
                if (!_nearbyRootsBuffer.Add(objRoot)) continue;
                Vector3 pos = objRoot.transform.position;
                _hitPosBuffer.Add(pos);
                // This holds the squared XZ distance to the farthest matching
                // object. For example, farthest object at 10 units gives 100.
                float d = DistSqrXZ(pos, origin);
                if (d > maxOwnerDistSq) maxOwnerDistSq = d;
            }
            if (_hitPosBuffer.Count == 0) return CountUnknown;

            _ownerCandidates.Clear();
            if (ownerCandidates != null)
            {
                // Any pin closer to an object than THIS pin lies within twice the farthest object
                // distance of this pin (triangle inequality); distances here are squared, hence 4x.
                float cut = 4f * maxOwnerDistSq;
                foreach (SharedPin p in ownerCandidates)
                {
                    // With maxOwnerDistSq 100, cut is 400, so only pins within 20 units are kept.
                    // The probing pin itself passes at distance 0, which does no harm because it
                    // never sorts before itself.
                    if (DistSqrXZ(p.Pos, origin) <= cut) _ownerCandidates.Add(p);
                }
            }

            int count = 0;
            StutterMonitor.AddOwnerTests(_hitPosBuffer.Count * _ownerCandidates.Count);
            for (int i = 0; i < _hitPosBuffer.Count; i++)
            {
                if (!HasBetterOwnerPin(_hitPosBuffer[i], origin, _ownerCandidates)) count++;
            }
            // 0 is reserved for "nothing matching seen". If every object found belongs to a nearer
            // pin, this still returns 1, so callers never relabel to 0 or remove on that basis.
            return Mathf.Max(1, count);
        }

        /// <summary>
        /// True when some other pin in the group is strictly nearer to the object than the
        /// probing pin; distance ties go to the lower (X, Z) sort key so exactly one
        /// of two equidistant pins counts each object.
        /// </summary>
        private static bool HasBetterOwnerPin(Vector3 objPos, Vector3 originPin, List<SharedPin> candidates)
        {
            if (candidates == null) return false;
            float selfDist = DistSqrXZ(objPos, originPin);
            for (int i = 0; i < candidates.Count; i++)
            {
                var other = candidates[i].Pos;
                float otherDist = DistSqrXZ(objPos, other);
                if (otherDist < selfDist) return true;
                // Only an exact float tie reaches here. The (X, Z) order then gives each object to
                // exactly one of two equidistant pins.
                if (otherDist == selfDist && SortsBefore(other, originPin)) return true;
            }
            return false;
        }

        internal static float DistSqrXZ(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// True when a sweep of radius <paramref name="radius"/> at <paramref name="origin"/> stays
        /// within the area this client keeps loaded around the player
        /// (<see cref="AutoPinConfig.ZoneLoadCeiling"/>), so the physics query sees the full count.
        /// Always true without a local player or when the radius exceeds the load ceiling.
        /// </summary>
        internal static bool SweepFullyLoaded(Vector3 origin, float radius, Player player)
        {
            if (player == null) return true;
            // Example: ceiling 64, radius 20 gives origin within 44 units of the player, compared
            // as 1936 squared.
            float maxDist = AutoPinConfig.ZoneLoadCeiling() - radius;
            // When the radius reaches the ceiling, the check cannot be met, so the sweep is
            // treated as loaded.
            if (maxDist <= 0f) return true;
            return DistSqrXZ(origin, player.transform.position) <= maxDist * maxDist;
        }

        private static bool SortsBefore(Vector3 a, Vector3 b)
        {
            return a.x < b.x || (a.x == b.x && a.z < b.z);
        }

        /// <summary>
        /// Recount and refresh every pin of the same keyword within twice the cluster radius of
        /// <paramref name="center"/> whose sweep lies in loaded area. Non-forced calls run at most
        /// once per cluster cell per frame.
        /// </summary>
        public static void RefreshNeighborCounts(Vector3 center, string keyword, bool force)
        {
            float radius = AutoPinConfig.ClusterRadiusFor(keyword);
            // This also keeps the cell key below from dividing by zero.
            if (radius <= 0f) return;
            // Keys only live for one frame, so the set is emptied whenever the frame changes.
            if (Time.frameCount != _refreshFrameStamp)
            {
                _refreshFrameStamp = Time.frameCount;
                _refreshedThisFrame.Clear();
            }
            if (!force)
            {
                // key: {keyword}@{floor(x/radius)},{floor(z/radius)}
                string key = keyword + "@"
                    + Mathf.FloorToInt(center.x / radius) + "," + Mathf.FloorToInt(center.z / radius);
                if (!_refreshedThisFrame.Add(key)) return;
            }

            StutterMonitor.AddNeighborRefreshCall();
            PerfGauges.NeighborFanouts++;
            if (_pinIndexDirty) RebuildPinIndex();
            if (!_pinsByKeyword.TryGetValue(keyword ?? "", out List<SharedPin> ownerCandidates)) return;
            // Pins within 2r of the center have sweep circles of radius r that can overlap the
            // center's cluster.
            float reach2 = 2f * radius;
            float maxDistSqr = reach2 * reach2;
            Player player = Player.m_localPlayer;
            var neighbors = new List<SharedPin>();
            foreach (SharedPin p in ownerCandidates)
            {
                if (DistSqrXZ(p.Pos, center) > maxDistSqr) continue;
                // A sweep reaching into unloaded area would see fewer objects, so such pins are
                // left at their stored count.
                if (!SweepFullyLoaded(p.Pos, radius, player)) continue;
                neighbors.Add(p);
            }

            foreach (var neighbor in neighbors)
            {
                int count = CountNearbyObjects(neighbor.Pos, keyword, radius);
                // 0 = no matching object was seen; never relabel a pin down to "0".
                if (count == CountUnknown) continue;
                if (neighbor.Count != count) UpdateDiscoveryPin(neighbor, count, keyword);
            }
        }

        /// <summary>
        /// Place a discovery pin. With the mod active and server sync enabled, the pin is sent to
        /// the server and, if visible, shown on the minimap right away; otherwise it is added to the
        /// local client pin list.
        /// </summary>
        public static void PlaceDiscoveryPin(Vector3 position, int count, string keyword)
        {
            if (MinimapProxy.Instance == null) return;
            if (!WorldObjectConfig.ServerAllowsDiscovery(keyword)) return;
            StutterMonitor.AddAutoPinPlaceCall();

            string pinName = AutoPinConfig.BuildLabel(keyword, count);
            bool shouldDisplay = WorldObjectConfig.IsKeywordDiscoveryVisible(keyword);
            if (ModSettings.ModActive && AutoPinConfig.SyncsToServer)
            {
                var serverPin = new Minimap.PinData
                {
                    m_name = pinName,
                    m_pos = position,
                    m_type = Minimap.PinType.Icon3,
                    m_checked = false,
                    m_ownerID = 0
                };
                MapPinSynchronizer.SendPinToServer(serverPin, true, keyword, count);
                if (shouldDisplay)
                {
                    // Show the pin right away instead of waiting for the server round trip.
                    MapPinSynchronizer.AddDiscoveryMinimapPin(position, Minimap.PinType.Icon3, pinName, keyword, count, isChecked: false, occludeEnemies: false);
                }
            }
            else
            {
                var sharedPin = new SharedPin
                {
                    Name = pinName,
                    Pos = position,
                    Type = Minimap.PinType.Icon3,
                    Checked = false,
                    OwnerId = "auto",
                    Keyword = keyword ?? "",
                    Count = count
                };

                MapStateRepository.ClientPins.Add(sharedPin);
                // The new pin must be in the index before the next lookup, or the next find nearby
                // would place a second pin.
                InvalidatePinIndex();
                if (shouldDisplay)
                {
                    MapPinSynchronizer.AddDiscoveryMinimapPin(position, Minimap.PinType.Icon3, pinName, keyword, count, isChecked: false, occludeEnemies: false);
                }
            }
        }

        /// <summary>
        /// Find a nearby pin and mark/unmark it, propagating the change to the server.
        /// </summary>
        public static void SetNearbyPinChecked(Vector3 position, string keyword, bool checkedState)
        {
            var pin = FindNearbyPin(position, keyword);
            // Already in the requested state: no minimap or server update is made.
            if (pin == null || pin.Checked == checkedState) return;

            pin.Checked = checkedState;

            if (MinimapProxy.Instance != null)
            {
                // m_pins is read through Harmony's Traverse. Only the first pin that ArePinsEqual
                // matches gets its flag changed.
                var mapPins = Traverse.Create(MinimapProxy.Instance).Field("m_pins").GetValue() as List<Minimap.PinData>;
                if (mapPins != null)
                {
                    foreach (var mapPin in mapPins)
                    {
                        if (MapStateRepository.ArePinsEqual(pin, mapPin))
                        {
                            mapPin.m_checked = checkedState;
                            break;
                        }
                    }
                }
            }

            MapPinSynchronizer.CheckPinOnServer(pin, checkedState);
        }

        /// <summary>
        /// A resource near an existing pin was used up: mark the nearby pin of that keyword as checked.
        /// </summary>
        public static void NoteOreDepleted(Vector3 position, string keyword)
        {
            // An empty keyword can never match an indexed pin, so it is dropped before the lookup.
            if (string.IsNullOrEmpty(keyword)) return;
            SetNearbyPinChecked(position, keyword, true);
        }

        /// <summary>
        /// Local-only handling of a destroyed deposit: recount the deposits around the nearest pin of
        /// the keyword (excluding the destroyed one). With none left the pin is removed; otherwise
        /// it is relabeled with the world's count.
        /// </summary>
        internal static void RemoveOrDecrementLocalPin(Vector3 pos, string keyword, ZDO destroyed)
        {
            SharedPin pin = FindNearbyPin(pos, keyword);
            if (pin == null)
            {
                ModSettings.Log?.LogInfo($"[MinedOut] local-only: no pin for '{keyword}' within cluster radius of {pos}.");
                return;
            }

            // The destroyed object is passed in so it is excluded from the remaining count.
            int remaining = MapPinSynchronizer.CountDepositsNear(pin, null, destroyed);
            if (remaining == 0)
            {
                ModSettings.Log?.LogInfo($"[MinedOut] local-only: '{keyword}' nothing left near {pin.Pos} (stored count "
                    + $"was {pin.Count}): removing pin.");
                // Removal goes through the same handler as a server-sent removal, with no sender.
                MapPinSynchronizer.OnServerRemovePin(null, MapStateRepository.PackPin(pin, false));
                return;
            }
            // An unchanged count is left alone, so nothing is relabeled or sent.
            if (remaining == pin.Count)
            {
                ModSettings.Log?.LogInfo($"[MinedOut] local-only: '{keyword}' count already {remaining}; nothing to change.");
                return;
            }

            ModSettings.Log?.LogInfo($"[MinedOut] local-only: '{keyword}' count {pin.Count} -> {remaining} (from the world); pin kept.");
            UpdateDiscoveryPin(pin, remaining, keyword);
        }
    }
}
