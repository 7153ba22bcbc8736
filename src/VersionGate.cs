using HarmonyLib;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace OneMapToRuleThemAll
{
    // Server/client mod-version handshake.
    //
    // A client running a different (older or newer) build is denied the join
    // request in RPC_PeerInfo.
    //
    //   * The handshake adds one extra RPC (OM_Version) — both sides send
    //     their version at connect time.
    //   * The server Prefix on RPC_PeerInfo denies any peer that lands there
    //     without having reported the matching version, so a client cannot
    //     slide past by never reporting one.
    //   * Mismatch surfaces as vanilla ConnectionStatus.ErrorVersion; the
    //     client's error screen text is replaced with an explanation.
    public static class VersionGate
    {
        /// <summary>
        /// Both sides register and invoke under this name, so it must be identical in every build.
        /// </summary>
        private const string RpcVersion = "OM_Version";

        // Tracks server-side peers we have validated against the local build,
        // each dropped when it disconnects. Cleared on Shutdown so a stale entry
        // never lets a previously-validated peer slide in after a server reset.
        private static readonly HashSet<ZRpc> _validatedPeers = new HashSet<ZRpc>();

        private static bool _serverSentVersion;
        public static bool ConnectedToVanillaServer;

        // Set true on the client when the server reports a different mod
        // version. Surfaced by the ShowConnectError postfix below, which runs
        // after vanilla has finished writing the error text.
        public static bool VersionMismatch;
        public static string ExpectedServerVersion;

        // Fires on the server when a validated peer's RPC_PeerInfo has been
        // handled, so subscribers can push state to the new peer.
        public static Action<ZRpc> OnPeerValidated;

        // True when the given rpc completed the OM_Version round-trip and
        // is therefore eligible for any per-peer state push.
        public static bool IsValidated(ZRpc rpc)
        {
            return rpc != null && _validatedPeers.Contains(rpc);
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class OnNewConnectionPatch
        {
            /// <summary>
            /// On every new connection, each side registers its handler and then sends its own
            /// version over the same rpc.
            /// </summary>
            private static void Postfix(ZNetPeer peer, ZNet __instance)
            {
                if (peer == null || peer.m_rpc == null || __instance == null)
                    return;

                if (__instance.IsServer())
                {
                    peer.m_rpc.Register<string>(RpcVersion, OnServerReceiveClientVersion);
                    peer.m_rpc.Invoke(RpcVersion, new object[] { Plugin.PluginVersion });
                }
                else
                {
                    // The client clears the previous attempt's result first, so a stale mismatch
                    // cannot leak into the new connection.
                    _serverSentVersion = false;
                    VersionMismatch = false;
                    ExpectedServerVersion = null;
                    peer.m_rpc.Register<string>(RpcVersion, OnClientReceiveServerVersion);
                    peer.m_rpc.Invoke(RpcVersion, new object[] { Plugin.PluginVersion });
                }
            }
        }

        private static void OnServerReceiveClientVersion(ZRpc rpc, string clientVersion)
        {
            // The comparison is exact and ordinal, so "2.8.30" or "2.8.3 " counts as a mismatch. A
            // mismatched peer is never recorded and is later denied in RPC_PeerInfo.
            if (!string.Equals(clientVersion, Plugin.PluginVersion, StringComparison.Ordinal))
            {
                return;
            }

            // Because this is a HashSet, a repeated report from the same peer adds nothing.
            _validatedPeers.Add(rpc);
        }

        private static void OnClientReceiveServerVersion(ZRpc rpc, string serverVersion)
        {
            // Any reply, matching or not, proves the server runs this mod.
            _serverSentVersion = true;
            ConnectedToVanillaServer = false;

            if (!string.Equals(serverVersion, Plugin.PluginVersion, StringComparison.Ordinal))
            {
                VersionMismatch = true;
                ExpectedServerVersion = serverVersion;
                return;
            }

            VersionMismatch = false;
            ExpectedServerVersion = null;
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static class RpcPeerInfoPatch
        {
            private static bool Prefix(ZRpc rpc, ZNet __instance)
            {
                if (rpc == null || __instance == null)
                    return true;

                if (__instance.IsServer())
                {
                    // Returning false skips vanilla RPC_PeerInfo. The client receives
                    // ErrorVersion, which is the status the ShowConnectError postfix checks for.
                    if (!_validatedPeers.Contains(rpc))
                    {
                        // Peer hasn't completed the OM_Version round trip; deny.
                        rpc.Invoke("Error", new object[] { (int)ZNet.ConnectionStatus.ErrorVersion });
                        return false;
                    }

                    return true;
                }

                // When no OM_Version reply arrived before peer info, the server is treated as
                // vanilla and the join continues.
                if (!_serverSentVersion)
                {
                    ConnectedToVanillaServer = true;
                    return true;
                }

                ConnectedToVanillaServer = false;
                return true;
            }

            // Server-side push-on-connect: once vanilla has handled the peer
            // info, notify subscribers for validated peers. The 'Error'
            // reject path is untouched.
            private static void Postfix(ZRpc rpc, ZNet __instance)
            {
                if (rpc == null || __instance == null || !__instance.IsServer())
                    return;

                // Harmony runs postfixes even when the prefix skipped the original, so this check
                // keeps denied peers from firing OnPeerValidated.
                if (!_validatedPeers.Contains(rpc))
                    return;

                OnPeerValidated?.Invoke(rpc);
            }
        }

        // A peer that leaves is dropped, so the set holds connected peers only.
        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        private static class DisconnectPatch
        {
            private static void Postfix(ZNetPeer peer) => _validatedPeers.Remove(peer?.m_rpc);
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class ShutdownPatch
        {
            private static void Postfix()
            {
                // VersionMismatch and ExpectedServerVersion are not cleared here, so the error
                // screen shown after shutdown can still read them. They reset on the next
                // connection.
                _validatedPeers.Clear();
                _serverSentVersion = false;
                ConnectedToVanillaServer = false;
            }
        }

        // Visible UX for a failed handshake. Postfix here runs after vanilla
        // has written the error text and overrides it.
        [HarmonyPatch(typeof(FejdStartup), "ShowConnectError")]
        private static class ShowConnectErrorPatch
        {
            private static void Postfix(FejdStartup __instance, ZNet.ConnectionStatus statusOverride)
            {
                if (!VersionMismatch)
                {
                    // Preserve vanilla's text on non-version failures so the
                    // user sees the real reason.
                    return;
                }

                // None means no override was passed, so the current connection status is used
                // instead.
                ZNet.ConnectionStatus status = statusOverride != ZNet.ConnectionStatus.None
                    ? statusOverride
                    : ZNet.GetConnectionStatus();
                if (status != ZNet.ConnectionStatus.ErrorVersion)
                {
                    return;
                }

                try
                {
                    // The field is read through reflection. If it is null, the vanilla text stays.
                    object textAsset = Traverse.Create(__instance).Field("m_connectionFailedError").GetValue();
                    if (textAsset == null)
                    {
                        return;
                    }

                    string localVersion = Plugin.PluginVersion;
                    // A null or empty reported version falls back to generic wording.
                    string expected = string.IsNullOrEmpty(ExpectedServerVersion) ? "a different version" : ExpectedServerVersion;
                    string line1 = "One Map To Rule Them All: version mismatch.";
                    string line2 = "This server requires " + expected + " \u2014 you have " + localVersion + ".";
                    string line3 = "Update the mod to match the server.";
                    string text = line1 + "\n" + line2 + "\n" + line3;

                    Traverse.Create(textAsset).Property("text").SetValue(text);
                }
                catch
                {
                    // Silent fallback: vanilla ErrorVersion text stands.
                }
            }
        }
    }
}
