/*
 * Keeps the game's minimap pins in step with a pin store held by the server, using Harmony patches
 * on minimap and network methods plus handlers for the add, remove, check, relabel and
 * initial-sync RPCs. Local pin actions (naming a pin, right-click, left-click) are caught in
 * postfixes, recorded in MapStateRepository.ClientPins and sent to the server, or handled
 * in-process when this instance is the server. The server updates its store, forwards the change
 * to the other ready peers and mirrors client-originated changes onto its own minimap through the
 * same OnServer handlers the clients use. New peers and map loads receive the whole store as a
 * chunked initial sync, which replaces ClientPins and redraws the minimap. Discovery pins, whose
 * owner id is "auto", follow their own rules: they are matched by position, never removed by
 * clients, relabelled with counts, and given radar icons from a lookup that is rebuilt on client
 * pin changes and stamped periodically.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace OneMapToRuleThemAll
{
    public static class MapPinSynchronizer
    {
        /// <summary>
        /// The last pin returned by the patched GetClosestPin, written on every call while
        /// ModActive is on, including null results. The click postfixes read it to learn which pin
        /// a click affected, and a null value makes them do nothing.
        /// </summary>
        private static Minimap.PinData LatestClosestPin = null;

        // ------------------------------------------------------------------
        // Radar icon lookup — rebuilt whenever the client pin state changes.
        // Maps (pin name, pin type) of discovery pins to the radar icon of
        // the keyword their label resolves to.
        // ------------------------------------------------------------------
        private static readonly Dictionary<(string, Minimap.PinType), Sprite> _iconLookup = new Dictionary<(string, Minimap.PinType), Sprite>();

        /// <summary>
        /// Accumulates frame time in the UpdatePins postfix; once it reaches
        /// ActiveDiscoveryIconInterval the icons are stamped and it resets to zero. With an
        /// interval of 0.5 s at 60 fps, roughly every 30th pass stamps.
        /// </summary>
        private static float _iconTimer = 0f;
        // Cached minimap pin list — avoids a HarmonyLib reflection call each stamp.
        private static List<Minimap.PinData> _cachedMmPins = null;

        /// <summary>
        /// Refills the lookup from ClientPins using only "auto" pins whose label resolves to a
        /// keyword with a loaded icon. It runs after the add and remove handlers and after both
        /// redraw paths. Because ClientPins has just changed, it also invalidates the placer's
        /// index.
        /// </summary>
        private static void RebuildIconLookup()
        {
            // Clearing first drops the entries of pins removed since the last rebuild; without it,
            // stale labels would keep getting icons stamped.
            _iconLookup.Clear();
            foreach (SharedPin pin in MapStateRepository.ClientPins)
            {
                if (pin.OwnerId != "auto") continue;
                string keyword = AutoPinConfig.GetKeywordForLabel(pin.Name);
                if (keyword == null) continue;
                if (!RadarIconLoader.TryGetIcon(keyword, out Sprite sprite)) continue;
                var key = (pin.Name, pin.Type);
                // Only the first sprite is kept for a (name, type) key, so two pins with the same
                // label and type share one entry.
                if (!_iconLookup.ContainsKey(key))
                    _iconLookup[key] = sprite;
            }

            // The lookup changed — invalidate the placer's pin index.
            AutoPinPlacer.InvalidatePinIndex();
        }

        // ------------------------------------------------------------------

        [HarmonyPatch(typeof(Minimap), "OnPinTextEntered")]
        private static class MinimapPatchOnPinTextEntered
        {
            /// <summary>
            /// The pin being named is read before the original method runs and passed to the
            /// postfix through __state. The postfix therefore sends that pin whatever the original
            /// leaves in m_namePin.
            /// </summary>
            static void Prefix(out Minimap.PinData __state, Minimap.PinData ___m_namePin)
            {
                __state = ___m_namePin;
            }

            /// <summary>
            /// A null state means no pin was being named. Otherwise the pin is shared as a player
            /// pin with the text just entered as its name.
            /// </summary>
            private static void Postfix(Minimap.PinData __state)
            {
                if (__state == null) return;
                SendPinToServer(__state);
            }
        }

        [HarmonyPatch(typeof(Minimap), "OnMapRightClick")]
        private static class MinimapPatchOnMapRightClick
        {
            /// <summary>
            /// Maps the clicked minimap pin back to its client pin through LatestClosestPin. Player
            /// pins are removed locally and on the server; discovery pins are put back on the
            /// minimap instead.
            /// </summary>
            static void Postfix()
            {
                if (LatestClosestPin == null) return;
                SharedPin pinToRemove = GetClientPin(LatestClosestPin);
                if (pinToRemove == null) return;

                // Auto-pins are not removed by the user; re-add the pin with its
                // radar icon so it stays on the map.
                if (pinToRemove.OwnerId == "auto")
                {
                    // The restored copy is built from the stored name, keyword and count, like
                    // every other discovery-pin add. The client pin is left in ClientPins because
                    // RemovePinFromServer is not called.
                    if (MinimapProxy.Instance != null)
                    {
                        string keyword = AutoPinConfig.GetKeywordForLabel(pinToRemove.Name);
                        string displayName = AutoPinConfig.DisplayLabel(pinToRemove.Name, keyword, pinToRemove.Count);
                        var restored = MinimapProxy.AddPin(MinimapProxy.Instance, pinToRemove.Pos, pinToRemove.Type, displayName, false, pinToRemove.Checked, 0, new Splatform.PlatformUserID(""));
                        if (keyword != null) AutoPinConfig.ApplyDiscoveryIcon(restored, keyword);
                    }
                    return;
                }

                RemovePinFromServer(pinToRemove);
            }
        }

        [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
        private static class MinimapPatchOnMapLeftClick
        {
            /// <summary>
            /// Reads m_checked after the original click handler has run and copies it onto the
            /// matching client pin before sending the new state. Nothing is sent when the click
            /// found no pin or no client pin matches.
            /// </summary>
            static void Postfix()
            {
                if (LatestClosestPin == null) return;
                SharedPin pinToCheck = GetClientPin(LatestClosestPin);
                if (pinToCheck == null) return;

                pinToCheck.Checked = LatestClosestPin.m_checked;
                CheckPinOnServer(pinToCheck, pinToCheck.Checked);
            }
        }

        [HarmonyPatch(typeof(Minimap), "GetClosestPin", new Type[] { typeof(Vector3), typeof(float), typeof(bool) })]
        private static class MinimapPatchGetClosestPin
        {
            // Extends the game's hit test to client pins: it finds the nearest client pin within
            // radius (ignoring height) and, if that pin's minimap copy exists and beats the game's
            // result, returns the copy instead. Example: the game returns a pin 4 units away and a
            // client pin lies 2 units away, so the result is replaced; at 5 units the game's pin
            // is kept.
            static void Postfix(ref Minimap.PinData __result, Vector3 pos, float radius)
            {
                if (!ModSettings.ModActive) return;
                LatestClosestPin = __result;

                SharedPin pin = null;
                // This starting value only matters while pin is null; the first candidate inside
                // radius is always taken.
                float closest = 999999f;

                foreach (SharedPin needle in MapStateRepository.ClientPins)
                {
                    float distance = Utils.DistanceXZ(pos, needle.Pos);
                    if (distance < radius)
                    {
                        if (pin == null || distance < closest) { pin = needle; closest = distance; }
                    }
                }

                if (pin == null) return;
                Minimap.PinData mapPin = FindMapPin(pin);
                if (mapPin == null) return;

                // A null game result is always replaced. Otherwise the game's pin wins ties,
                // because the comparison is strictly greater.
                if (__result == null || Utils.DistanceXZ(pos, __result.m_pos) > closest)
                {
                    __result = mapPin;
                    LatestClosestPin = mapPin;
                }
            }
        }

        [HarmonyPatch(typeof(Minimap), "ClearPins")]
        private static class MinimapPatchClearPins
        {
            /// <summary>
            /// Drops the cached m_pins reference so the next stamp fetches it again, then redraws
            /// every client pin on the emptied minimap.
            /// </summary>
            static void Postfix()
            {
                _cachedMmPins = null;
                AddPinsAfterClear();
            }
        }

        // -------------------------------------------------------------------------
        // Periodic radar icon stamp — re-applies radar icons to discovery pins
        // every ActiveDiscoveryIconInterval seconds using a cached m_pins reference.
        // -------------------------------------------------------------------------
        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        private static class MinimapPatchUpdateDiscoveryIcons
        {
            /// <summary>
            /// Counts every pass, then stamps radar icons only when the feature is on, the lookup
            /// is non-empty and the interval has elapsed.
            /// </summary>
            static void Postfix(Minimap __instance)
            {
                PerfGauges.UpdatePinsPasses++;
                if (!AutoPinConfig.DiscoveryPinObjectIcon.Value) return;
                // Returning before the timer line means the timer does not advance while there is
                // nothing to stamp.
                if (_iconLookup.Count == 0) return;

                _iconTimer += Time.deltaTime;
                if (_iconTimer < ModSettings.ActiveDiscoveryIconInterval) return;
                _iconTimer = 0f;

                // The list is fetched by reflection once and reused; the ClearPins, SetMapData and
                // Shutdown postfixes null the cache so it is fetched again afterwards.
                if (_cachedMmPins == null)
                    _cachedMmPins = Traverse.Create(__instance).Field("m_pins").GetValue() as List<Minimap.PinData>;
                if (_cachedMmPins == null || _cachedMmPins.Count == 0) return;

                foreach (Minimap.PinData mmPin in _cachedMmPins)
                {
                    // Pins whose label and type are not in the lookup keep whatever icon they
                    // already have.
                    if (_iconLookup.TryGetValue((mmPin.m_name, mmPin.m_type), out Sprite sprite))
                    {
                        mmPin.m_icon = sprite;
                    }
                }
                // Only counts the pins scanned, for the stutter statistics.
                StutterMonitor.AddIconStampPass(_cachedMmPins.Count);
            }
        }

        // Server: sends pins and config to a peer that has just identified itself. Postfixes run
        // for peers the version gate refused too, and those get nothing.
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static class ZNetPatchRPCPeerInfo
        {
            /// <summary>
            /// The store is sent before the global config, and both go only from a server to a peer
            /// the version gate has validated.
            /// </summary>
            static void Postfix(ZRpc rpc, ZNet __instance)
            {
                if (!ModSettings.ModActive) return;
                if (__instance.IsServer() && VersionGate.IsValidated(rpc))
                {
                    SendPinsToClient(rpc);
                    ServerGlobalConfig.SendAllTo(rpc);
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class ZNetPatchShutdown
        {
            static void Postfix()
            {
                // Drop session-scoped runtime state so the next session doesn't reuse the
                // previous server's config or pins.
                _cachedMmPins = null;
                // Emptying ClientPins also empties what AppendPins and the icon lookup are built
                // from on the next session.
                MapStateRepository.ClientPins.Clear();
                AutoPinPlacer.InvalidatePinIndex();
                // Anything reading this flag sees the next session as not yet synced until a new
                // initial sync completes.
                MapStateRepository.InitialPinsReceived = false;
                AutoPinConfig.ResetToLocalConfig();
                RadarConfig.ResetToLocalConfig();
                MapSyncConfig.ResetToLocalConfig();
                RadarClusterManager.Clear();
            }
        }

        // Fires when the game loads map data. On the server the pin store is
        // re-sent to the local minimap.
        [HarmonyPatch(typeof(Minimap), "SetMapData", new Type[] { typeof(byte[]) })]
        private static class MinimapPatchSetMapData
        {
            // The cache is cleared before the ModActive check, so a map load always forces a fresh
            // m_pins fetch. Only the server redraws here.
            static void Postfix()
            {
                _cachedMmPins = null;
                if (!ModSettings.ModActive) return;
                if (ZNetProxy.ZNetInstance == null) return;
                if (!ZNetProxy.IsServer(ZNetProxy.ZNetInstance)) return;

                // A null client makes SendPinsToClient feed each chunk straight into
                // OnServerInitialPinsChunk in-process.
                SendPinsToClient(null); // local delivery to the server's own minimap
            }
        }

        // -------------------------------------------------------------------
        // Network sync methods
        // -------------------------------------------------------------------

        // Number of pins per initial-sync chunk.
        private const int InitialPinsChunkSize = 256;

        // Receive-side accumulator for chunked initial-pin syncs. Received pins are
        // kept by global index in _initialPinsSlots until all _initialPinsExpected
        // slots have been filled, then assembled into _initialPinsBuffer; both are
        // nulled out once the sync completes.
        private static List<SharedPin> _initialPinsBuffer;
        /// <summary>
        /// Slots are keyed by global pin index, so a chunk can fill its range in any order and a
        /// repeated chunk just overwrites.
        /// </summary>
        private static Dictionary<int, SharedPin> _initialPinsSlots;
        /// <summary>
        /// -1 means no sync is in progress. A totalCount that differs from this value starts a new
        /// accumulator.
        /// </summary>
        private static int _initialPinsExpected = -1;

        /// <summary>
        /// Server handler for OM_ClientAddPin, also called with a null client by SendPinToServer on
        /// the host. It unpacks the pin, rejects duplicate discovery pins, stores it, forwards it
        /// to every ready peer except the sender, and mirrors remote adds onto the host's minimap.
        /// </summary>
        public static void OnClientAddPin(ZRpc client, ZPackage data)
        {
            if (!ModSettings.ModActive) return;
            if (!MapSyncConfig.ActiveEnabled) return;
            // The package is rewound so unpacking starts at its first byte whichever side wrote it
            // last.
            data.SetPos(0);
            SharedPin pin = MapStateRepository.UnpackPin(data);

            // A discovery-pin add that duplicates an already-stored nearby discovery
            // pin is rejected rather than stored and re-broadcast.
            if (pin.OwnerId == "auto" && IsDuplicateDiscoveryPin(pin))
            {
                ModSettings.Log?.LogInfo($"[OnClientAddPin] dropped duplicate discovery pin '{pin.Name}' at {pin.Pos}");
                return;
            }

            MapStateRepository.AddPin(pin);

            // Send to other clients
            List<ZNetPeer> peers = Traverse.Create(ZNet.instance).Field("m_peers").GetValue() as List<ZNetPeer>;
            foreach (ZNetPeer peer in peers)
            {
                if (!peer.IsReady()) continue;
                // The sender is skipped because SendPinToServer already added the pin to its own
                // ClientPins.
                if (peer.m_rpc != client)
                {
                    peer.m_rpc.Invoke("OM_ServerAddPin", MapStateRepository.PackPin(pin));
                }
            }

            // Add to the server's own minimap for client-originated pins (null client means the server created it)
            if (client != null && MinimapProxy.Instance != null)
            {
                // Going through the client-side handler updates the host's ClientPins, icon lookup
                // and minimap the same way a remote client would.
                OnServerAddPin(null, MapStateRepository.PackPin(pin));
            }
        }

        // True when a discovery pin with the same base name (the part before the first
        // space, or the whole name if there is none) already exists within the active
        // quantity search radius.
        private static bool IsDuplicateDiscoveryPin(SharedPin incoming)
        {
            // Example: an incoming "Copper 3" has base name "Copper"; a stored "auto" pin named
            // "copper 5" 10 units away with a search radius of 20 is a duplicate, because base
            // names are compared case-insensitively and the distance test is inclusive. At 25
            // units it is not a duplicate.
            if (string.IsNullOrEmpty(incoming.Name)) return false;

            int space = incoming.Name.IndexOf(' ');
            string baseName = space >= 0 ? incoming.Name.Substring(0, space) : incoming.Name;
            float maxDistance = AutoPinConfig.ActiveQuantitySearchRadius;
            // A radius of zero or less switches the check off, so every discovery add is accepted.
            if (maxDistance <= 0f) return false;

            foreach (SharedPin existing in MapStateRepository.GetPins())
            {
                if (existing.OwnerId != "auto") continue;
                if (string.IsNullOrEmpty(existing.Name)) continue;

                int existingSpace = existing.Name.IndexOf(' ');
                string existingBase = existingSpace >= 0 ? existing.Name.Substring(0, existingSpace) : existing.Name;
                if (!string.Equals(baseName, existingBase, StringComparison.OrdinalIgnoreCase)) continue;

                if (Utils.DistanceXZ(existing.Pos, incoming.Pos) <= maxDistance)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Server handler for OM_ClientRemovePin, also reached with a null client from the host's
        /// own removals and from RemoveOrDecrementServerPin. Remote requests must pass
        /// ClientCanRemovePin; null-client calls skip that gate.
        /// </summary>
        public static void OnClientRemovePin(ZRpc client, ZPackage data)
        {
            if (!ModSettings.ModActive) return;
            if (!MapSyncConfig.ActiveEnabled) return;
            data.SetPos(0);

            SharedPin pin = MapStateRepository.UnpackPin(data);
            // Unauthorised requests are dropped without a reply, so the requesting client's local
            // removal stays in place while the store keeps the pin.
            if (client != null && !ClientCanRemovePin(client, pin))
            {
                // The client isn't authorised to delete this pin (admin or owner only).
                // Silently drop the request.
                return;
            }

            MapStateRepository.RemovePin(pin);

            // Send to all other clients (not the sender, clientside removal happens immediately)
            List<ZNetPeer> peers = Traverse.Create(ZNet.instance).Field("m_peers").GetValue() as List<ZNetPeer>;
            // ClientCanRemovePin refuses remote removals of auto pins, so those arrive only with a
            // null client and go to every ready peer.
            bool isAutoPin = pin.OwnerId == "auto";
            foreach (ZNetPeer peer in peers)
            {
                if (!peer.IsReady()) continue;
                // For non-auto pins skip the sender so their clientside removal isn't
                // interfered with. Auto pins are broadcast to everyone.
                if (!isAutoPin && peer.m_rpc == client) continue;
                peer.m_rpc.Invoke("OM_ServerRemovePin", MapStateRepository.PackPin(pin));
            }

            // Remove from server's own minimap (server-originated calls pass client == null)
            if (isAutoPin || client != null)
            {
                OnServerRemovePin(null, MapStateRepository.PackPin(pin));
            }
        }

        /// <summary>
        /// Server handler for OM_ClientCheckPin. The pin is followed by a bool holding the new
        /// checked state; the state is stored, forwarded to every ready peer but the sender, and
        /// mirrored onto the host's minimap for remote changes.
        /// </summary>
        public static void OnClientCheckPin(ZRpc client, ZPackage data)
        {
            if (!ModSettings.ModActive) return;
            if (!MapSyncConfig.ActiveEnabled) return;
            data.SetPos(0);

            SharedPin pin = MapStateRepository.UnpackPin(data);
            // The bool comes after the pin fields, matching the order in which CheckPinOnServer
            // writes the package.
            bool state = data.ReadBool();
            MapStateRepository.SetPinState(pin, state);

            // Send to other clients
            List<ZNetPeer> peers = Traverse.Create(ZNet.instance).Field("m_peers").GetValue() as List<ZNetPeer>;
            foreach (ZNetPeer peer in peers)
            {
                if (!peer.IsReady()) continue;
                if (peer.m_rpc == client) continue;
                // A separate package is built for each peer, packed with the same second argument
                // as the incoming one and followed by the state.
                ZPackage forward = MapStateRepository.PackPin(pin, true);
                forward.Write(state);
                peer.m_rpc.Invoke("OM_ServerCheckPin", forward);
            }

            // Update the server's own minimap for client-originated changes
            if (client != null)
            {
                ZPackage local = MapStateRepository.PackPin(pin, true);
                local.Write(state);
                OnServerCheckPin(null, local);
            }
        }

        // Authorisation gate for client-originated removes. Admins pass when AdminDeletePlayerPins
        // is on; otherwise clients can only remove their own pins (OwnerId matches their UID) or
        // unowned ones. Auto-discovery pins (OwnerId "auto") are never removed by clients.
        private static bool ClientCanRemovePin(ZRpc client, SharedPin pin)
        {
            // The auto check comes before the admin check, so even admins cannot remove discovery
            // pins from a client.
            if (pin.OwnerId == "auto") return false;
            if (ServerGlobalConfig.ActiveAdminDeletePlayerPins && AdminCommands.IsAdmin(client)) return true;

            List<ZNetPeer> peers = Traverse.Create(ZNet.instance).Field("m_peers").GetValue() as List<ZNetPeer>;
            // The sender is identified by matching its ZRpc against the peer list. A client not
            // found there is refused.
            ZNetPeer sender = peers?.FirstOrDefault(p => p.m_rpc == client);
            if (sender == null) return false;
            string senderUid = sender.m_uid.ToString();
            // Pins with an empty owner id can be removed by any client; others need the sender's
            // UID as text.
            return pin.OwnerId == senderUid || pin.OwnerId == string.Empty;
        }

        /// <summary>
        /// Single-packet initial-pin sync: replaces the client pin cache and adds the
        /// pins to the minimap.
        /// </summary>
        public static void OnServerInitialPins(ZRpc rpc, ZPackage data)
        {
            // Replaces ClientPins wholesale rather than merging, then redraws the minimap from the
            // new list.
            if (!ModSettings.ModActive) return;
            data.SetPos(0);
            MapStateRepository.ClientPins = MapStateRepository.UnpackPins(data);
            MapStateRepository.InitialPinsReceived = true;
            AppendPins();
        }

        /// <summary>
        /// Receives one chunk of a paginated initial-pin sync.
        /// Chunks are stored at their global offset so out-of-order arrival is tolerated;
        /// AppendPins fires only once every slot is non-null.
        /// </summary>
        public static void OnServerInitialPinsChunk(ZRpc rpc, ZPackage data)
        {
            // Example: 600 pins arrive as chunks starting at 0, 256 and 512 with 256, 256 and 88
            // pins. Only after all three have filled 600 slots, in any order, is the list
            // assembled and drawn.
            if (!ModSettings.ModActive) return;
            StutterMonitor.AddChunkedSendPinsCall();
            data.SetPos(0);

            List<SharedPin> chunk = MapStateRepository.UnpackPinsChunk(data,
                out int totalCount, out int globalIndexStart);

            // A negative total is treated as an unusable chunk and ignored without touching the
            // accumulator.
            if (totalCount < 0) return;

            // Start a new accumulator when a new session shape arrives.
            if (_initialPinsSlots == null || _initialPinsExpected != totalCount)
            {
                _initialPinsSlots = new Dictionary<int, SharedPin>();
                _initialPinsExpected = totalCount;
            }

            for (int i = 0; i < chunk.Count; i++)
            {
                int globalIndex = globalIndexStart + i;
                // Indices outside 0..totalCount-1 are skipped, so they can never make Count reach
                // totalCount on their own.
                if (globalIndex < 0 || globalIndex >= totalCount) continue;
                // A null entry empties its slot, so completion waits until a later chunk fills it.
                if (chunk[i] == null) _initialPinsSlots.Remove(globalIndex);
                else _initialPinsSlots[globalIndex] = chunk[i];
            }

            // Every slot must have been filled by the chunks so far.
            if (_initialPinsSlots.Count < totalCount) return;

            _initialPinsBuffer = new List<SharedPin>(totalCount);
            for (int i = 0; i < totalCount; i++)
                _initialPinsBuffer.Add(_initialPinsSlots[i]);

            // The accumulator is reset before AppendPins, so the next chunk starts a new sync.
            MapStateRepository.ClientPins = _initialPinsBuffer;
            MapStateRepository.InitialPinsReceived = true;
            _initialPinsBuffer = null;
            _initialPinsSlots = null;
            _initialPinsExpected = -1;
            AppendPins();
            ModSettings.Log?.LogInfo($"[OM_ServerInitialPinsChunk] initial pin sync complete: {MapStateRepository.ClientPins.Count} pins received.");
        }

        /// <summary>
        /// Client handler of OM_ServerAddPin and the host's mirror path. The pin always joins
        /// ClientPins and the icon lookup is rebuilt, even when visibility rules keep it off the
        /// minimap; AppendPins re-evaluates those rules on its next redraw.
        /// </summary>
        public static void OnServerAddPin(ZRpc rpc, ZPackage data)
        {
            if (!ModSettings.ModActive) return;
            StutterMonitor.AddAddPinCall();
            data.SetPos(0);
            SharedPin pin = MapStateRepository.UnpackPin(data);
            string localPlayerUid = ZNet.GetUID().ToString();
            MapStateRepository.ClientPins.Add(pin);
            RebuildIconLookup();

            string discoveryKeyword = null;
            if (pin.OwnerId != "auto")
            {
                // Other players' pins are hidden when ShowOtherPlayerPins is off; pins with an
                // empty owner and the local player's own pins are always shown.
                if (!ModSettings.ShowOtherPlayerPins.Value && pin.OwnerId != "" && pin.OwnerId != localPlayerUid) return;
            }
            else
            {
                discoveryKeyword = AutoPinConfig.GetKeywordForLabel(pin.Name);
                // A discovery pin whose keyword is hidden is skipped. One whose label resolves to
                // no keyword is still shown, without an object icon.
                if (discoveryKeyword != null && !WorldObjectConfig.IsKeywordDiscoveryVisible(discoveryKeyword)) return;
            }

            string displayName = pin.OwnerId == "auto" ? AutoPinConfig.DisplayLabel(pin.Name, discoveryKeyword, pin.Count) : pin.Name;
            var mapPin = MinimapProxy.AddPin(MinimapProxy.Instance, pin.Pos, pin.Type, displayName, false, pin.Checked, 0, new Splatform.PlatformUserID(""));
            if (discoveryKeyword != null) AutoPinConfig.ApplyDiscoveryIcon(mapPin, discoveryKeyword);
        }

        /// <summary>
        /// Client handler of OM_ServerRemovePin. It removes every equal client pin, rebuilds the
        /// icon lookup, then destroys the minimap copy found by FindMapPin (an exact match, or
        /// position for discovery pins).
        /// </summary>
        public static void OnServerRemovePin(ZRpc rpc, ZPackage data)
        {
            if (!ModSettings.ModActive) return;
            StutterMonitor.AddRemovePinCall();
            data.SetPos(0);
            SharedPin pin = MapStateRepository.UnpackPin(data);

            // Remove from client cache
            MapStateRepository.ClientPins.RemoveAll(clientPin => MapStateRepository.ArePinsEqual(clientPin, pin));
            RebuildIconLookup();

            // Remove from client minimap
            if (MinimapProxy.Instance == null) return;

            // This list is fetched only to confirm it exists and to hand it to DestroyPinEntry;
            // FindMapPin reads it again.
            var mmPins = Traverse.Create(MinimapProxy.Instance).Field("m_pins").GetValue() as List<Minimap.PinData>;
            if (mmPins == null) return;

            Minimap.PinData mmPin = FindMapPin(pin);
            if (mmPin != null)
            {
                DestroyPinEntry(mmPins, mmPin);
            }
        }

        /// <summary>
        /// Destroys the pin's RectTransform object, removes the entry from the list, and
        /// destroys its name object if one exists.
        /// Used by every path that removes a single pin from the client's minimap.
        /// </summary>
        private static void DestroyPinEntry(List<Minimap.PinData> mmPins, Minimap.PinData mmPin)
        {
            // Destroy the pin rect GameObject (first RectTransform field).
            foreach (FieldInfo field in typeof(Minimap.PinData).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                // Fields are scanned in reflection order and the loop ends at the first
                // RectTransform-typed field, whether or not it held a value.
                if (field.FieldType != typeof(RectTransform)) continue;
                RectTransform rect = field.GetValue(mmPin) as RectTransform;
                if (rect == null) break;
                UnityEngine.Object.Destroy(rect.gameObject);
                break;
            }

            // The entry leaves the list even when no rect was found, so the minimap stops tracking
            // it either way.
            mmPins.Remove(mmPin);

            // Destroy the pin's name GameObject, read via the PinNameGameObject property
            // of m_NamePinData when present.
            object nameData = Traverse.Create(mmPin).Field("m_NamePinData").GetValue();
            // Pins without name data have no label object to destroy.
            if (nameData == null) return;
            GameObject nameGo = Traverse.Create(nameData).Property("PinNameGameObject").GetValue() as GameObject;
            if (nameGo != null) UnityEngine.Object.Destroy(nameGo);
        }

        /// <summary>
        /// Client handler of OM_ServerCheckPin. It sets the state on every equal client pin and on
        /// each one's minimap copy, and sends nothing further.
        /// </summary>
        public static void OnServerCheckPin(ZRpc rpc, ZPackage data)
        {
            if (!ModSettings.ModActive) return;
            StutterMonitor.AddCheckPinCall();
            data.SetPos(0);
            SharedPin pin = MapStateRepository.UnpackPin(data);
            bool state = data.ReadBool();

            foreach (SharedPin clientPin in MapStateRepository.ClientPins)
            {
                if (MapStateRepository.ArePinsEqual(clientPin, pin))
                {
                    clientPin.Checked = state;

                    Minimap.PinData mapPin = FindMapPin(clientPin);
                    if (mapPin != null) mapPin.m_checked = state;
                }
            }
        }

        /// <summary>
        /// Server: a client relabelled a discovery pin (its count changed). The stored pin is found
        /// by place and keyword, relabelled, and the change goes to every other ready peer; the
        /// host's own minimap follows unless the change came from it.
        /// </summary>
        public static void OnClientRelabelPin(ZRpc client, ZPackage data)
        {
            // Server handler for OM_ClientRelabelPin and the host's own relabels. Because the name
            // is what changed, the stored pin is found by FindRelabelTarget; a request with no
            // match is dropped.
            if (!ModSettings.ModActive) return;
            if (!MapSyncConfig.ActiveEnabled) return;
            data.SetPos(0);
            SharedPin pin = MapStateRepository.UnpackPin(data);
            SharedPin stored = FindRelabelTarget(MapStateRepository.GetPins(), pin);
            if (stored == null) return;

            MapStateRepository.SetPinLabel(stored, pin.Name, pin.Count);
            BroadcastRelabel(stored, client);
            // A null client means the host relabelled its own copy, so only remote changes are
            // mirrored onto the host's minimap.
            if (client != null) OnServerRelabelPin(null, MapStateRepository.PackPin(stored));
        }

        /// <summary>
        /// Client handler of "OM_ServerRelabelPin": the pin's label and count changed on the
        /// server. The name is the part that changed, so the pin is found by place and keyword;
        /// its minimap copy is rebuilt under the new label.
        /// </summary>
        public static void OnServerRelabelPin(ZRpc rpc, ZPackage data)
        {
            if (!ModSettings.ModActive) return;
            data.SetPos(0);
            SharedPin pin = MapStateRepository.UnpackPin(data);
            SharedPin clientPin = FindRelabelTarget(MapStateRepository.ClientPins, pin);
            if (clientPin == null) return;

            // The minimap copy is looked up under the old label.
            Minimap.PinData mold = MinimapProxy.Instance != null ? FindMapPin(clientPin) : null;
            clientPin.Name = pin.Name;
            clientPin.Count = pin.Count;
            // A stored keyword is preferred; without one, the keyword is resolved from the new
            // label.
            string keyword = string.IsNullOrEmpty(clientPin.Keyword) ? AutoPinConfig.GetKeywordForLabel(clientPin.Name) : clientPin.Keyword;
            RefreshMinimapPinVisual(clientPin, keyword, mold);
            // Adds the new label to the icon lookup so the periodic stamp keeps this pin's object
            // icon.
            NoteRelabel(clientPin);
        }

        // The pin a relabel is meant for: same owner, type and keyword, the closest within 1 unit
        // (ignoring height).
        private static SharedPin FindRelabelTarget(List<SharedPin> pins, SharedPin needle)
        {
            // The starting distance of 1 makes the match strict. Example: candidates at 0.3 and
            // 0.8 units give the 0.3 one; a candidate at exactly 1.0 is never chosen.
            SharedPin found = null;
            float closest = 1f;
            foreach (SharedPin pin in pins)
            {
                if (pin.OwnerId != needle.OwnerId || pin.Type != needle.Type) continue;
                if (!string.Equals(pin.Keyword, needle.Keyword, StringComparison.OrdinalIgnoreCase)) continue;
                float distance = Utils.DistanceXZ(pin.Pos, needle.Pos);
                if (distance < closest) { found = pin; closest = distance; }
            }
            return found;
        }

        // Server: sends a stored pin's new label to every ready peer except the sender.
        private static void BroadcastRelabel(SharedPin stored, ZRpc sender)
        {
            // With a null sender, as in RemoveOrDecrementServerPin, every ready peer receives the
            // relabel.
            List<ZNetPeer> peers = Traverse.Create(ZNet.instance).Field("m_peers").GetValue() as List<ZNetPeer>;
            foreach (ZNetPeer peer in peers)
            {
                if (!peer.IsReady()) continue;
                if (peer.m_rpc == sender) continue;
                peer.m_rpc.Invoke("OM_ServerRelabelPin", MapStateRepository.PackPin(stored));
            }
        }

        /// <summary>
        /// Shares a local minimap pin. The SharedPin is added to ClientPins before the sync switch
        /// is checked, so local state changes even with sync off. The host calls the server handler
        /// in-process with a null client; other clients invoke the server RPC when a server
        /// connection exists.
        /// </summary>
        public static void SendPinToServer(Minimap.PinData pin, bool isDiscovery = false, string keyword = "", int count = 0)
        {
            if (!ModSettings.ModActive) return;
            SharedPin sharedPin = new SharedPin()
            {
                Name = pin.m_name,
                Pos = pin.m_pos,
                Type = pin.m_type,
                Checked = pin.m_checked,
                OwnerId = isDiscovery ? "auto" : ZNet.GetUID().ToString(),
                Keyword = keyword ?? "",
                Count = count
            };

            MapStateRepository.ClientPins.Add(sharedPin);
            AutoPinPlacer.InvalidatePinIndex();

            if (!MapSyncConfig.ActiveEnabled) return;
            var data = MapStateRepository.PackPin(sharedPin);

            if (ZNetProxy.IsServer(ZNetProxy.ZNetInstance))
            {
                OnClientAddPin(null, data);
            }
            else
            {
                ZRpc serverRPC = ZNetProxy.GetServerRPC(ZNetProxy.ZNetInstance);
                serverRPC?.Invoke("OM_ClientAddPin", data);
            }
        }

        /// <summary>
        /// Removes the pin from ClientPins and the placer index first, so it disappears locally
        /// even when sync is off or the server rejects the request.
        /// </summary>
        public static void RemovePinFromServer(SharedPin pin)
        {
            if (!ModSettings.ModActive) return;
            MapStateRepository.ClientPins.Remove(pin);
            AutoPinPlacer.InvalidatePinIndex();
            if (!MapSyncConfig.ActiveEnabled) return;
            var data = MapStateRepository.PackPin(pin);

            if (ZNetProxy.IsServer(ZNetProxy.ZNetInstance))
            {
                OnClientRemovePin(null, data);
            }
            else
            {
                ZRpc serverRPC = ZNetProxy.GetServerRPC(ZNetProxy.ZNetInstance);
                serverRPC?.Invoke("OM_ClientRemovePin", data);
            }
        }

        public static void CheckPinOnServer(SharedPin pin, bool state)
        {
            if (!ModSettings.ModActive) return;
            if (!MapSyncConfig.ActiveEnabled) return;
            var data = MapStateRepository.PackPin(pin, true);
            data.Write(state);
            // Rewound after writing the state so the in-process host path reads the package from
            // its start.
            data.SetPos(0);

            if (ZNetProxy.IsServer(ZNetProxy.ZNetInstance))
            {
                OnClientCheckPin(null, data);
            }
            else
            {
                ZRpc serverRPC = ZNetProxy.GetServerRPC(ZNetProxy.ZNetInstance);
                serverRPC?.Invoke("OM_ClientCheckPin", data);
            }
        }

        /// <summary>
        /// Sends a discovery pin's new label and count to the server (handled by
        /// <see cref="OnClientRelabelPin"/>); the local copy is already relabelled.
        /// </summary>
        public static void SendRelabelToServer(SharedPin pin)
        {
            // Unlike SendPinToServer, this changes no local state; the local copy must already
            // carry the new label and count.
            if (!ModSettings.ModActive) return;
            if (!MapSyncConfig.ActiveEnabled) return;
            var data = MapStateRepository.PackPin(pin);

            if (ZNetProxy.IsServer(ZNetProxy.ZNetInstance))
            {
                OnClientRelabelPin(null, data);
            }
            else
            {
                ZRpc serverRPC = ZNetProxy.GetServerRPC(ZNetProxy.ZNetInstance);
                serverRPC?.Invoke("OM_ClientRelabelPin", data);
            }
        }

        /// <summary>
        /// Sends the server's current pin store to a single client (or, with a null
        /// client, to the local minimap) as <see cref="InitialPinsChunkSize"/>-pin chunks.
        /// The client receives them via <see cref="OnServerInitialPinsChunk"/>.
        /// An empty store is sent as one empty chunk so the receiver still completes.
        /// </summary>
        public static void SendPinsToClient(ZRpc client)
        {
            // Sends the store in order as chunks. Each packet carries its offset and the total so
            // the receiver can place pins by global index.
            if (!ModSettings.ModActive) return;
            if (!MapSyncConfig.ActiveEnabled) return;
            List<SharedPin> pins = MapStateRepository.GetPins();
            int totalCount = pins.Count;

            if (totalCount == 0)
            {
                // A chunk with total 0 makes the receiver complete at once with an empty list.
                ZPackage emptyPacket = MapStateRepository.PackPinsChunk(pins, 0, 0, 0);
                if (client == null) OnServerInitialPinsChunk(null, emptyPacket);
                else client.Invoke("OM_ServerInitialPinsChunk", emptyPacket);
                return;
            }

            for (int offset = 0; offset < totalCount; offset += InitialPinsChunkSize)
            {
                // Example: 600 pins give offsets 0, 256 and 512 with counts 256, 256 and 88.
                int count = System.Math.Min(InitialPinsChunkSize, totalCount - offset);
                ZPackage packet = MapStateRepository.PackPinsChunk(pins, offset, count, totalCount);
                if (client == null) OnServerInitialPinsChunk(null, packet);
                else client.Invoke("OM_ServerInitialPinsChunk", packet);
            }

            // Ceiling division for the log: (600 + 255) / 256 = 3 chunks.
            int chunkCount = (totalCount + InitialPinsChunkSize - 1) / InitialPinsChunkSize;
            ModSettings.Log?.LogInfo($"[SendPinsToClient] dispatched {totalCount} pins in {chunkCount} chunk(s) to {(client == null ? "local" : "remote client")}.");
        }

        /// <summary>
        /// Redraws all client pins after a full sync. For each one it first destroys any matching
        /// pin already on the minimap, then adds a fresh copy if visibility rules allow, so a pin
        /// is never drawn twice. The icon lookup is rebuilt at the end.
        /// </summary>
        public static void AppendPins()
        {
            if (!ModSettings.ModActive) return;
            if (MinimapProxy.Instance == null) return;
            StutterMonitor.AddAppendPinsCall();

            var mmPins = Traverse.Create(MinimapProxy.Instance).Field("m_pins").GetValue() as List<Minimap.PinData>;
            if (mmPins == null) return;

            string localPlayerUid = ZNet.GetUID().ToString();
            foreach (SharedPin pin in MapStateRepository.ClientPins)
            {
                // Remove the matching existing minimap pin before re-adding ours.
                // Auto-discovery pins match by type and position proximity (names may
                // differ), never a radar pin; all others match exactly.
                Minimap.PinData existing = null;
                // Discovery pins match the first minimap pin of the same type within 1 unit that
                // is not a radar pin, because their shown label can differ from the stored name.
                if (pin.OwnerId == "auto")
                {
                    Vector3 pinPos = pin.Pos;
                    Minimap.PinType pinType = pin.Type;
                    foreach (Minimap.PinData mmPin in mmPins)
                    {
                        if (mmPin.m_type == pinType && Utils.DistanceXZ(pinPos, mmPin.m_pos) < 1f && !RadarClusterManager.IsRadarPin(mmPin))
                        {
                            existing = mmPin;
                            break;
                        }
                    }
                }
                else
                {
                    foreach (Minimap.PinData mmPin in mmPins)
                    {
                        if (MapStateRepository.ArePinsEqual(pin, mmPin)) { existing = mmPin; break; }
                    }
                }
                // The old copy is destroyed even when the pin is not re-added below, so a pin
                // hidden by the current rules disappears.
                if (existing != null) DestroyPinEntry(mmPins, existing);

                // Only add non-local-player pins if the mod allows it
                string discoveryKeyword = null;
                bool shouldAdd;
                if (pin.OwnerId == "auto")
                {
                    discoveryKeyword = AutoPinConfig.GetKeywordForLabel(pin.Name);
                    shouldAdd = discoveryKeyword == null || WorldObjectConfig.IsKeywordDiscoveryVisible(discoveryKeyword);
                }
                else
                {
                    // The same visibility rule as OnServerAddPin: others' pins only with
                    // ShowOtherPlayerPins, while unowned and own pins are always shown.
                    shouldAdd = ModSettings.ShowOtherPlayerPins.Value || pin.OwnerId == "" || pin.OwnerId == localPlayerUid;
                }
                if (shouldAdd)
                {
                    string displayName = pin.OwnerId == "auto" ? AutoPinConfig.DisplayLabel(pin.Name, discoveryKeyword, pin.Count) : pin.Name;
                    var mapPin = MinimapProxy.AddPin(MinimapProxy.Instance, pin.Pos, pin.Type, displayName, false, pin.Checked, 0, new Splatform.PlatformUserID(""));
                    if (discoveryKeyword != null) AutoPinConfig.ApplyDiscoveryIcon(mapPin, discoveryKeyword);
                }
            }

            RebuildIconLookup();
        }

        /// <summary>
        /// Redraws client pins after the game's ClearPins. Unlike AppendPins, it looks for no
        /// existing copies before adding.
        /// </summary>
        private static void AddPinsAfterClear()
        {
            if (!ModSettings.ModActive) return;
            if (MinimapProxy.Instance == null) return;
            StutterMonitor.AddAppendPinsCall();

            string localPlayerUid = ZNet.GetUID().ToString();
            foreach (SharedPin pin in MapStateRepository.ClientPins)
            {
                // Only add non-local-player pins if the mod allows it
                string discoveryKeyword = null;
                bool shouldAdd;
                if (pin.OwnerId == "auto")
                {
                    discoveryKeyword = AutoPinConfig.GetKeywordForLabel(pin.Name);
                    shouldAdd = discoveryKeyword == null || WorldObjectConfig.IsKeywordDiscoveryVisible(discoveryKeyword);
                }
                else
                {
                    shouldAdd = ModSettings.ShowOtherPlayerPins.Value || pin.OwnerId == "" || pin.OwnerId == localPlayerUid;
                }
                if (shouldAdd)
                {
                    string displayName = pin.OwnerId == "auto" ? AutoPinConfig.DisplayLabel(pin.Name, discoveryKeyword, pin.Count) : pin.Name;
                    var mapPin = MinimapProxy.AddPin(MinimapProxy.Instance, pin.Pos, pin.Type, displayName, false, pin.Checked, 0, new Splatform.PlatformUserID(""));
                    if (discoveryKeyword != null) AutoPinConfig.ApplyDiscoveryIcon(mapPin, discoveryKeyword);
                }
            }

            RebuildIconLookup();
        }

        /// <summary>
        /// Adds a discovery pin to the minimap with its object icon and the label that
        /// AutoPinConfig.DisplayLabel shows. Returns null without a minimap.
        /// </summary>
        public static Minimap.PinData AddDiscoveryMinimapPin(Vector3 pos, Minimap.PinType type, string name, string keyword, int count, bool isChecked, bool occludeEnemies)
        {
            // Builds the shown label from name, keyword and count. The object icon is applied only
            // when a keyword is given.
            if (MinimapProxy.Instance == null) return null;
            string displayName = AutoPinConfig.DisplayLabel(name, keyword, count);
            var mapPin = MinimapProxy.AddPin(MinimapProxy.Instance, pos, type, displayName, false, isChecked, 0, new Splatform.PlatformUserID(""));
            if (keyword != null) AutoPinConfig.ApplyDiscoveryIcon(mapPin, keyword);
            return mapPin;
        }

        /// <summary>
        /// Rebuilds a relabelled discovery pin's minimap copy: the old copy (the mold, found under
        /// the old label) is removed and the pin added again with its type and checked state.
        /// Without a mold the pin is not on the minimap and nothing is done.
        /// </summary>
        public static void RefreshMinimapPinVisual(SharedPin pin, string keyword, Minimap.PinData mold)
        {
            // The type and checked state come from the old minimap copy, not from the SharedPin,
            // so a pin the player ticked stays ticked after relabelling.
            if (mold == null || MinimapProxy.Instance == null) return;
            MinimapProxy.RemovePin(MinimapProxy.Instance, mold);
            AddDiscoveryMinimapPin(pin.Pos, mold.m_type, pin.Name, keyword, pin.Count, mold.m_checked, false);
        }

        /// <summary>
        /// A discovery pin got a new label: the label joins the icon lookup, so the periodic icon
        /// stamp keeps the pin's object icon.
        /// </summary>
        public static void NoteRelabel(SharedPin pin)
        {
            // Only adds an entry and never clears, so the old label's entry stays until the next
            // RebuildIconLookup. An existing key keeps its sprite.
            if (pin.OwnerId != "auto") return;
            string keyword = AutoPinConfig.GetKeywordForLabel(pin.Name);
            if (keyword == null) return;
            if (!RadarIconLoader.TryGetIcon(keyword, out Sprite sprite)) return;
            var key = (pin.Name, pin.Type);
            if (!_iconLookup.ContainsKey(key))
                _iconLookup[key] = sprite;
        }

        /// <summary>
        /// Called before a discovery pin is taken off the minimap: the client pin it shows leaves
        /// the client pin list, and with it the placer's keyword index, so the pin is neither
        /// re-added to the map nor found by the next find nearby.
        /// </summary>
        public static void UnregisterPinKeyword(Minimap.PinData mapPin)
        {
            // Player pins are left alone. The removal is local only, and nothing is sent to the
            // server.
            SharedPin pin = GetClientPin(mapPin);
            if (pin == null || pin.OwnerId != "auto") return;
            MapStateRepository.ClientPins.Remove(pin);
            AutoPinPlacer.InvalidatePinIndex();
        }

        public static int MinimapPinCount()
        {
            // Returns 0 when there is no minimap or no pin list.
            if (MinimapProxy.Instance == null) return 0;
            var mmPins = Traverse.Create(MinimapProxy.Instance).Field("m_pins").GetValue() as List<Minimap.PinData>;
            return mmPins == null ? 0 : mmPins.Count;
        }

        public static Minimap.PinData FindMapPin(SharedPin needle)
        {
            // Exact match first; for discovery pins it falls back to the first non-radar pin of
            // the same type within 1 unit, ignoring height and name. Returns null when neither
            // finds a pin.
            var mmPins = Traverse.Create(MinimapProxy.Instance).Field("m_pins").GetValue() as List<Minimap.PinData>;
            if (mmPins == null) return null;

            // Exact match first — covers all pin types whether player or auto-discovery.
            foreach (Minimap.PinData mmPin in mmPins)
            {
                if (MapStateRepository.ArePinsEqual(needle, mmPin))
                {
                    return mmPin;
                }
            }

            // Fallback for auto-discovery pins: match by type and proximity only, ignoring name
            // (a radar pin in the same place is not one of them).
            if (needle.OwnerId == "auto")
            {
                foreach (Minimap.PinData mmPin in mmPins)
                {
                    if (needle.Type == mmPin.m_type && Utils.DistanceXZ(needle.Pos, mmPin.m_pos) < 1f && !RadarClusterManager.IsRadarPin(mmPin))
                    {
                        return mmPin;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The reverse of FindMapPin: an exact match first, then for minimap pins whose shown label
        /// differs from the stored name, the first "auto" client pin of the same type within 1
        /// unit.
        /// </summary>
        private static SharedPin GetClientPin(Minimap.PinData needle)
        {
            // Exact match first — covers all pin types whether player or auto-discovery.
            foreach (SharedPin clientPin in MapStateRepository.ClientPins)
            {
                if (MapStateRepository.ArePinsEqual(clientPin, needle))
                {
                    return clientPin;
                }
            }

            // Fallback for auto-discovery pins: match by type and proximity only,
            // ignoring name.
            foreach (SharedPin clientPin in MapStateRepository.ClientPins)
            {
                if (clientPin.OwnerId == "auto" && clientPin.Type == needle.m_type
                    && Utils.DistanceXZ(clientPin.Pos, needle.m_pos) < 1f)
                {
                    return clientPin;
                }
            }
            return null;
        }

        // -------------------------------------------------------------------
        // Mined-out deposits
        // -------------------------------------------------------------------

        // Reused by CountDepositsNear; the sweeps run on the main thread.
        private static readonly Collider[] _depositBuffer = new Collider[512];

        /// <summary>
        /// Server-store twin of AutoPinPlacer.RemoveOrDecrementLocalPin: a deposit was destroyed,
        /// so the nearest stored pin of the keyword is recounted without it. With none left the
        /// pin is removed from the store and every peer; otherwise it is relabelled with the
        /// world's count.
        /// </summary>
        public static void RemoveOrDecrementServerPin(Vector3 pos, string keyword, ZDO zdo)
        {
            // Example: a stored pin with count 3 loses one deposit. If two others are still loaded
            // nearby, it is relabelled to 2; if none remain, it is removed everywhere; if the
            // world count already equals the stored count, nothing changes.
            SharedPin pin = FindStorePinNear(pos, keyword);
            if (pin == null)
            {
                ModSettings.Log?.LogInfo($"[MinedOut] server: no stored pin for '{keyword}' within cluster radius of {pos}.");
                return;
            }

            // The destroyed deposit's ZDO is passed as excluded, so an object still loaded while
            // being destroyed is not counted.
            int remaining = CountDepositsNear(pin, null, zdo);
            if (remaining == 0)
            {
                ModSettings.Log?.LogInfo($"[MinedOut] server: '{keyword}' nothing left near {pin.Pos} (stored count was {pin.Count}): removing pin.");
                // The same path as a removal request: store, every peer, and the host's minimap.
                OnClientRemovePin(null, MapStateRepository.PackPin(pin));
                return;
            }
            if (remaining == pin.Count)
            {
                ModSettings.Log?.LogInfo($"[MinedOut] server: '{keyword}' count already {remaining}; nothing to change.");
                return;
            }

            ModSettings.Log?.LogInfo($"[MinedOut] server: '{keyword}' count {pin.Count} -> {remaining} (from the world); pin kept.");
            // The store is relabelled first, then every ready peer is told (null sender), then the
            // host's own client copy and minimap are updated.
            MapStateRepository.SetPinLabel(pin, AutoPinConfig.BuildLabel(keyword, remaining), remaining);
            BroadcastRelabel(pin, null);
            OnServerRelabelPin(null, MapStateRepository.PackPin(pin));
        }

        // The closest stored discovery pin of the keyword strictly within its cluster radius
        // (ignoring height), as AutoPinPlacer.FindNearbyPin does for the client pins.
        private static SharedPin FindStorePinNear(Vector3 pos, string keyword)
        {
            // Starting at the radius makes the test strict, and a radius of 0 matches nothing.
            // Among the keyword's stored "auto" pins, the closest one wins.
            float radius = AutoPinConfig.ClusterRadiusFor(keyword);
            SharedPin found = null;
            float closest = radius;
            foreach (SharedPin pin in MapStateRepository.GetPins())
            {
                if (pin.OwnerId != "auto") continue;
                if (!string.Equals(pin.Keyword, keyword, StringComparison.OrdinalIgnoreCase)) continue;
                float distance = Utils.DistanceXZ(pin.Pos, pos);
                if (distance < closest) { found = pin; closest = distance; }
            }
            return found;
        }

        /// <summary>
        /// True when no object of the pin's keyword is left within its cluster radius (the object
        /// of <paramref name="excluded"/> left out).
        /// </summary>
        public static bool NoDepositRemainsNear(SharedPin pin, List<string> considered, ZDO excluded)
        {
            // Zero counted objects, after leaving out the excluded one, means no deposit remains.
            return CountDepositsNear(pin, considered, excluded) == 0;
        }

        /// <summary>
        /// Counts the loaded objects of the pin's keyword within its cluster radius, leaving out
        /// the object whose ZDO is <paramref name="excluded"/> (a deposit being destroyed). With
        /// <paramref name="considered"/> given, one line is added for every object examined that
        /// resolves to a group.
        /// </summary>
        public static int CountDepositsNear(SharedPin pin, List<string> considered, ZDO excluded)
        {
            float radius = AutoPinConfig.ClusterRadiusFor(pin.Keyword);
            // The sweep is a 3D sphere around the pin's position, unlike the height-ignoring
            // distances elsewhere. It returns at most the shared buffer's 512 colliders.
            int hits = Physics.OverlapSphereNonAlloc(pin.Pos, radius, _depositBuffer);
            HashSet<GameObject> roots = new HashSet<GameObject>();
            int count = 0;
            for (int i = 0; i < hits; i++)
            {
                // One object can have several colliders; each root counts once.
                GameObject root = _depositBuffer[i].transform.root.gameObject;
                // Colliders are reduced to their root objects, and each root is examined once.
                if (!roots.Add(root)) continue;
                string groupId = ResolvedIdentity.GroupIdForRawName(root.name, root);
                // Objects that resolve to no group id are skipped and not added to the considered
                // lines.
                if (string.IsNullOrEmpty(groupId)) continue;

                bool match = string.Equals(groupId, pin.Keyword, StringComparison.OrdinalIgnoreCase);
                ZNetView netView = root.GetComponent<ZNetView>();
                // Only a matching object is compared with the excluded ZDO; other kinds can never
                // be marked destroyed.
                bool destroyed = match && excluded != null && netView != null && netView.GetZDO() == excluded;
                if (match && !destroyed) count++;
                if (considered != null)
                {
                    // Each examined object gets one verdict line: destroyed and left out, counted,
                    // or of another kind.
                    string verdict = destroyed ? "destroyed, not counted" : (match ? "counted" : "other kind");
                    considered.Add($"{PrefabIndex.CleanName(root)} -> {groupId} at {Utils.DistanceXZ(root.transform.position, pin.Pos):0.#}m: {verdict}");
                }
            }
            return count;
        }
    }
}
