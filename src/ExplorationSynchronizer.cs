/*
 * Keeps explored-map fog shared between a Valheim server or host and its clients. The map is
 * streamed in 64 chunks, and single newly explored cells are relayed as they appear. Postfixes on
 * Minimap.Awake and Minimap.SetMapData start a kickoff coroutine that waits for ZNet, the minimap
 * and, unless forced, saved map data. On a server that coroutine feeds chunk 0 into the local
 * loop; on a client it asks the server to begin. Each chunk is a ping-pong: server sends
 * OM_ServerMapInitial, client paints it, uploads its own window of that chunk as
 * OM_ClientInitialMap, server merges it and sends the next. All state is static per session:
 * ResetSessionState bumps _sessionGeneration so coroutines still waiting from an earlier session
 * end.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;

namespace OneMapToRuleThemAll
{
    public static class ExplorationSynchronizer
    {
        /// <summary>
        /// 64 chunks of 65536 cells cover exactly 2048 × 2048 = 4194304 cells, so each chunk is 32
        /// full rows of the exploration grid.
        /// </summary>
        private const int ChunkCount = 64;
        private const int ChunkSize = 65536;
        private const int ExplorationSize = 2048;
        private const int ExplorationCells = ExplorationSize * ExplorationSize;

        /// <summary>
        /// Persistent object that owns the fog coroutines; created lazily by EnsureFogHost and kept
        /// across scene loads.
        /// </summary>
        private static GameObject _fogHost;
        private static FogSyncHost _fogHostBehaviour;
        /// <summary>
        /// Reflected Minimap.m_explored field, looked up once; _exploredFieldResolved stops
        /// repeated lookups even when the result is null.
        /// </summary>
        private static FieldInfo _exploredField;
        private static bool _exploredFieldResolved;
        private static bool _exploredReadFailureLogged;
        /// <summary>
        /// Count of uploaded chunks packed without a readable local exploration array, reported by
        /// FogStatus.
        /// </summary>
        private static int _substitutedChunks;

        /// <summary>
        /// Returns the coroutine owner, creating the GameObject on first use and re-adding the
        /// FogSyncHost component if the object survived but the component is gone.
        /// </summary>
        private static MonoBehaviour EnsureFogHost()
        {
            if (_fogHost == null)
            {
                _fogHost = new GameObject("OneMap FogSync");
                // Keeps the host alive across scene changes, so coroutines started on it are not
                // stopped by a scene load.
                Object.DontDestroyOnLoad(_fogHost);
                _fogHostBehaviour = _fogHost.AddComponent<FogSyncHost>();
            }
            else if (_fogHostBehaviour == null)
            {
                _fogHostBehaviour = _fogHost.GetComponent<FogSyncHost>();
                if (_fogHostBehaviour == null)
                {
                    _fogHostBehaviour = _fogHost.AddComponent<FogSyncHost>();
                }
            }
            return _fogHostBehaviour;
        }

        /// <summary>
        /// Starts one fog stream. With forceProbe false, a second request is dropped once
        /// _initialFogRequested is set. With forceProbe true it always starts a new stream, and the
        /// coroutine is told not to defer to SetMapData. Owner preference is fog host, then ZNet,
        /// then the caller's host.
        /// </summary>
        public static void EnsureInitialFogSync(MonoBehaviour host, bool forceProbe, string trigger = "unspecified")
        {
            if (!ModSettings.ModActive) return;
            if (!forceProbe && _initialFogRequested)
            {
                ModSettings.Log?.LogInfo("[Fog] kickoff '" + trigger + "' deduped (a stream was already requested).");
                return;
            }

            MonoBehaviour fogHost = EnsureFogHost();
            MonoBehaviour znet = ZNetProxy.ZNetInstance;
            MonoBehaviour owner;
            if (fogHost != null)
            {
                owner = fogHost;
            }
            else if (znet != null)
            {
                owner = znet;
            }
            else
            {
                owner = host;
            }

            if (owner == null)
            {
                ModSettings.Log?.LogWarning("[Fog] kickoff '" + trigger + "' had no coroutine owner; nothing dispatched.");
                return;
            }

            _streamsStarted++;
            ModSettings.Log?.LogInfo(string.Format("[Fog] kickoff '{0}' starting stream #{1} (force={2}, deferToSetMapData={3}, setMapDataSeen={4}).",
                trigger, _streamsStarted, forceProbe, !forceProbe, _setMapDataSeen));
            // Set before the coroutine starts, so any non-forced kickoff arriving meanwhile is
            // deduped.
            _initialFogRequested = true;
            owner.StartCoroutine(InitialFogSyncRoutine(!forceProbe));
        }

        /// <summary>
        /// Each wait also ends when _sessionGeneration changes, and every wait is followed by a
        /// generation check. A coroutine from a shut-down session therefore exits instead of acting
        /// on the next one.
        /// </summary>
        private static IEnumerator InitialFogSyncRoutine(bool deferToSetMapData)
        {
            int generation = _sessionGeneration;
            yield return new WaitUntil(delegate () { return ZNetProxy.ZNetInstance != null || _sessionGeneration != generation; });
            if (_sessionGeneration != generation) yield break;

            yield return new WaitUntil(delegate () { return MinimapProxy.Instance != null || _sessionGeneration != generation; });
            if (_sessionGeneration != generation) yield break;

            if (deferToSetMapData)
            {
                // Gives SetMapData up to 10 real-time seconds to arrive, or until the profile and
                // world can be queried, before deciding whether to keep waiting.
                float probeDeadline = Time.realtimeSinceStartup + 10f;
                yield return new WaitUntil(delegate ()
                {
                    return _setMapDataSeen || MapDataQueryReady() || Time.realtimeSinceStartup > probeDeadline || _sessionGeneration != generation;
                });
                if (_sessionGeneration != generation) yield break;
                // SetMapData's postfix has already started its own forced stream, so this deferred
                // one ends without doing anything.
                if (_setMapDataSeen) yield break;

                // A profile with saved map data means SetMapData should still come. The routine
                // waits up to 300 seconds for it, or until the minimap disappears, then proceeds
                // anyway.
                if (ProfileHasSavedMapData())
                {
                    ModSettings.Log?.LogInfo("[Fog] profile has saved map data; standing down for Minimap.SetMapData.");
                    float standDownDeadline = Time.realtimeSinceStartup + 300f;
                    yield return new WaitUntil(delegate ()
                    {
                        return _setMapDataSeen || MinimapProxy.Instance == null || Time.realtimeSinceStartup > standDownDeadline || _sessionGeneration != generation;
                    });
                    if (_sessionGeneration != generation) yield break;
                    if (_setMapDataSeen) yield break;
                    ModSettings.Log?.LogWarning("[Fog] stood down for Minimap.SetMapData but it never arrived " +
                        string.Format("(minimapAlive={0}); proceeding so this ", MinimapProxy.Instance != null) +
                        "character is not left with no shared fog.");
                }
                ModSettings.Log?.LogInfo("[Fog] no saved map data for this character (or profile unreadable); proceeding without waiting for SetMapData.");
            }

            if (ZNetProxy.IsServer(ZNetProxy.ZNetInstance))
            {
                // Clearing the flag lets a later kickoff retry once map sync becomes active.
                if (!MapSyncConfig.ActiveEnabled)
                {
                    _initialFogRequested = false;
                    yield break;
                }
                yield return new WaitUntil(delegate () { return MapStateRepository.Explored != null || _sessionGeneration != generation; });
                if (_sessionGeneration != generation) yield break;
                // A null client makes the chunk loop run locally: the host paints each chunk
                // itself and merges its own exploration back.
                SendChunkToClient(null, 0);
                yield break;
            }

            // Clients wait up to 30 seconds for a readable exploration array. If it never becomes
            // readable, uploaded chunks are packed without it and counted in _substitutedChunks.
            float exploredDeadline = Time.realtimeSinceStartup + 30f;
            yield return new WaitUntil(delegate ()
            {
                return GetExploredBits(null) != null || Time.realtimeSinceStartup > exploredDeadline || _sessionGeneration != generation;
            });
            if (_sessionGeneration != generation) yield break;
            if (GetExploredBits(null) == null)
            {
                ModSettings.Log?.LogWarning("[Fog] exploration array still unreadable after 30s; opening the handshake anyway. This client's own explored ground may upload as empty (see om_fogstatus fogUploadSkipped).");
            }

            yield return new WaitUntil(delegate () { return ZNetProxy.GetServerRPC(ZNetProxy.ZNetInstance) != null || _sessionGeneration != generation; });
            if (_sessionGeneration != generation) yield break;

            ZRpc serverRpc = ZNetProxy.GetServerRPC(ZNetProxy.ZNetInstance);
            if (serverRpc == null) yield break;
            // The empty request only tells the server to start; the server replies with chunk 0
            // through OnClientRequestInitialMap.
            serverRpc.Invoke("OM_ClientRequestInitialMap", new object[] { new ZPackage() });
        }

        /// <summary>
        /// Non-forced kickoff, so it is ignored if a stream was already requested this session.
        /// </summary>
        public static void OnServerFogAvailable(ZRpc rpc, ZPackage data)
        {
            EnsureInitialFogSync(null, false, "OM_ServerFogAvailable nudge");
        }

        /// <summary>
        /// Any exception while reading game state counts as not ready, so the probe wait keeps
        /// polling instead of failing.
        /// </summary>
        private static bool MapDataQueryReady()
        {
            try
            {
                return Game.instance != null && Game.instance.GetPlayerProfile() != null && ZNet.instance != null && ZNet.World != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A read failure is logged and treated as no saved data, which lets the routine proceed
        /// without the long stand-down.
        /// </summary>
        private static bool ProfileHasSavedMapData()
        {
            try
            {
                if (Game.instance == null) return false;
                PlayerProfile profile = Game.instance.GetPlayerProfile();
                return profile != null && profile.GetMapData() != null;
            }
            catch (System.Exception ex)
            {
                ModSettings.Log?.LogWarning("[Fog] could not read the profile's saved map data (" + ex.GetType().Name + "); proceeding as if there is none.");
                return false;
            }
        }

        /// <summary>
        /// Records one explored cell on the server. Coordinates outside 0..2047 are dropped. The
        /// cell is stored in the repository and relayed as OM_ServerMapData to every ready peer
        /// except the sender. It is also painted on the local minimap when one exists. A null
        /// client, as from the host's own exploration, relays to all ready peers.
        /// </summary>
        public static void OnClientExplore(ZRpc client, int x, int y)
        {
            if (!ModSettings.ModActive) return;
            if (!MapSyncConfig.ActiveEnabled) return;
            if (x < 0 || x >= ExplorationSize || y < 0 || y >= ExplorationSize) return;
            MapStateRepository.SetExplored(x, y);

            List<ZNetPeer> peers = Traverse.Create(ZNet.instance).Field("m_peers").GetValue() as List<ZNetPeer>;
            foreach (ZNetPeer peer in peers)
            {
                if (peer.IsReady() && peer.m_rpc != client)
                {
                    ZPackage cellPkg = new ZPackage();
                    cellPkg.Write(x);
                    cellPkg.Write(y);
                    peer.m_rpc.Invoke("OM_ServerMapData", new object[] { cellPkg });
                }
            }
            // Painting only marks the fog dirty; the texture upload waits for the next Explore
            // interval postfix.
            if (MinimapProxy.Instance != null) { MinimapProxy.Explore(MinimapProxy.Instance, x, y); _fogDirty = true; }
        }

        public static void OnClientRequestInitialMap(ZRpc client, ZPackage data)
        {
            if (!ModSettings.ModActive) return;
            if (!MapSyncConfig.ActiveEnabled) return;
            // A client request always restarts at chunk 0, so a second request produces a second
            // full stream.
            SendChunkToClient(client, 0);
        }

        /// <summary>
        /// Server side of the ping-pong. It merges the client's upload for one chunk and then sends
        /// the next. For chunk 3, startIndex is 196608 and chunk 4 follows. After chunk 63,
        /// SendChunkToClient(64) returns and the stream ends.
        /// </summary>
        public static void OnClientInitialMap(ZRpc client, ZPackage data)
        {
            if (!ModSettings.ModActive) return;
            if (!MapSyncConfig.ActiveEnabled) return;
            data.SetPos(0);
            int chunk = data.ReadInt();
            if (chunk < 0 || chunk >= ChunkCount) return;
            int startIndex = chunk * ChunkSize;
            bool[] explored = MapStateRepository.UnpackBoolArray(data, ChunkSize);
            MapStateRepository.MergeExplorationArray(explored, startIndex, ChunkSize);
            SendChunkToClient(client, chunk + 1);
        }

        /// <summary>
        /// Client side of single-cell relays; ignored until a minimap exists.
        /// </summary>
        public static void OnServerMapData(ZRpc rpc, ZPackage data)
        {
            if (!ModSettings.ModActive) return;
            if (!MapSyncConfig.ActiveEnabled) return;
            data.SetPos(0);
            int x = data.ReadInt();
            int y = data.ReadInt();
            if (MinimapProxy.Instance == null) return;
            MinimapProxy.Explore(MinimapProxy.Instance, x, y);
            _fogDirty = true;
        }

        /// <summary>
        /// Client side of the ping-pong. Each chunk received is counted, painted and answered with
        /// the client's own window of the same chunk, which prompts the server to send the next.
        /// </summary>
        public static void OnServerMapInitial(ZRpc rpc, ZPackage data)
        {
            if (!ModSettings.ModActive) return;
            data.SetPos(0);
            int chunk = data.ReadInt();
            int startIndex = chunk * ChunkSize;
            bool[] explored = MapStateRepository.UnpackBoolArray(data, ChunkSize);
            _chunksReceived++;

            if (MinimapProxy.Instance == null)
            {
                // Without a minimap yet, the chunk is kept in a coroutine and painted, then
                // answered, once the minimap appears.
                ZNetProxy.ZNetInstance.StartCoroutine(PaintChunkWhenMinimapReady(rpc, chunk, startIndex, explored));
                return;
            }

            PaintChunk(startIndex, explored);
            MarkFogPaintedForChunk(chunk);
            ZNetProxy.ZNetInstance.StartCoroutine(SendChunkToServer(rpc, chunk));
        }

        /// <summary>
        /// Only after the last chunk (63) is the fog texture uploaded immediately. Earlier chunks
        /// just set _fogDirty, so the expensive upload happens once per Explore interval instead of
        /// 64 times. If the texture cannot be read, the flag stays set.
        /// </summary>
        private static void MarkFogPaintedForChunk(int chunk)
        {
            if (chunk >= ChunkCount - 1)
            {
                _fogDirty = !ApplyCurrentFogTexture();
                return;
            }

            _fogDirty = true;
        }

        /// <summary>
        /// Converts each true cell's chunk-local index into grid coordinates. For chunk 1 and i =
        /// 5, globalIndex is 65541, giving x = 5 and y = 32.
        /// </summary>
        private static void PaintChunk(int startIndex, bool[] explored)
        {
            for (int i = 0; i < explored.Length; i++)
            {
                if (explored[i])
                {
                    int globalIndex = startIndex + i;
                    int x = globalIndex % ExplorationSize;
                    int y = globalIndex / ExplorationSize;
                    MinimapProxy.Explore(MinimapProxy.Instance, x, y);
                }
            }
        }

        /// <summary>
        /// Returns false when m_fogTexture cannot be read, so the caller can leave the fog marked
        /// dirty for a later upload.
        /// </summary>
        private static bool ApplyCurrentFogTexture()
        {
            Texture2D texture = Traverse.Create(MinimapProxy.Instance).Field("m_fogTexture").GetValue() as Texture2D;
            if (texture == null) return false;
            texture.Apply();
            return true;
        }

        private static System.Collections.IEnumerator PaintChunkWhenMinimapReady(ZRpc rpc, int chunk, int startIndex, bool[] explored)
        {
            yield return new WaitUntil(delegate () { return MinimapProxy.Instance != null; });
            PaintChunk(startIndex, explored);
            MarkFogPaintedForChunk(chunk);
            yield return ZNetProxy.ZNetInstance.StartCoroutine(SendChunkToServer(rpc, chunk));
        }

        /// <summary>
        /// Reads the minimap's own explored bits, defaulting to the current minimap. It returns
        /// null when the field is missing, unset, not a BitArray, or not exactly 4194304 cells.
        /// Otherwise chunk indices would map onto the wrong coordinates.
        /// </summary>
        private static BitArray GetExploredBits(Minimap minimap)
        {
            if (!_exploredFieldResolved)
            {
                _exploredFieldResolved = true;
                _exploredField = AccessTools.Field(typeof(Minimap), "m_explored");
            }
            if (_exploredField == null)
            {
                LogExploredReadFailure("Minimap.m_explored not found — a Valheim update has renamed it.");
                return null;
            }
            if (minimap == null)
            {
                minimap = MinimapProxy.Instance;
            }
            if (minimap == null) return null;

            object value = _exploredField.GetValue(minimap);
            if (value == null) return null;

            BitArray bits = value as BitArray;
            if (bits == null)
            {
                LogExploredReadFailure("Minimap.m_explored is '" + value.GetType().FullName + "', expected System.Collections.BitArray — a Valheim update has changed its type.");
                return null;
            }
            // Guards the x = index % 2048, y = index / 2048 layout used by every chunk operation.
            if (bits.Count != ExplorationCells)
            {
                LogExploredReadFailure(string.Format("Minimap.m_explored holds {0} cells but this build expects ", bits.Count) +
                    string.Format("{0} ({1} squared) — ", ExplorationCells, ExplorationSize) +
                    "Valheim's map texture size changed. Refusing to read fog at wrong coordinates.");
                return null;
            }
            return bits;
        }

        /// <summary>
        /// Logs only the first failure per session; ResetSessionState clears the flag.
        /// </summary>
        private static void LogExploredReadFailure(string detail)
        {
            if (_exploredReadFailureLogged) return;
            _exploredReadFailureLogged = true;
            ModSettings.Log?.LogError("[OneMap] shared fog cannot be read: " + detail);
        }

        /// <summary>
        /// Copies the bits into a new bool array, so later changes to the minimap do not alter the
        /// result.
        /// </summary>
        private static bool[] ReadLocalExplored(Minimap minimap = null)
        {
            BitArray bits = GetExploredBits(minimap);
            if (bits == null) return null;
            bool[] explored = new bool[ExplorationCells];
            bits.CopyTo(explored, 0);
            return explored;
        }

        /// <summary>
        /// Batch layout is the cell count followed by x and y for each cell; nothing is sent
        /// without a server RPC.
        /// </summary>
        private static void FlushBatchToServer(List<(int x, int y)> cells)
        {
            ZRpc serverRpc = ZNetProxy.GetServerRPC(ZNetProxy.ZNetInstance);
            if (serverRpc == null) return;
            ZPackage batchPkg = new ZPackage();
            batchPkg.Write(cells.Count);
            foreach ((int x, int y) cell in cells)
            {
                batchPkg.Write(cell.x);
                batchPkg.Write(cell.y);
            }
            serverRpc.Invoke("OM_ClientExploreBatch", new object[] { batchPkg });
        }

        /// <summary>
        /// Each cell takes 8 bytes (two ints), so a count of 10 needs 80 unread bytes. Larger or
        /// negative counts drop the whole batch, and the long cast keeps count * 8 from
        /// overflowing. Each cell then goes through OnClientExplore, which applies its own sync and
        /// bounds checks.
        /// </summary>
        public static void OnClientExploreBatch(ZRpc client, ZPackage data)
        {
            if (!ModSettings.ModActive) return;
            data.SetPos(0);
            int count = data.ReadInt();
            if (count < 0 || (long)count * 8 > data.Size() - data.GetPos()) return;
            for (int i = 0; i < count; i++)
            {
                int x = data.ReadInt();
                int y = data.ReadInt();
                OnClientExplore(client, x, y);
            }
        }

        /// <summary>
        /// Chunk 64 or above ends a stream. A null client short-circuits to the local client
        /// handler instead of sending an RPC.
        /// </summary>
        private static void SendChunkToClient(ZRpc client, int chunk)
        {
            if (chunk >= ChunkCount) return;
            int startIndex = chunk * ChunkSize;
            ZPackage chunkPkg = MapStateRepository.PackBoolArray(MapStateRepository.GetExplorationArray(), chunk, startIndex, ChunkSize);
            if (client == null)
            {
                OnServerMapInitial(null, chunkPkg);
                return;
            }
            client.Invoke("OM_ServerMapInitial", new object[] { chunkPkg });
        }

        /// <summary>
        /// Packs the local exploration window for one chunk and sends it to the server. A null
        /// serverRpc loops back into the local server handler, which is how a host finishes its own
        /// stream.
        /// </summary>
        private static IEnumerator SendChunkToServer(ZRpc serverRpc, int chunk)
        {
            if (chunk >= ChunkCount) yield break;
            int startIndex = chunk * ChunkSize;
            BitArray bits = GetExploredBits(null);
            ZPackage chunkPkg;
            if (bits == null)
            {
                // Unreadable exploration is still answered with a chunk packed from a null source,
                // so the server keeps advancing through the stream instead of stalling.
                _substitutedChunks++;
                chunkPkg = MapStateRepository.PackBoolArray(null, chunk, startIndex, ChunkSize);
            }
            else
            {
                chunkPkg = MapStateRepository.PackBitArrayWindow(bits, chunk, startIndex, ChunkSize);
            }

            if (serverRpc == null)
            {
                OnClientInitialMap(null, chunkPkg);
                yield break;
            }

            // Sends through whatever server RPC is current once it exists, not the rpc passed in.
            yield return new WaitUntil(delegate () { return ZNetProxy.GetServerRPC(ZNetProxy.ZNetInstance) != null; });
            ZNetProxy.GetServerRPC(ZNetProxy.ZNetInstance).Invoke("OM_ClientInitialMap", new object[] { chunkPkg });
        }

        /// <summary>
        /// Set during SetMapData and ExploreAll so bulk map changes are not queued as individually
        /// explored cells.
        /// </summary>
        private static bool _blockExplore = false;
        /// <summary>
        /// True when painted cells have not yet been uploaded to the fog texture.
        /// </summary>
        private static bool _fogDirty = false;
        /// <summary>
        /// Cells newly explored since the last Explore interval postfix, flushed as one batch.
        /// </summary>
        private static readonly List<(int x, int y)> _pendingCells = new List<(int x, int y)>(64);
        private static bool _initialFogRequested = false;
        private static int _streamsStarted = 0;
        private static bool _setMapDataSeen = false;
        private static int _chunksReceived = 0;
        /// <summary>
        /// Incremented on each reset; coroutines compare it with the value they captured to detect
        /// a new session.
        /// </summary>
        private static int _sessionGeneration = 0;

        /// <summary>
        /// Called after ZNet.Shutdown so a later connection starts with fresh flags, counters, an
        /// empty queue and its own generation.
        /// </summary>
        internal static void ResetSessionState()
        {
            _sessionGeneration++;
            _initialFogRequested = false;
            _setMapDataSeen = false;
            _chunksReceived = 0;
            _blockExplore = false;
            _fogDirty = false;
            _exploredReadFailureLogged = false;
            _substitutedChunks = 0;
            _streamsStarted = 0;
            _pendingCells.Clear();
            // Also clears a flag owned by ServerGlobalConfig, tying its map-config state to the
            // same session lifetime.
            ServerGlobalConfig._mapConfigSeen = false;
        }

        /// <summary>
        /// Builds the diagnostic lines reported for fog status.
        /// </summary>
        public static List<string> FogStatus()
        {
            ZNet z = ZNetProxy.ZNetInstance;
            bool server = z != null && ZNetProxy.IsServer(z);
            List<string> lines = new List<string>();
            lines.Add("topology          : " + (z == null ? "no ZNet" : (server ? "server/host/solo" : "remote client")));
            lines.Add("requestKicked     : " + _initialFogRequested);
            lines.Add("setMapDataSeen    : " + _setMapDataSeen);
            // More than 64 chunks received means more than one stream ran; 128 received shows as
            // "2x".
            lines.Add("chunksApplied     : " + _chunksReceived + " received, expected " + ChunkCount + " per stream"
                + (_chunksReceived > ChunkCount ? " — MORE THAN ONE STREAM (" + ((float)_chunksReceived / ChunkCount).ToString("0.##") + "x)" : ""));
            lines.Add("streamsStarted    : " + _streamsStarted + " (a forced kickoff bypasses dedup by design)");
            lines.Add("minimapReady      : " + (MinimapProxy.Instance != null));
            lines.Add("serverRpcReady    : " + (z != null && ZNetProxy.GetServerRPC(z) != null));
            lines.Add("mapSyncActive     : " + MapSyncConfig.ActiveEnabled);
            lines.Add("sharedMapActive   : " + ServerGlobalConfig.ActiveSharedMap);
            lines.Add("vanillaServer     : " + VersionGate.ConnectedToVanillaServer);
            lines.Add("repoLoaded        : " + (MapStateRepository.Explored != null));
            lines.Add("blockExplore      : " + _blockExplore);
            lines.Add("fogUploadSkipped  : " + _substitutedChunks + " / " + ChunkCount + " chunk(s) sent empty (exploration unreadable)");
            return lines;
        }

        /// <summary>
        /// Runs after each exploration pass. It uploads pending fog painting once, then flushes the
        /// cells queued by the per-cell postfix. The server stores and relays them directly, while
        /// a client sends them as one batch.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), "Explore", new System.Type[] { typeof(Vector3), typeof(float) })]
        private class MinimapPatchExploreInterval
        {
            private static void Postfix(Minimap __instance)
            {
                if (_fogDirty)
                {
                    _fogDirty = false;
                    (Traverse.Create(__instance).Field("m_fogTexture").GetValue() as Texture2D)?.Apply();
                }
                if (_pendingCells.Count == 0) return;

                if (ZNetProxy.IsServer(ZNetProxy.ZNetInstance))
                {
                    foreach ((int x, int y) cell in _pendingCells)
                    {
                        // A null sender makes OnClientExplore store the cell and relay it to every
                        // ready peer.
                        OnClientExplore(null, cell.x, cell.y);
                    }
                }
                else
                {
                    FlushBatchToServer(_pendingCells);
                }
                _pendingCells.Clear();
            }
        }

        /// <summary>
        /// Queues a cell only when Explore returned true, and not during a bulk map load or
        /// ExploreAll.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), "Explore", new System.Type[] { typeof(int), typeof(int) })]
        private class MinimapPatchExplore
        {
            private static void Postfix(int x, int y, bool __result)
            {
                if (!__result || _blockExplore || !ModSettings.ModActive) return;
                if (!MapSyncConfig.ActiveEnabled) return;
                _pendingCells.Add((x, y));
            }
        }

        /// <summary>
        /// High priority gets the prefix in early, so cells marked while saved data loads are not
        /// queued as new exploration.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), "SetMapData", new System.Type[] { typeof(byte[]) })]
        [HarmonyPriority(Priority.High)]
        private class MinimapPatchSetMapData
        {
            private static void Prefix()
            {
                _blockExplore = true;
            }

            private static void Postfix(Minimap __instance)
            {
                _blockExplore = false;
                _setMapDataSeen = true;
                if (!ModSettings.ModActive) return;
                // Forced kickoff: starts a stream even if one was already requested, now that the
                // saved map is on the minimap.
                EnsureInitialFogSync(__instance, true, "Minimap.SetMapData postfix");
            }
        }

        [HarmonyPatch(typeof(Minimap), "Awake")]
        private class MinimapPatchAwakeFogSync
        {
            private static void Postfix(Minimap __instance)
            {
                // Non-forced kickoff; it defers to SetMapData when the profile has saved map data.
                EnsureInitialFogSync(__instance, false, "Minimap.Awake postfix");
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private class ZNetPatchShutdownFogReset
        {
            private static void Postfix()
            {
                ResetSessionState();
            }
        }

        /// <summary>
        /// ExploreAll marks the whole map without queuing cells. On a server the full local map
        /// replaces the repository, is marked for saving and is restreamed from chunk 0 to every
        /// ready peer. On a client, uploading chunk 0 starts the exchange that walks every chunk.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), "ExploreAll")]
        private class MinimapPatchExploreAll
        {
            private static void Prefix()
            {
                _blockExplore = true;
            }

            private static void Postfix(Minimap __instance)
            {
                // Drops cells queued before the bulk change, since the full map is sent by chunk
                // instead.
                _pendingCells.Clear();
                if (ModSettings.ModActive && MapSyncConfig.ActiveEnabled && ZNetProxy.ZNetInstance != null)
                {
                    if (ZNetProxy.IsServer(ZNetProxy.ZNetInstance))
                    {
                        bool[] explored = ReadLocalExplored(__instance);
                        if (explored != null)
                        {
                            MapStateRepository.Explored = explored;
                            MapFilePersistence.MapDirty = true;
                        }
                        List<ZNetPeer> peers = Traverse.Create(ZNetProxy.ZNetInstance).Field("m_peers").GetValue() as List<ZNetPeer>;
                        if (peers != null)
                        {
                            foreach (ZNetPeer peer in peers)
                            {
                                if (peer.IsReady())
                                {
                                    SendChunkToClient(peer.m_rpc, 0);
                                }
                            }
                        }
                    }
                    else
                    {
                        ZNetProxy.ZNetInstance.StartCoroutine(SendChunkToServer(ZNetProxy.GetServerRPC(ZNetProxy.ZNetInstance), 0));
                    }
                }
                // Cleared only after the rebroadcast, so cells explored by the bulk change are
                // never queued.
                _blockExplore = false;
            }
        }
    }
}
