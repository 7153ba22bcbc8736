/*
 * Admin and diagnostic console commands for the shared map. A Harmony postfix on
 * Terminal.InitTerminal registers the om_* commands. Commands that change server state pack their
 * arguments into a ZPackage. On the server they call the matching OnAdmin* handler directly with a
 * null client; elsewhere they invoke the OM_Admin* RPC. Each handler checks IsAdmin, acts on
 * MapStateRepository or WorldObjectConfig, pushes pin changes to ready peers, and answers through
 * ReplyToClient, which clients print via OnServerAdminReply. The rest run locally, writing to the
 * terminal, the log or mod-folder text files; om_rendericons spreads its work over frames in a
 * coroutine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace OneMapToRuleThemAll
{
    /// <summary>
    /// Every member is static, so the two render-batch fields below are shared by the whole process
    /// rather than held per command.
    /// </summary>
    public static class AdminCommands
    {
        /// <summary>
        /// Wire values for the clear mode. om_clearpins writes them as a plain int and
        /// OnAdminClearPins compares against the same constants, so both sides must keep these
        /// numbers in step.
        /// </summary>
        private const int ClearModeAll = 0;
        private const int ClearModeType = 1;
        private const int ClearModeAbbr = 2;

        /// <summary>
        /// Set while an om_rendericons coroutine runs and cleared when it ends or fails to start.
        /// RenderIcons refuses a new batch only while this is set and the current scene is the one
        /// in _renderBatchScene, so a flag left set on an earlier scene does not block a new batch.
        /// </summary>
        private static bool      _renderBatchRunning;
        private static ZNetScene _renderBatchScene;

        // ── RPC handlers ──────────────────────────────────────────────────────

        public static void OnAdminClearPins(ZRpc client, ZPackage data)
        {
            // A non-admin is rejected without any reply. The reads that follow (int, string,
            // Vector3, float) must stay in the order om_clearpins writes them.
            if (!IsAdmin(client)) return;
            // Rewinds so reading starts at the first field regardless of where the package
            // position was left.
            data.SetPos(0);
            int    mode     = data.ReadInt();
            string argument = data.ReadString();
            Vector3 origin  = data.ReadVector3();
            float   radius  = data.ReadSingle();

            string        abbr     = null;
            List<string>  keywords = null;
            // For 'type', both the keyword list and the abbreviation are resolved. Keywords select
            // pins that carry a keyword; the abbreviation serves pins that have none, and the
            // reply text.
            if (mode == ClearModeType)
            {
                // 'type' takes the catalog object's own name and removes exactly the
                // pins it produced. This is the unambiguous target: an abbreviation
                // can collide, an object name cannot.
                keywords = ObjectCatalog.KeywordsForName(argument);
                abbr     = AutoPinConfig.TryResolveTypeAbbreviation(argument);
                // A name that resolves to no catalog keyword stops here with a reply, so a
                // mistyped name never falls through to a wider match.
                if (keywords.Count == 0)
                {
                    ReplyToClient(client, new List<string> { "OneMapToRuleThemAll: unknown catalog type '" + argument + "'. No pins removed." });
                    return;
                }
            }
            else if (mode == ClearModeAbbr)
            {
                abbr = argument;
                if (string.IsNullOrWhiteSpace(abbr))
                {
                    ReplyToClient(client, new List<string> { "OneMapToRuleThemAll: no abbreviation given. No pins removed." });
                    return;
                }
                // One abbreviation can belong to several objects, so resolve to every
                // keyword that carries it.
                keywords = ObjectCatalog.KeywordsForAbbr(abbr);
                // A shared abbreviation is only logged, not refused, and the clear goes ahead for
                // every keyword found. If no keyword carries the abbreviation the list is empty,
                // and the predicate below then matches every auto pin by its label text, keyworded
                // or not.
                if (keywords.Count > 1)
                    ModSettings.Log?.LogWarning($"[om_clearpins] abbreviation '{abbr}' is shared by {keywords.Count} objects " +
                        $"({string.Join(", ", keywords)}) — pins for ALL of them will be removed. Use 'type <name>' to target exactly one.");
            }

            // Any radius of zero or less means the whole map. The locals give the lambda fixed
            // copies of the resolved filters.
            bool   useRadius     = radius > 0f;
            string abbrLocal     = abbr;
            List<string> keywordsLocal = keywords;
            // Decides whether one pin is cleared. Only pins owned by "auto" qualify, so player
            // pins are never removed. Distance is measured on the XZ plane, ignoring height: with
            // radius 50, a pin 60 m away horizontally survives even if it is directly below the
            // player. In 'all' mode every auto pin inside the radius matches; otherwise a
            // keyworded pin is matched against the keyword list case-insensitively whenever that
            // list is non-empty.
            Predicate<SharedPin> match = (p =>
            {
                if (p.OwnerId != "auto") return false;
                if (useRadius && Utils.DistanceXZ(p.Pos, origin) > radius) return false;
                if (mode == ClearModeAll) return true;
                if (!string.IsNullOrEmpty(p.Keyword) && keywordsLocal != null && keywordsLocal.Count > 0)
                    return keywordsLocal.Contains(p.Keyword, StringComparer.OrdinalIgnoreCase);
                // Legacy pin with no keyword — fall back to label match
                return LabelMatchesAbbreviation(p.Name, abbrLocal);
            });

            int removed;
            // With the mod active the pins come from MapStateRepository. Matches are collected
            // into a list before any removal, because RemoveAndBroadcast removes each pin from
            // that repository as the loop runs.
            if (ModSettings.ModActive)
            {
                var toRemove = MapStateRepository.GetPins().Where(p => match(p)).ToList();
                foreach (var pin in toRemove)
                    RemoveAndBroadcast(pin);
                removed = toRemove.Count;
            }
            else
            {
                // Mod inactive: nothing is stored on the server, so only the local
                // minimap's auto pins can be cleared.
                removed = RemoveMinimapAutoPins(match);
            }
            // The summary goes to the caller, or to the local console when the client is null.
            ReplyToClient(client, new List<string> { DescribeClearResult(mode, argument, abbr, keywords, useRadius, radius, removed) });
        }

        /// <summary>
        /// Builds the one-line summary. Example: mode type, filter 'Raspberries' resolving to one
        /// keyword K, radius 50 and 3 removed gives "OneMapToRuleThemAll: removed 3 'Raspberries'
        /// [K] auto pin(s) within 50m of your position." The 0.# format keeps at most one decimal,
        /// so 12.34 prints as 12.3.
        /// </summary>
        private static string DescribeClearResult(int mode, string filter, string abbr, List<string> keywords, bool useRadius, float radius, int removed)
        {
            // Null when no keyword resolved, which switches the wording to the abbreviation or to
            // the label-match note.
            string kinds = keywords != null && keywords.Count > 0 ? string.Join(", ", keywords) : null;
            string target;
            switch (mode)
            {
                case ClearModeType:
                    // Echo the exact name the admin typed, and show what it resolves to.
                    target = kinds != null ? $"'{filter}' [{kinds}] auto pin(s)" : $"'{filter}' ({abbr}) auto pin(s)";
                    break;
                case ClearModeAbbr:
                    target = kinds != null
                        ? $"auto pin(s) with abbreviation '{abbr}' [{kinds}]"
                        : $"auto pin(s) with abbreviation '{abbr}' (label match — no catalog entry)";
                    break;
                default:
                    target = "auto pin(s)";
                    break;
            }
            string scope = useRadius ? $" within {radius:0.#}m of your position" : " on the map";
            return $"OneMapToRuleThemAll: removed {removed} {target}{scope}.";
        }

        // Called when a catalog edit changes the label (abbreviation) of a keyword.
        // Recomputes the label for every existing pin of that keyword and pushes the
        // change live, so admins don't have to re-clear.
        public static void RelabelPinsForKeyword(string keyword)
        {
            // A null or empty keyword does nothing.
            if (string.IsNullOrEmpty(keyword)) return;
            // Auto pins of this keyword only, compared case-insensitively. ToList takes a snapshot
            // before SetPinLabel changes any pin.
            foreach (var pin in MapStateRepository.GetPins().Where(p => p.OwnerId == "auto" && string.Equals(p.Keyword, keyword, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                // The label is rebuilt from the keyword and the pin's stored count. A pin whose
                // label already matches is skipped, and nothing is sent for it.
                string label = AutoPinConfig.BuildLabel(keyword, pin.Count);
                if (pin.Name == label) continue;
                MapStateRepository.SetPinLabel(pin, label, pin.Count);
                RelabelAndBroadcast(pin);
            }
        }

        // Compares old vs new abbreviation maps and relabels pins for keywords whose
        // abbreviation actually changed.
        public static void RenameChangedAbbrPins(Dictionary<string, string> oldMap, Dictionary<string, string> newMap)
        {
            // Only keys present in both maps whose abbreviations differ case-insensitively are
            // relabelled. A keyword missing from newMap, or one that only changed letter case, is
            // left alone. Example: old {K: "cu"} and new {K: "CU"} does nothing, while new {K:
            // "Cp"} relabels K's pins.
            foreach (var kv in oldMap)
            {
                if (newMap.TryGetValue(kv.Key, out string newAbbr) && !string.Equals(newAbbr, kv.Value, StringComparison.OrdinalIgnoreCase))
                    RelabelPinsForKeyword(kv.Key);
            }
        }

        public static void OnAdminReloadCatalog(ZRpc client, ZPackage data)
        {
            // The admin check runs first. This handler sends no reply, so the issuing command
            // prints its own message.
            if (!IsAdmin(client)) return;
            // Re-reads the catalog from disk.
            WorldObjectConfig.ReloadCatalogFromDisk();
        }

        public static void OnAdminSetAbbr(ZRpc client, ZPackage data)
        {
            // Reads the key and then the abbreviation, the order om_setabbr writes them.
            if (!IsAdmin(client)) return;
            data.SetPos(0);
            string key  = data.ReadString();
            string abbr = data.ReadString();
            // A null error means success. persistNote can carry extra information about storing
            // the change, and it is appended only when there was no error.
            string err  = WorldObjectConfig.SetAbbr(key, abbr, out string persistNote);
            var msgs = new List<string>
            {
                err == null ? $"OneMapToRuleThemAll: set abbreviation for '{key}' to '{abbr}'." : $"OneMapToRuleThemAll: {err}"
            };
            if (err == null && !string.IsNullOrEmpty(persistNote)) msgs.Add($"OneMapToRuleThemAll: note — {persistNote}");
            ReplyToClient(client, msgs);
        }

        public static void OnAdminSetIcon(ZRpc client, ZPackage data)
        {
            if (!IsAdmin(client)) return;
            data.SetPos(0);
            string key    = data.ReadString();
            string itemId = data.ReadString();
            // The server applies the icon to its own catalog first. The change is forwarded to
            // peers only if that succeeded.
            string err    = WorldObjectConfig.SetIcon(key, itemId);
            // The validated clients' catalogs take the change too.
            var peers = Traverse.Create(ZNet.instance).Field("m_peers").GetValue() as List<ZNetPeer>;
            // A peer must be ready and validated by VersionGate, or it receives nothing. The key
            // and item id travel as two strings, which OnServerSetIcon reads back in the same
            // order.
            if (err == null && peers != null)
                foreach (var peer in peers)
                    if (peer.IsReady() && VersionGate.IsValidated(peer.m_rpc))
                    {
                        var change = new ZPackage();
                        change.Write(key);
                        change.Write(itemId);
                        peer.m_rpc.Invoke("OM_ServerSetIcon", new object[] { change });
                    }
            ReplyToClient(client, new List<string>
            {
                err == null ? $"OneMapToRuleThemAll: set icon for '{key}' to '{itemId}'." : $"OneMapToRuleThemAll: {err}"
            });
        }

        public static void OnAdminPinCounts(ZRpc client, ZPackage data)
        {
            if (!IsAdmin(client)) return;
            // The breakdown lines come from the repository; this handler only checks admin status
            // and relays them.
            ReplyToClient(client, MapStateRepository.BuildPinCountBreakdown());
        }

        public static void OnAdminCheckDuplicates(ZRpc client, ZPackage data)
        {
            if (!IsAdmin(client)) return;
            ReplyToClient(client, MapStateRepository.BuildDuplicateBreakdown());
        }

        public static void OnAdminRemoveDuplicates(ZRpc client, ZPackage data)
        {
            if (!IsAdmin(client)) return;
            // The returned pins are the ones the repository reports as removed; here they are only
            // announced.
            var removed = MapStateRepository.RemoveDuplicateDiscoveryPinsList();
            // Broadcast removal to all connected clients
            var peers = Traverse.Create(ZNet.instance).Field("m_peers").GetValue() as List<ZNetPeer>;
            // Every ready peer is told about each removed pin. The host's own map is then updated
            // through the same handler, called with a null rpc.
            foreach (var p in removed)
            {
                if (peers != null)
                    foreach (var peer in peers)
                        if (peer.IsReady())
                            peer.m_rpc.Invoke("OM_ServerRemovePin", new object[] { MapStateRepository.PackPin(p) });
                MapPinSynchronizer.OnServerRemovePin(null, MapStateRepository.PackPin(p));
            }
            // The map file is marked for saving only when at least one pin was removed.
            if (removed.Count > 0) MapFilePersistence.MapDirty = true;
            ReplyToClient(client, MapStateRepository.SummariseDuplicates(removed));
        }

        // Client: the server's icon change, applied to this catalog the same way; not sent on.
        public static void OnServerSetIcon(ZRpc rpc, ZPackage data)
        {
            // Reads the two strings in the order OnAdminSetIcon wrote them: key, then item id.
            data.SetPos(0);
            WorldObjectConfig.SetIcon(data.ReadString(), data.ReadString());
        }

        // Server broadcast relay method — called on clients with server reply lines
        public static void OnServerAdminReply(ZRpc rpc, ZPackage data)
        {
            data.SetPos(0);
            // The package holds a count followed by that many strings, the layout ReplyToClient
            // writes.
            int count = data.ReadInt();
            for (int i = 0; i < count; i++)
                PrintToConsole(data.ReadString());
        }

        private static void ReplyToClient(ZRpc client, List<string> lines)
        {
            // Listen-server: no remote client — route output to local console
            if (client == null) { foreach (var l in lines) PrintToConsole(l); return; }

            // Layout is the line count followed by each line. SetPos(0) rewinds the package before
            // it is sent.
            var response = new ZPackage();
            response.Write(lines.Count);
            foreach (string line in lines) response.Write(line);
            response.SetPos(0);
            client.Invoke("OM_ServerAdminReply", new object[] { response });
        }

        private static void PrintToConsole(string line)
        {
            // Always write to the BepInEx log as well as the game console
            ModSettings.Log?.LogInfo($"[OneMap] {line}");
            // The console is found by type name at runtime, and its static instance property is
            // read through Harmony's Traverse. If either is absent, the line has still reached the
            // log above.
            var consoleType = AccessTools.TypeByName("Console");
            if (consoleType == null) return;
            var terminal = Traverse.Create(consoleType).Property("instance").GetValue() as global::Terminal;
            terminal?.AddString(line);
        }

        // ── Broadcast helpers ─────────────────────────────────────────────────

        private static void RelabelAndBroadcast(SharedPin pin)
        {
            // Each ready peer receives the packed pin carrying its new label.
            var peers = Traverse.Create(ZNet.instance).Field("m_peers").GetValue() as List<ZNetPeer>;
            if (peers != null)
                foreach (var p in peers)
                    if (p.IsReady()) p.m_rpc.Invoke("OM_ServerRelabelPin", new object[] { MapStateRepository.PackPin(pin) });

            // The local map is updated only when a minimap exists in this process.
            if (MinimapProxy.Instance != null)
                MapPinSynchronizer.OnServerRelabelPin(null, MapStateRepository.PackPin(pin));
        }

        private static void RemoveAndBroadcast(SharedPin pin)
        {
            // The pin leaves the repository before the broadcast, and the same pin object is still
            // packed for the messages afterwards.
            MapStateRepository.RemovePin(pin);

            var peers = Traverse.Create(ZNet.instance).Field("m_peers").GetValue() as List<ZNetPeer>;
            if (peers != null)
                foreach (var p in peers)
                    if (p.IsReady()) p.m_rpc.Invoke("OM_ServerRemovePin", new object[] { MapStateRepository.PackPin(pin) });

            // Unlike RelabelAndBroadcast, this calls the local handler whether or not a minimap
            // exists.
            MapPinSynchronizer.OnServerRemovePin(null, MapStateRepository.PackPin(pin));
        }

        /// <summary>
        /// Used when the mod is inactive. The client's cached pins are tested with the clear
        /// predicate, and each match is paired with the first minimap pin ArePinsEqual accepts.
        /// Returns the number of minimap pins removed, or 0 when there is no minimap or its pin
        /// list cannot be read.
        /// </summary>
        private static int RemoveMinimapAutoPins(Predicate<SharedPin> match)
        {
            if (MinimapProxy.Instance == null) return 0;
            var minimapPins = Traverse.Create(MinimapProxy.Instance).Field("m_pins").GetValue() as List<Minimap.PinData>;
            if (minimapPins == null) return 0;

            // A set, so two cached pins that pair with the same minimap pin remove it once and
            // count it once.
            var toRemove = new HashSet<Minimap.PinData>();
            foreach (var clientPin in MapStateRepository.ClientPins)
            {
                if (match(clientPin))
                {
                    var minimapPin = minimapPins.FirstOrDefault(p => MapStateRepository.ArePinsEqual(clientPin, p));
                    if (minimapPin != null) toRemove.Add(minimapPin);
                }
            }

            foreach (var p in toRemove)
            {
                // The pin's keyword registration is dropped before the pin itself is removed from
                // the minimap.
                MapPinSynchronizer.UnregisterPinKeyword(p);
                MinimapProxy.RemovePin(MinimapProxy.Instance, p);
            }
            return toRemove.Count;
        }

        private static bool LabelMatchesAbbreviation(string pinLabel, string abbr)
        {
            // Case-insensitive. Label "CU" matches abbreviation "cu", and "cu 3" also matches
            // because it starts with the abbreviation plus a space; "cub" does not match.
            return string.Equals(pinLabel, abbr, StringComparison.OrdinalIgnoreCase) ||
                   pinLabel.StartsWith(abbr + " ", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsAdmin(ZRpc client)
        {
            // No client rpc means this is a local/server-side invocation (listen-server
            // admin console) — the host is always authorized.
            if (client == null) return true;
            // Find the peer by the client's rpc handle.
            var peers = Traverse.Create(ZNet.instance).Field("m_peers").GetValue() as List<ZNetPeer>;
            // The peer is found by reference identity of its rpc object, not by any id.
            var peer = peers?.FirstOrDefault(p => ReferenceEquals(p.m_rpc, client));
            if (peer == null) { ModSettings.Log?.LogInfo("[IsAdmin] peer not found in m_peers"); return false; }

            // Admin status is judged by the socket's host name, and an empty or missing name
            // fails.
            string hostName = peer.m_socket?.GetHostName();
            ModSettings.Log?.LogInfo($"[IsAdmin] hostName={hostName}");
            if (string.IsNullOrEmpty(hostName)) return false;

            var adminList = Traverse.Create(ZNet.instance).Field("m_adminList").GetValue();
            if (adminList == null) { ModSettings.Log?.LogInfo("[IsAdmin] m_adminList is null"); return false; }

            // Try the list's Contains method first
            bool found = false;
            // The admin list's own Contains method is preferred, and its answer is final. The
            // direct m_list scan runs only when no such method exists. Example: with no Contains
            // and list [" 123 "], host "123" matches, because both sides are trimmed and compared
            // case-insensitively.
            var containsMethod = AccessTools.Method(adminList.GetType(), "Contains");
            if (containsMethod != null)
            {
                found = (bool)(containsMethod.Invoke(adminList, new[] { (object)hostName }) ?? false);
                ModSettings.Log?.LogInfo($"[IsAdmin] AccessTools Contains({hostName})={found}");
                return found;
            }

            // Fallback: access the private list directly
            var list = Traverse.Create(adminList).Field("m_list").GetValue() as List<string>;
            if (list != null)
            {
                found = list.Any(id => string.Equals(id.Trim(), hostName.Trim(), StringComparison.OrdinalIgnoreCase));
                ModSettings.Log?.LogInfo($"[IsAdmin] m_list fallback Contains({hostName})={found}  list=[{string.Join(",", list)}]");
                return found;
            }

            ModSettings.Log?.LogInfo($"[IsAdmin] could not check admin list for {hostName}");
            return false;
        }

        /// <summary>The object to inspect is whatever carries the ZNetView. A prefab
        /// is split into child parts, so the hovered collider often sits on a child;
        /// walking up finds the object the game actually spawned.</summary>
        private static GameObject ObjectRootOf(Component c)
        {
            if (c == null) return null;
            var t = c.transform;
            while (t != null)
            {
                if (t.GetComponent<ZNetView>() != null) return t.gameObject;
                t = t.parent;
            }
            // No ZNetView anywhere above, so the object the component sits on is used as it is.
            return c.gameObject;
        }

        /// <summary>Terrain and clutter, which an area scan skips.</summary>
        private static bool IsScenery(GameObject go)
        {
            // A missing or destroyed object counts as scenery, so callers skip it.
            if (go == null) return true;
            return go.GetComponent<Heightmap>() != null || go.GetComponent<ClutterSystem>() != null;
        }

        /// <summary>Inspects one object without modifying it: its components, how it is
        /// identified, and why radar and auto-pinning do or do not apply to it.</summary>
        private static void InspectObject(GameObject go, Terminal context)
        {
            if (go == null) return;
            string raw   = go.name;
            // Unity appends "(Clone)" to the names of instantiated objects. Removing it recovers
            // the prefab name, so "Rock(Clone)" becomes "Rock".
            string clean = raw.Replace("(Clone)", "").Trim();
            var components = go.GetComponents<Component>();
            string componentList = string.Join(", ", components.Where(c => c != null).Select(c => c.GetType().Name));
            // A single identification supplies both layers. The radar and autopin lines below each
            // test their own layer's keyword against the configured set, the component that layer
            // attaches, and the visibility setting.
            var result = WorldObjectIdentification.IdentifyAny(go);
            string head    = $"=== om_inspect: '{clean}' (raw '{raw}') ===";
            string compsLn = $"  components: {componentList}";
            string idLn    = $"  identify: tracked={result.IsTracked} discovery='{result.DiscoveryKeyword ?? "-"}' radar='{result.RadarKeyword ?? "-"}'";
            // For the vein form, name the prefab MineRock5 serialised.
            if (go.GetComponent<MineRock5>() != null)
                idLn += $" zdoPrefab='{PrefabIndex.PrefabNameFromZdo(go) ?? "<unresolved>"}'";
            string radarKeyword      = result.RadarKeyword;
            bool   inRadarSet        = radarKeyword != null && WorldObjectConfig.RadarKeywordSet.Contains(radarKeyword);
            bool   hasRadarComponent = go.GetComponent<RadarPinComponent>() != null;
            bool   radarVisible      = radarKeyword != null && WorldObjectConfig.IsKeywordRadarVisible(radarKeyword);
            string radarLn = $"  radar: inRadarSet={inRadarSet} hasRadarComponent={hasRadarComponent} visible={radarVisible} clientRadarActive={RadarConfig.ClientActive}";
            string discoveryKeyword    = result.DiscoveryKeyword;
            bool   inDiscoverySet      = discoveryKeyword != null && WorldObjectConfig.DiscoveryKeywordSet.Contains(discoveryKeyword);
            bool   hasProximityWatcher = go.GetComponent<ProximityWatcher>() != null;
            bool   discoveryVisible    = discoveryKeyword != null && WorldObjectConfig.IsKeywordDiscoveryVisible(discoveryKeyword);
            string autoLn = $"  autopin: inDiscoverySet={inDiscoverySet} hasProximityWatcher={hasProximityWatcher} visible={discoveryVisible} clientDiscoveryActive={AutoPinConfig.ClientActive} pickableRadius={ServerGlobalConfig.ActivePickableAutoPin} initialPinsReceived={MapStateRepository.InitialPinsReceived}";
            string setsLn = $"  LocationsRadar=[{string.Join(",", WorldObjectConfig.LocationsRadar)}]";
            // Only the first five lines go to the terminal; the LocationsRadar list is written to
            // the log alone. A null context, which om_inspect passes for objects beyond its
            // display limit, sends everything to the log only.
            context?.AddString(head);
            context?.AddString(compsLn);
            context?.AddString(idLn);
            context?.AddString(radarLn);
            context?.AddString(autoLn);
            ModSettings.Log?.LogInfo($"[om_inspect] {head}");
            ModSettings.Log?.LogInfo($"[om_inspect] {compsLn}");
            ModSettings.Log?.LogInfo($"[om_inspect] {idLn}");
            ModSettings.Log?.LogInfo($"[om_inspect] {radarLn}");
            ModSettings.Log?.LogInfo($"[om_inspect] {autoLn}");
            ModSettings.Log?.LogInfo($"[om_inspect] {setsLn}");
        }

        // Exports every trackable prefab (scene prefabs + ZoneSystem locations) to
        // prefab_index.txt for catalog curation.
        // Columns separated by " | " so the file is greppable / importable into a sheet.
        private static void ExportCatalog(Terminal context)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) { context?.AddString("OneMapToRuleThemAll: ZNetScene not ready (load a world first)."); return; }

            // Keyed by cleaned name, case-insensitively. The first prefab seen under a name wins,
            // so duplicates collapse to one row.
            var seen = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
            void AddTrackable(GameObject prefab)
            {
                if (prefab == null || !PrefabIndex.IsTrackableCandidate(prefab)) return;
                string name = PrefabIndex.CleanName(prefab);
                if (!seen.ContainsKey(name)) seen[name] = prefab;
            }
            foreach (var go in scene.m_prefabs)
                AddTrackable(go);

            var sb = new StringBuilder();
            sb.AppendLine("# OneMapToRuleThemAll — prefab index (VNEI-style export)");
            sb.AppendLine("# Format:  PrefabName | TypeGuess | LocalizedName | DropIconItem | Components");
            sb.AppendLine("#   DropIconItem = the ObjectDB item this prefab yields; use it as the catalog Icon.");
            sb.AppendLine("#   TypeGuess is component-based. Location rows come from ZoneSystem.m_locations");
            sb.AppendLine("#   (Components column shows biome=<Biome> for those).");
            sb.AppendLine();

            // Rows are gathered as tuples so that scene prefabs and locations can be sorted
            // together.
            var rows = new List<(string Name, string Type, string Display, string Icon, string Comps)>();
            foreach (var go in seen.Values)
            {
                rows.Add((PrefabIndex.CleanName(go), PrefabIndex.TypeGuess(go), PrefabIndex.ResolveDisplayName(go),
                          PrefabIndex.ResolveDropIcon(go),
                          string.Join(";", go.GetComponents<Component>().Where(c => c != null).Select(c => c.GetType().Name))));
            }

            int locationRows = 0;
            // Locations are read defensively. A failure on one location skips only that location,
            // a failure reaching ZoneSystem skips them all, and the scene-prefab rows are written
            // either way.
            try
            {
                var zs = ZoneSystem.instance;
                if (zs?.m_locations != null)
                {
                    var seenLoc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var loc in zs.m_locations)
                    {
                        try
                        {
                            if (loc == null || !loc.m_enable) continue;
                            string prefabName = loc.m_prefabName;
                            if (string.IsNullOrEmpty(prefabName) || !seenLoc.Add(prefabName)) continue;
                            // Location rows have no drop icon and use the prefab name as their
                            // display name. Disabled locations and repeated names are skipped.
                            rows.Add((prefabName, "Location", prefabName, "", "biome=" + loc.m_biome));
                            locationRows++;
                        }
                        catch { }
                    }
                }
            }
            catch { }

            // Sorted by type and then by name ignoring case, so each type forms one block in the
            // file.
            foreach (var r in rows.OrderBy(r => r.Type).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
                sb.AppendLine(r.Name + " | " + r.Type + " | " + r.Display + " | " + r.Icon + " | " + r.Comps);

            string path = Path.Combine(ModSettings.ModFolder, "prefab_index.txt");
            try
            {
                Directory.CreateDirectory(ModSettings.ModFolder);
                File.WriteAllText(path, sb.ToString());
                // The row count includes the location rows.
                string okMsg = $"OneMapToRuleThemAll: exported {rows.Count} rows ({locationRows} locations) to {path}";
                context?.AddString(okMsg);
                ModSettings.Log?.LogInfo($"[om_exportcatalog] {okMsg}");
            }
            catch (Exception ex)
            {
                string fail = "OneMapToRuleThemAll: export failed: " + ex.Message;
                context?.AddString(fail);
                ModSettings.Log?.LogWarning($"[om_exportcatalog] {fail}");
            }
        }

        /// <summary>om_whynopin: for every auto-pin watcher within the radius, report
        /// why it has or has not placed a pin.</summary>
        private static void ReportWhyNoPin(Terminal context, float radius)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null) { context?.AddString("OneMapToRuleThemAll: no local player."); return; }

                Vector3 origin = player.transform.position;
                ProximityWatcher[] watchers = UnityEngine.Object.FindObjectsByType<ProximityWatcher>(FindObjectsSortMode.None);
                int reported = 0;
                // These are the gates a watcher checks before it acts. Example: with the mod and
                // client active, syncing on and initial pins not yet received, the gates are
                // closed; with syncing off, the initial-pin flag no longer matters.
                bool gatesOpen = ModSettings.ModActive && AutoPinConfig.ClientActive
                                 && (!AutoPinConfig.SyncsToServer || MapStateRepository.InitialPinsReceived);
                string gates = $"gates: modActive={ModSettings.ModActive} " +
                               $"clientActive={AutoPinConfig.ClientActive} " +
                               $"syncsToServer={AutoPinConfig.SyncsToServer} " +
                               $"initialPinsReceived={MapStateRepository.InitialPinsReceived}" +
                               (gatesOpen ? "" : "  => WATCHERS ARE RETURNING EARLY; nothing below is acted on");
                context?.AddString(gates);
                ModSettings.Log?.LogInfo($"[om_whynopin] {gates}");

                // The sweeps this command runs are restored afterwards so they do not
                // count towards the performance gauges.
                long sweeps         = PerfGauges.CountSweeps;
                long rebuilds       = PerfGauges.PinIndexRebuilds;
                long rebuiltEntries = PerfGauges.PinIndexRebuiltEntries;

                foreach (var watcher in watchers)
                {
                    // A destroyed watcher compares equal to null under Unity and is skipped.
                    if (watcher == null) continue;
                    // Each watcher has its own try, so one failing watcher is reported and the
                    // others still run.
                    try
                    {
                        // Only horizontal distance counts. With radius 40, a watcher 30 m away and
                        // 20 m higher is still reported.
                        Vector3 pos = watcher.transform.position;
                        float dx = pos.x - origin.x;
                        float dz = pos.z - origin.z;
                        float dist = Mathf.Sqrt(dx * dx + dz * dz);
                        if (dist > radius) continue;

                        string keyword = watcher.Keyword;
                        string head = $"=== om_whynopin: '{PrefabIndex.CleanName(watcher.gameObject)}' {dist:0.#}m away";
                        context?.AddString(head);
                        ModSettings.Log?.LogInfo($"[om_whynopin] {head}");

                        string stateLn = "    " + watcher.DescribeDecisionState();
                        context?.AddString(stateLn);
                        ModSettings.Log?.LogInfo($"[om_whynopin] {stateLn}");

                        // The cluster radius belongs to the keyword. An existing pin inside it
                        // means the watcher would relabel that pin rather than place its own.
                        float cluster = AutoPinConfig.ClusterRadiusFor(keyword);
                        SharedPin existing = AutoPinPlacer.FindNearbyPin(pos, keyword);
                        string existingLn;
                        if (existing == null)
                        {
                            existingLn = $"    existingPin=NONE within cluster {cluster:0.#}m " +
                                         "=> would place its own pin" + (gatesOpen ? "" : " (BUT the gates above are closed)");
                        }
                        else
                        {
                            float offX = existing.Pos.x - pos.x;
                            float offZ = existing.Pos.z - pos.z;
                            // A pin record with no matching minimap pin is reported as a ghost.
                            // When a minimap pin exists, its PinData fields are printed and a
                            // missing sprite is flagged.
                            Minimap.PinData mapPin = MapPinSynchronizer.FindMapPin(existing);
                            string spriteName = mapPin != null && mapPin.m_icon != null ? mapPin.m_icon.name : "NULL";
                            existingLn = $"    existingPin='{existing.Name}' count={existing.Count} " +
                                         $"checked={existing.Checked} at {Mathf.Sqrt(offX * offX + offZ * offZ):0.#}m " +
                                         $"pos={existing.Pos} hasMinimapIcon={mapPin != null}" +
                                         (mapPin == null ? "  <== GHOST: record with no icon" : "") +
                                         $" (cluster {cluster:0.#}m) => RELABELS that pin, places none";
                            if (mapPin != null)
                            {
                                string pinLn = "      pinData: name='" + mapPin.m_name + "' type=" + mapPin.m_type +
                                               " sprite=" + spriteName + " save=" + mapPin.m_save +
                                               " checked=" + mapPin.m_checked +
                                               " uiElement=" + (mapPin.m_uiElement != null) +
                                               " iconElement=" + (mapPin.m_iconElement != null) +
                                               " pos=" + mapPin.m_pos +
                                               (mapPin.m_icon == null ? "   <== NO SPRITE: nothing will be drawn" : "");
                                context?.AddString(pinLn);
                                ModSettings.Log?.LogInfo($"[om_whynopin] {pinLn}");
                            }
                        }
                        context?.AddString(existingLn);
                        ModSettings.Log?.LogInfo($"[om_whynopin] {existingLn}");

                        bool preventionBlocked = ServerGlobalConfig.ActiveAutoPinPrevention
                                                 && PreventionPins.AnyWithin(pos, ServerGlobalConfig.ActiveAutoPinPreventionRadius);
                        // The count sweep centres on the existing pin when there is one, otherwise
                        // on the watcher, and uses the keyword's cluster radius.
                        Vector3 sweepCenter = existing != null ? existing.Pos : pos;
                        bool fullyLoaded = AutoPinPlacer.SweepFullyLoaded(sweepCenter, cluster, player);
                        string countNow;
                        // With an existing pin, a sweep over only partly loaded ground is not
                        // counted, matching what the message says the watcher itself does. With no
                        // existing pin, the count is taken either way.
                        if (existing != null && !fullyLoaded)
                        {
                            countNow = "SKIPPED (partial sweep; the watcher would use UNKNOWN and leave the pin alone)";
                        }
                        else
                        {
                            int counted = AutoPinPlacer.CountNearbyObjects(sweepCenter, keyword, cluster);
                            // CountUnknown is a sentinel value, so it is shown by name rather than
                            // as a number.
                            countNow = counted == AutoPinPlacer.CountUnknown ? "UNKNOWN(sentinel)" : counted.ToString();
                        }
                        string sweepLn = $"    preventionBlocked={preventionBlocked} sweepFullyLoaded={fullyLoaded} " +
                                         "countNow=" + countNow;
                        context?.AddString(sweepLn);
                        ModSettings.Log?.LogInfo($"[om_whynopin] {sweepLn}");
                        reported++;
                    }
                    catch (Exception ex)
                    {
                        string skipped = "    (watcher skipped: " + ex.GetType().Name + ": " + ex.Message + ")";
                        context?.AddString(skipped);
                        ModSettings.Log?.LogWarning($"[om_whynopin] {skipped}");
                    }
                }

                PerfGauges.CountSweeps            = sweeps;
                PerfGauges.PinIndexRebuilds       = rebuilds;
                PerfGauges.PinIndexRebuiltEntries = rebuiltEntries;

                // The total counts every watcher found in the scene, including those outside the
                // radius.
                string summary = $"OneMapToRuleThemAll: om_whynopin reported {reported} watcher(s) within " +
                                 $"{radius:0.#}m of {watchers.Length} total. " +
                                 "This frame's StutterMonitor sample is this command's own work, not gameplay.";
                context?.AddString(summary);
                ModSettings.Log?.LogInfo($"[om_whynopin] {summary}");
            }
            catch (Exception ex)
            {
                string fail = "OneMapToRuleThemAll: om_whynopin failed: " + ex.Message;
                context?.AddString(fail);
                ModSettings.Log?.LogWarning($"[om_whynopin] {fail}");
            }
        }

        /// <summary>
        /// Wraps ReportSpentCore so that any exception becomes a terminal and log message instead
        /// of escaping the console command.
        /// </summary>
        private static void ReportSpent(Terminal context, float radius)
        {
            try
            {
                ReportSpentCore(context, radius);
            }
            catch (Exception ex)
            {
                string fail = "OneMapToRuleThemAll: om_spent failed: " + ex.Message;
                context?.AddString(fail);
                ModSettings.Log?.LogWarning($"[om_spent] {fail}");
            }
        }

        /// <summary>om_spent: for each nearby auto pin, whether a deposit still remains
        /// and which objects the depletion check considered.</summary>
        private static void ReportSpentCore(Terminal context, float radius)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { context?.AddString("OneMapToRuleThemAll: no local player."); return; }
            // A client is not refused here. A warning is printed, and the client's cached pins are
            // reported instead of the server store.
            if (!ZNetProxy.IsServer(ZNetProxy.ZNetInstance))
                context?.AddString("OneMapToRuleThemAll: om_spent reads the SERVER's pin store and ZDOs — run it on the host. Reporting what this client can see anyway:");

            Vector3 origin = player.transform.position;
            bool isServer = ZNetProxy.IsServer(ZNetProxy.ZNetInstance);
            List<SharedPin> pins = isServer ? MapStateRepository.GetPins() : MapStateRepository.ClientPins;
            if (pins == null || pins.Count == 0)
            {
                context?.AddString("OneMapToRuleThemAll: no pins in the " + (isServer ? "server store" : "client cache") + ".");
                return;
            }

            int reported = 0;
            var considered = new List<string>();
            foreach (var pin in pins)
            {
                // Only auto pins that carry a keyword and lie within the horizontal radius are
                // reported.
                if (pin == null || pin.OwnerId != "auto" || string.IsNullOrEmpty(pin.Keyword)) continue;
                float dx = pin.Pos.x - origin.x;
                float dz = pin.Pos.z - origin.z;
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                if (dist > radius) continue;

                // deletableType reports whether the keyword's objects never respawn. The spent
                // flag comes from the depletion check, which also fills considered with the lines
                // it reports.
                bool deletable = WorldObjectIdentification.KeywordNeverRespawns(pin.Keyword);
                // Cleared for each pin, so every report lists only its own objects.
                considered.Clear();
                bool spent = MapPinSynchronizer.NoDepositRemainsNear(pin, considered, null);
                string seesLabel = isServer ? "serverSeesSpent" : "clientSeesSpent";
                string head = $"=== om_spent: '{pin.Keyword}' count={pin.Count} checked={pin.Checked} " +
                              $"{dist:0.#}m away — {seesLabel}={spent} deletableType={deletable}";
                context?.AddString(head);
                ModSettings.Log?.LogInfo($"[om_spent] {head}");

                if (considered.Count == 0)
                {
                    context?.AddString("    (no resolvable objects within cluster radius)");
                    ModSettings.Log?.LogInfo("[om_spent]     (no resolvable objects within cluster radius)");
                }
                else
                {
                    foreach (var line in considered)
                    {
                        context?.AddString("    " + line);
                        ModSettings.Log?.LogInfo("[om_spent]     " + line);
                    }
                }
                reported++;
            }

            string summary = $"OneMapToRuleThemAll: om_spent reported {reported} discovery pin(s) " +
                             $"within {radius:0.#}m  (RemoveMinedOutPins={ServerGlobalConfig.ActiveRemoveMinedOutPins})";
            context?.AddString(summary);
            ModSettings.Log?.LogInfo($"[om_spent] {summary}");
        }

        /// <summary>Writes a line to the terminal, if there is one.</summary>
        private static void Say(Terminal terminal, string message)
        {
            // Writes only when a terminal exists; unlike most output here, it does not also log.
            if (terminal != null) terminal.AddString(message);
        }

        /// <summary>om_rendericons: renders the mod prefabs that resolve no drop-item
        /// icon to rendered_icons/&lt;Prefab&gt;.png plus a 24px downscale, and writes
        /// report.txt. Prefabs are only rendered, never edited.</summary>
        private static void RenderIcons(Terminal context)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) { context?.AddString("OneMapToRuleThemAll: ZNetScene not ready (load a world first)."); return; }
            // A headless process cannot render, so the command stops before collecting any
            // prefabs.
            if (PrefabRenderer.IsHeadless) { context?.AddString("OneMapToRuleThemAll: headless process — rendering unavailable."); return; }

            // Gate on the inputs this command needs: the identity table, ObjectDB and
            // the mod attribution are built on their own schedule.
            if (!ResolvedIdentity.IsBuilt)
            {
                Say(context, "OneMapToRuleThemAll: identity table not built yet — every prefab would classify as untracked. Load into a world and retry.");
                return;
            }
            if (ObjectDB.instance == null)
            {
                Say(context, "OneMapToRuleThemAll: ObjectDB not loaded — icon resolution would report every object as missing. Load into a world and retry.");
                return;
            }
            if (ModPrefabIndex.AttributedCount == 0)
            {
                Say(context, "OneMapToRuleThemAll: no prefabs are attributed to any mod (prefab scan has not run) — cannot identify mod-owned objects.");
                return;
            }
            // Only a batch running on this same scene blocks. After a world reload the scene
            // differs, and a new batch may start.
            if (_renderBatchRunning && ReferenceEquals(_renderBatchScene, scene))
            {
                Say(context, "OneMapToRuleThemAll: a render batch is already running.");
                return;
            }

            // The gap definition lives on IconRenderQueue.
            List<IconRenderQueue.GapEntry> gapData = IconRenderQueue.CollectGapPrefabs(scene);
            var gaps = new List<GameObject>(gapData.Count);
            var rows = new List<GapRow>(gapData.Count);
            // gaps and rows are filled in step, so index i of one belongs to index i of the other;
            // the coroutine relies on that pairing.
            foreach (var g in gapData)
            {
                gaps.Add(g.Prefab);
                rows.Add(new GapRow { Prefab = g.Name, Mod = g.Mod, Type = g.Type, Result = "pending" });
            }

            if (gaps.Count == 0)
            {
                string done = "OneMapToRuleThemAll: no mod creature/pickable/ore prefabs are missing an icon — nothing to render.";
                Say(context, done);
                ModSettings.Log?.LogInfo($"[om_rendericons] {done}");
                return;
            }

            Say(context, $"OneMapToRuleThemAll: rendering {gaps.Count} icon-gap prefabs...");
            ModSettings.Log?.LogInfo($"[om_rendericons] batch start: {gaps.Count} prefabs");
            // The flag is raised before the coroutine starts. It is cleared here if starting
            // throws, or by the coroutine when it finishes.
            _renderBatchRunning = true;
            _renderBatchScene   = scene;

            // The coroutine runs on the ZNetScene component, so it lives only as long as that
            // scene object.
            try { scene.StartCoroutine(RenderIconsRoutine(context, gaps, rows)); }
            catch (Exception ex)
            {
                _renderBatchRunning = false;
                string cannot = "OneMapToRuleThemAll: could not start the render batch: " + ex.Message;
                Say(context, cannot);
                ModSettings.Log?.LogWarning($"[om_rendericons] {cannot}");
            }
        }

        private static System.Collections.IEnumerator RenderIconsRoutine(
            Terminal context, List<GameObject> gaps, List<GapRow> rows)
        {
            string dir;
            try
            {
                dir = Path.Combine(ModSettings.ModFolder, "rendered_icons");
                Directory.CreateDirectory(dir);
            }
            catch (Exception ex)
            {
                // Clear the running flag, or every retry would be blocked.
                string cannot = "OneMapToRuleThemAll: cannot create the output folder: " + ex.Message;
                Say(context, cannot);
                ModSettings.Log?.LogWarning($"[om_rendericons] {cannot}");
                _renderBatchRunning = false;
                yield break;
            }

            // File stems already used in this batch, compared case-insensitively, so two prefabs
            // whose names differ only in case still get separate files.
            var stems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int ok = 0;
            var renderMs = new List<double>();
            var writeMs  = new List<double>();
            var batchClock = Stopwatch.StartNew();

            try
            {
                // One prefab per frame: the loop yields after each prefab, so a long batch is
                // spread over many frames instead of one.
                for (int i = 0; i < gaps.Count; i++)
                {
                    // GapRow is a struct, so row is a copy. The result is written back later with
                    // rows[i] = row; without that step it would be lost.
                    GapRow row = rows[i];
                    Sprite  sprite = null;
                    Texture2D fullTexture = null;
                    Texture2D small = null;

                    try
                    {
                        // The prefab can have been torn down between frames.
                        if (gaps[i] == null)
                        {
                            row.Result = "FAILED prefab destroyed mid-batch";
                        }
                        else
                        {
                            var sw = Stopwatch.StartNew();
                            sprite = PrefabRenderer.Render(gaps[i]);
                            sw.Stop();
                            renderMs.Add(sw.Elapsed.TotalMilliseconds);

                            if (sprite == null)
                            {
                                // A null sprite counts as a failure, with the renderer's own
                                // reason when it supplies one.
                                row.Result = "FAILED " + (PrefabRenderer.LastFailureReason ?? "not-renderable");
                            }
                            else
                            {
                                // The sprite's texture is the full-size image. It is destroyed in
                                // the finally block together with the sprite.
                                fullTexture = sprite.texture;

                                // Encode+write is timed separately from the render.
                                string stem = UniqueStem(stems, SafeFileName(row.Prefab));
                                var swWrite = Stopwatch.StartNew();
                                File.WriteAllBytes(Path.Combine(dir, stem + ".png"), fullTexture.EncodeToPNG());
                                swWrite.Stop();
                                writeMs.Add(swWrite.Elapsed.TotalMilliseconds);

                                // The @24 downscale is the size a map pin draws.
                                small = Downscale(fullTexture, 24);
                                if (small != null)
                                    File.WriteAllBytes(Path.Combine(dir, stem + "@24.png"), small.EncodeToPNG());

                                // A failed downscale still counts as OK, because the full-size PNG
                                // was written.
                                row.Result = small != null ? "OK" : "OK (no @24 — downscale failed)";
                                ok++;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The prefix shows whether the render itself had succeeded before the
                        // exception.
                        row.Result = (fullTexture != null ? "FAILED after render: " : "FAILED: ") + ex.Message;
                    }
                    finally
                    {
                        // Unity objects have no using(); every texture made this loop dies.
                        if (small       != null) UnityEngine.Object.Destroy(small);
                        if (sprite      != null) UnityEngine.Object.Destroy(sprite);
                        if (fullTexture != null) UnityEngine.Object.Destroy(fullTexture);
                    }

                    rows[i] = row;

                    // The report is written after every prefab, so a batch cut short
                    // still leaves an account of where it was.
                    WriteRenderReport(dir, rows, ok, renderMs, writeMs);
                    yield return null;
                }
            }
            finally
            {
                // Runs whether the loop ends normally or throws: the render rig is released and
                // the flag cleared, so a later om_rendericons can start.
                PrefabRenderer.ReleaseRig();
                _renderBatchRunning = false;
            }

            // Reports successes out of all rows, the total wall time, and the median render time.
            string msg = $"OneMapToRuleThemAll: rendered {ok}/{rows.Count} icon-gap prefabs to {dir} " +
                         $"in {batchClock.Elapsed.TotalSeconds:F1}s ({Median(renderMs):F1} ms/render)";
            Say(context, msg);
            ModSettings.Log?.LogInfo($"[om_rendericons] {msg}");
        }

        private static void WriteRenderReport(string dir, List<GapRow> rows, int ok, List<double> renderMs, List<double> writeMs)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# OneMapToRuleThemAll icon-gap render report");
            sb.AppendLine("# Mod-owned Creature/Pickable/Ore prefabs that resolve no drop-item sprite.");
            sb.AppendLine("# Review the @24.png files: that is the size a map pin actually draws.");
            sb.AppendLine("#");
            sb.AppendLine("# This file is rewritten after every prefab, so rows still marked 'pending'");
            sb.AppendLine("# mean the batch had not reached them yet (or was cut short by a world unload).");
            sb.AppendLine("#");
            sb.AppendLine("# HOW TO JUDGE THESE. The framing math uses bounds.max - bounds.min (the");
            sb.AppendLine("# true extent) with a proportional 10% margin, so the subject should fill");
            sb.AppendLine("# roughly 90% of the frame. If it does, what you see IS what a pin shows:");
            sb.AppendLine("# an unreadable icon here is an unreadable icon in game, not an artefact.");
            sb.AppendLine("# A fully blank render is now reported FAILED 'rendered empty', never OK.");
            sb.AppendLine("# Residual caveat: skinned bounds come from the prefab's authored values,");
            sb.AppendLine("# so an extremity (horn, tail, wing) can still sit slightly outside frame.");
            sb.AppendLine($"# {ok}/{rows.Count} rendered");
            sb.AppendLine("#");
            sb.AppendLine("# COST (decides whether this can run eagerly at world load instead of");
            sb.AppendLine("# lazily on first sighting). Render and encode+write are separated because");
            sb.AppendLine("# this diagnostic writes TWO PNGs per prefab while the runtime cache writes");
            sb.AppendLine("# one, so an eager estimate is N x (render + one write), not N x total.");
            // Min and Max are guarded because LINQ throws on an empty sequence; Median and Sum
            // already give zero for an empty list.
            sb.AppendLine($"#   render     n={renderMs.Count}  median={Median(renderMs):F2} ms  " +
                          $"min={(renderMs.Count > 0 ? renderMs.Min() : 0d):F2}  " +
                          $"max={(renderMs.Count > 0 ? renderMs.Max() : 0d):F2}  " +
                          $"total={renderMs.Sum():F0} ms");
            sb.AppendLine($"#   encode+write n={writeMs.Count}  median={Median(writeMs):F2} ms  " +
                          $"total={writeMs.Sum():F0} ms");
            // Eager estimate = (median render + median write) × prefab count ÷ 1000. Example: 40
            // ms and 10 ms over 30 prefabs gives 1.5 s.
            sb.AppendLine($"#   => eager estimate for {rows.Count} prefabs: " +
                          $"{(Median(renderMs) + Median(writeMs)) * rows.Count / 1000d:F1} s of work " +
                          "on a first-ever load, and ~0 thereafter (disk cache)");
            sb.AppendLine("# Prefab | Mod | Type | Result");
            // Rows are ordered by mod, then type, then prefab, using the default string comparer.
            foreach (var r in rows.OrderBy(x => x.Mod).ThenBy(x => x.Type).ThenBy(x => x.Prefab))
                sb.AppendLine(r.Prefab + " | " + r.Mod + " | " + r.Type + " | " + r.Result);
            // A failed write is only logged and the batch continues; the next prefab rewrites the
            // whole file anyway.
            try { File.WriteAllText(Path.Combine(dir, "report.txt"), sb.ToString()); }
            catch (Exception ex) { ModSettings.Log?.LogWarning($"[om_rendericons] report write failed: {ex.Message}"); }
        }

        private static double Median(List<double> values)
        {
            // A null or empty list gives 0.
            if (values == null || values.Count == 0) return 0d;
            var ordered = values.OrderBy(v => v).ToList();
            int mid = ordered.Count / 2;
            // An odd count returns the middle value; an even count returns the mean of the two
            // middle values. Example: {3,1,2} gives 2, and {4,1,3,2} gives (2+3)/2 = 2.5.
            return ordered.Count % 2 == 1 ? ordered[mid] : (ordered[mid - 1] + ordered[mid]) / 2d;
        }

        // Two prefabs can sanitise to the same file name; append -2, -3, ... until
        // the stem is unused in this batch.
        private static string UniqueStem(HashSet<string> used, string stem)
        {
            if (used.Add(stem)) return stem;
            // The bound is fixed once at entry as used.Count + 2. Suffixes 2 through Count+2 give
            // Count+1 candidates, while at most Count-1 of them can already be taken (the set also
            // holds the bare stem), so one is always free. Example: used = {Boar, Boar-2}, stem
            // Boar gives limit = 4, Boar-2 is taken and Boar-3 is returned.
            for (int limit = used.Count + 2, n = 2; n <= limit; n++)
            {
                string candidate = stem + "-" + n;
                if (used.Add(candidate)) return candidate;
            }
            return stem + "-" + Guid.NewGuid().ToString("N");
        }

        /// <summary>Bilinear downscale through a temporary RenderTexture, so the
        /// reduction is the one the GPU would do when drawing a small quad.</summary>
        private static Texture2D Downscale(Texture2D source, int size)
        {
            // A null source or a non-positive size gives null, which the caller treats as no
            // downscale.
            if (source == null || size <= 0) return null;
            var prev = RenderTexture.active;
            // Blit scales the source into the size×size temporary target. ReadPixels copies from
            // whichever RenderTexture is active, which is why tmp is made active first. Example:
            // size 24 yields a 24×24 RGBA32 texture.
            var tmp  = RenderTexture.GetTemporary(size, size);
            Texture2D small = null;
            try
            {
                Graphics.Blit(source, tmp);
                RenderTexture.active = tmp;
                small = new Texture2D(size, size, TextureFormat.RGBA32, false);
                small.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                small.Apply();
                return small;
            }
            catch (Exception ex)
            {
                // On failure the half-built texture is destroyed, and the caller gets null.
                if (small != null) UnityEngine.Object.Destroy(small);
                ModSettings.Log?.LogWarning($"[om_rendericons] downscale failed: {ex.Message}");
                return null;
            }
            finally
            {
                // Always restores the previously active target and releases the temporary, whether
                // or not the copy worked.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(tmp);
            }
        }

        private static string SafeFileName(string name)
        {
            // A null or empty name becomes "unnamed".
            if (string.IsNullOrEmpty(name)) return "unnamed";
            // Each character the platform forbids in file names is replaced with '_'. For example,
            // a '/' inside a prefab name becomes '_'.
            return Path.GetInvalidFileNameChars()
                       .Aggregate(name, (current, c) => current.Replace(c, '_'));
        }

        /// <summary>
        /// One line of pin_audit.txt. Fmt writes the string fields in declaration order, and
        /// IsSuspect decides whether the row also appears in the SUSPECT section.
        /// </summary>
        private struct AuditRow
        {
            public string Prefab, Branch, Comps, Disco, Radar, Domain, Display, Icon, Candidates, Flags;
            public bool IsSuspect;
        }

        /// <summary>
        /// One line of the render report. Result starts as "pending" and is overwritten when the
        /// coroutine reaches that prefab.
        /// </summary>
        private struct GapRow
        {
            public string Prefab;
            public string Mod;
            public string Type;
            public string Result;
        }

        /// <summary>Every-prefab audit of what the game's objects are classified as
        /// and which catalog entry that resolves to. Written to pin_audit.txt. Each row
        /// lists the components seen and a SUSPECT flag wherever the match contradicts
        /// them.</summary>
        private static void AuditPins(Terminal context)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) { context?.AddString("OneMapToRuleThemAll: ZNetScene not ready (load a world first)."); return; }

            // One keyword set per domain, each the union of its discovery and radar lists.
            // BuildAuditRow uses them for its flags and for the Domain column.
            var oreSet  = ToSet(WorldObjectConfig.OresDiscovery, WorldObjectConfig.OresRadar);
            var locSet  = ToSet(WorldObjectConfig.LocationsDiscovery, WorldObjectConfig.LocationsRadar);
            var pickSet = ToSet(WorldObjectConfig.PickablesDiscovery, WorldObjectConfig.PickablesRadar);

            // Catalog entries looked up by display name or keyword, case-insensitively. If the
            // catalog fails to load, the map stays partly or wholly empty, and the Display and
            // Icon columns then show "-".
            var entryByKey = new Dictionary<string, CatalogEntry>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Display first, then keyword, so a keyword match always wins on a
                // name collision.
                foreach (var e in ObjectCatalog.Load())
                    if (!string.IsNullOrEmpty(e.Display) && !entryByKey.ContainsKey(e.Display))
                        entryByKey[e.Display] = e;
                foreach (var e in ObjectCatalog.Load())
                    if (!string.IsNullOrEmpty(e.Keyword)) entryByKey[e.Keyword] = e;
            }
            catch { }

            // Unique prefabs from the scene's prefab list
            var prefabs = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
            // Only audit candidates are kept, with the first prefab seen under each cleaned name.
            foreach (var go in scene.m_prefabs)
            {
                if (go == null || !PrefabIndex.IsAuditCandidate(go)) continue;
                string n = PrefabIndex.CleanName(go);
                if (!prefabs.ContainsKey(n)) prefabs[n] = go;
            }

            var rows = new List<AuditRow>(prefabs.Count);
            var claimCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int pickableGap = 0, mineRockGap = 0, iconMismatch = 0;
            foreach (var kv in prefabs)
            {
                // A row that throws is still written, as a suspect row whose flag names the
                // exception type.
                try
                {
                    var row = BuildAuditRow(kv.Key, kv.Value, oreSet, locSet, pickSet, entryByKey,
                                            ref pickableGap, ref mineRockGap, ref iconMismatch);
                    rows.Add(row);
                    // The same keyword counts once per object, however many layers carry it.
                    foreach (var kw in new[] { row.Disco, row.Radar }
                        .Where(k => !string.IsNullOrEmpty(k) && k != "-").Distinct(StringComparer.OrdinalIgnoreCase))
                        claimCounts[kw] = claimCounts.TryGetValue(kw, out int c) ? c + 1 : 1;
                }
                catch (Exception ex)
                {
                    rows.Add(new AuditRow { Prefab = kv.Key, Branch = "?", Comps = "?", Disco = "-", Radar = "-",
                                            Domain = "-", Display = "-", Icon = "-", Candidates = "-",
                                            Flags = "ERROR:" + ex.GetType().Name, IsSuspect = true });
                }
            }

            // Zone locations have no prefab component of their own; audit them from
            // ZoneSystem.m_locations, or the Locations domain shows nothing at all.
            int locationRows = 0;
            try
            {
                var zs = ZoneSystem.instance;
                if (zs?.m_locations != null)
                {
                    var seenLoc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var loc in zs.m_locations)
                    {
                        try
                        {
                            if (loc == null || !loc.m_enable) continue;
                            string prefabName = loc.m_prefabName;
                            if (string.IsNullOrEmpty(prefabName) || !seenLoc.Add(prefabName)) continue;

                            string dKey  = null;
                            string rKey  = null;
                            string idRaw = "-";
                            string locKey;
                            string locCategory;
                            // Locations are resolved through the identity table alone. A name the
                            // table does not know keeps Candidates as "-" and leaves both layers
                            // empty.
                            if (ResolvedIdentity.TryResolve(prefabName, out locKey, out locCategory) && !string.IsNullOrEmpty(locKey))
                            {
                                idRaw = locCategory + ":" + locKey;
                                // Split by layer, so the Disco/Radar columns show what each
                                // layer actually serves.
                                dKey = WorldObjectConfig.DiscoveryKeywordSet.Contains(locKey) ? locKey : null;
                                rKey = WorldObjectConfig.RadarKeywordSet.Contains(locKey) ? locKey : null;
                            }

                            rows.Add(new AuditRow
                            {
                                Prefab     = prefabName,
                                Branch     = "ZoneLocation",
                                Comps      = "biome=" + loc.m_biome,
                                Disco      = dKey ?? "-",
                                Radar      = rKey ?? "-",
                                Domain     = (dKey ?? rKey) == null ? "-" : "Location",
                                Display    = LookupDisplay(entryByKey, dKey ?? rKey),
                                Icon       = LookupIcon(entryByKey, dKey ?? rKey),
                                Candidates = idRaw,
                                Flags      = "",
                                IsSuspect  = false
                            });
                            foreach (var kw in new[] { dKey, rKey }
                                .Where(k => !string.IsNullOrEmpty(k)).Distinct(StringComparer.OrdinalIgnoreCase))
                                claimCounts[kw] = claimCounts.TryGetValue(kw, out int c) ? c + 1 : 1;
                            locationRows++;
                        }
                        catch { }
                    }
                }
            }
            catch { }

            var sb = new StringBuilder();
            sb.AppendLine("# OneMapToRuleThemAll — pin identification audit");
            sb.AppendLine($"# plugin {Plugin.PluginVersion}   prefabs={prefabs.Count}   zone-locations={locationRows}");
            sb.AppendLine("# Identity is the EXACT prefab name resolved to a catalog group — a dictionary");
            sb.AppendLine("# lookup, no substring matching.");
            sb.AppendLine("#");
            sb.AppendLine("# For every prefab the mod CAN identify, what keyword it resolves to under the");
            sb.AppendLine("# current rules, and why. Read the SUSPECT section first; it is the review list.");
            sb.AppendLine("#");
            sb.AppendLine("# Format: Prefab | Branch | Components | discovery | radar | Domain | Display | Icon | Resolved | Flags");
            sb.AppendLine("#   Branch     = which WorldObjectIdentification.IdentifyAny branch claimed it.");
            sb.AppendLine("#   Resolved   = the classifier's Type:GroupId for this exact prefab name.");
            sb.AppendLine("#   Display/Icon = the catalog entry the resolved group maps to. Icon is the");
            sb.AppendLine("#                ObjectDB item whose sprite the pin draws; blank falls back to Keyword.");
            sb.AppendLine("#   Flags      = SUSPECT reasons. Empty is good. Meanings:");
            sb.AppendLine("#     SPAWNER-AS-ORE/LOC  carries SpawnArea. A creature spawner is never a deposit");
            sb.AppendLine("#                         or a location, so this classification is wrong.");
            sb.AppendLine("#     BUILDPIECE-AS-LOC   WearNTear with no Destructible/MineRock: a build piece.");
            sb.AppendLine("#                         Curated wild structures (the Beehive) are exempt.");
            sb.AppendLine("#     LOCKW-NO-LOCATION   resolved to a Location group but has no Location component.");
            sb.AppendLine("#                         EXPECTED for the breakable props filed as landmarks:");
            sb.AppendLine("#                         mudpile, giant_skull and the wild Beehive.");
            sb.AppendLine("#   FALSE-NEGATIVE flags — objects that SHOULD pin and do not:");
            sb.AppendLine("#     UNPINNED-PICKABLE   a Pickable no group reaches.");
            sb.AppendLine("#     UNPINNED-MINEROCK   a MineRock/MineRock5/ResourceRoot no group reaches,");
            sb.AppendLine("#                         excluding *_frac / *_fractured / *_destruction rubble.");
            sb.AppendLine("#     ICON-MISSING        the catalog names an ObjectDB item for this pin's sprite,");
            sb.AppendLine("#                         but the id does not resolve, so the pin draws a generic dot.");
            sb.AppendLine("#   NOT defects — your own decisions, reported but never counted as suspect:");
            sb.AppendLine("#     DISABLED            the catalog row for this object's group is commented out.");
            sb.AppendLine();
            sb.AppendLine("## SUMMARY — keyword claim counts (descending)");
            sb.AppendLine("## One keyword claiming many prefabs is the signature of a false match.");
            // Highest counts come first, and ties are ordered by keyword.
            foreach (var c in claimCounts.OrderByDescending(c => c.Value).ThenBy(c => c.Key, StringComparer.OrdinalIgnoreCase))
                sb.AppendLine($"##   {c.Value,5}  {c.Key}");
            sb.AppendLine("##");
            sb.AppendLine($"##   suspect rows                 : {rows.Count(r => r.IsSuspect)}");
            sb.AppendLine($"##   unpinned pickables           : {pickableGap}");
            sb.AppendLine($"##   unpinned minerock/resourceroot: {mineRockGap}  (excludes fracture rubble)");
            sb.AppendLine($"##   unresolvable pin icons       : {iconMismatch}");
            sb.AppendLine($"##   identity table entries       : {ResolvedIdentity.Count}  (source: {ResolvedIdentity.LastBuildSource})");
            sb.AppendLine();

            // Suspects are sorted by prefab name; the full list below is grouped by branch and
            // then by prefab.
            var suspects = rows.Where(r => r.IsSuspect).OrderBy(r => r.Prefab, StringComparer.OrdinalIgnoreCase).ToList();
            sb.AppendLine($"## SUSPECT ROWS ({suspects.Count})");
            foreach (var r in suspects) sb.AppendLine(Fmt(r));
            sb.AppendLine();
            sb.AppendLine($"## ALL ROWS ({rows.Count})");
            foreach (var r in rows.OrderBy(r => r.Branch, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Prefab, StringComparer.OrdinalIgnoreCase))
                sb.AppendLine(Fmt(r));
            // Drop the identification cache the audit built.
            WorldObjectIdentification.ClearIdentificationCache();

            string path = Path.Combine(ModSettings.ModFolder, "pin_audit.txt");
            try
            {
                Directory.CreateDirectory(ModSettings.ModFolder);
                File.WriteAllText(path, sb.ToString());
                string okMsg = $"OneMapToRuleThemAll: audited {rows.Count} rows " +
                    $"({suspects.Count} suspect, {locationRows} locations) to {path}";
                context?.AddString(okMsg);
                ModSettings.Log?.LogInfo($"[om_auditpins] {okMsg}");
            }
            catch (Exception ex)
            {
                string fail = "OneMapToRuleThemAll: audit failed: " + ex.Message;
                context?.AddString(fail);
                ModSettings.Log?.LogWarning($"[om_auditpins] {fail}");
            }
        }

        /// <summary>
        /// Ten columns joined by " | ", in the same order as the header's Format line.
        /// </summary>
        private static string Fmt(AuditRow r)
        {
            return r.Prefab + " | " + r.Branch + " | " + r.Comps + " | " + r.Disco + " | " + r.Radar +
                   " | " + r.Domain + " | " + r.Display + " | " + r.Icon + " | " + r.Candidates + " | " + r.Flags;
        }

        /// <summary>
        /// Union of both lists without null or empty entries, compared case-insensitively. Either
        /// list may be null.
        /// </summary>
        private static HashSet<string> ToSet(string[] a, string[] b)
        {
            var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (a != null) foreach (var x in a) if (!string.IsNullOrEmpty(x)) s.Add(x);
            if (b != null) foreach (var x in b) if (!string.IsNullOrEmpty(x)) s.Add(x);
            return s;
        }

        /// <summary>
        /// Returns the entry's display name, or "-" when the key is null, absent from the map, or
        /// has no display name.
        /// </summary>
        private static string LookupDisplay(Dictionary<string, CatalogEntry> map, string key)
            => key != null && map.TryGetValue(key, out CatalogEntry e) && !string.IsNullOrEmpty(e.Display) ? e.Display : "-";

        // What the pin draws: the Icon when set, else the Keyword, else "-".
        private static string LookupIcon(Dictionary<string, CatalogEntry> map, string key)
        {
            if (key == null || !map.TryGetValue(key, out CatalogEntry e)) return "-";
            if (!string.IsNullOrEmpty(e.Icon)) return e.Icon;
            if (!string.IsNullOrEmpty(e.Keyword)) return e.Keyword;
            return "-";
        }

        private static AuditRow BuildAuditRow(string name, GameObject go,
            HashSet<string> oreSet, HashSet<string> locSet, HashSet<string> pickSet,
            Dictionary<string, CatalogEntry> entryByKey,
            ref int unpinnedPickable, ref int unpinnedMineRock, ref int iconMismatch)
        {
            // The branch name says which identification path claimed the prefab, and several flags
            // below depend on it. Both "Creature" and "Creature(Beehive)" count as creatures.
            string branch = WorldObjectIdentification.AuditBranch(go);
            // Both layers: a prefab's discovery and radar keywords can legitimately differ.
            var  idLayers = WorldObjectIdentification.IdentifyAny(go);
            var  discoveryResult = idLayers.DiscoveryKeyword;
            string radarResult = idLayers.RadarKeyword;
            // Discovery wins when both layers claim a keyword. This single key drives the flags,
            // the Domain column, Display and Icon.
            var  resolvedKey = discoveryResult ?? radarResult;

            bool isCreature = branch == "Creature" || branch == "Creature(Beehive)";

            // Identity from the dictionary alone: the {Type}:{GroupId} for this exact name.
            string candidatesStr;
            string identKey;
            string identCategory;
            // The return value is ignored. An unresolved name leaves identKey null or empty, and
            // Candidates then shows "-".
            ResolvedIdentity.TryResolve(name, out identKey, out identCategory);
            candidatesStr = string.IsNullOrEmpty(identKey) ? "-" : identCategory + ":" + identKey;

            // ── SUSPECT detection ──
            var flags = new List<string>();
            // The spawner check tests ore before location, so a key in both sets gets
            // SPAWNER-AS-ORE only.
            if (resolvedKey != null && PrefabIndex.IsSpawner(go))
            {
                if (oreSet.Contains(resolvedKey))            flags.Add("SPAWNER-AS-ORE");
                else if (locSet.Contains(resolvedKey))       flags.Add("SPAWNER-AS-LOC");
            }
            if (resolvedKey != null && PrefabIndex.IsBuildPiece(go) && locSet.Contains(resolvedKey)
                && !CatalogGenerator.IsWildStructure(name))
                // WearNTear + Location keyword, no destructible, not a curated wild
                // structure: a build/craft piece.
                flags.Add("BUILDPIECE-AS-LOC");
            // Creatures and keys that are also ores are exempt. Any other prefab whose key is a
            // location keyword but which has no Location component is flagged.
            if (resolvedKey != null && !isCreature && locSet.Contains(resolvedKey) && !oreSet.Contains(resolvedKey)
                && go.GetComponent<Location>() == null)
                flags.Add("LOCKW-NO-LOCATION");

            // Identified by the table but claimed by no layer: its catalog row is off.
            bool catalogDisabled = false;
            // The identity table knows the prefab, yet neither layer claims it, so the row is read
            // as a disabled catalog entry. Because resolvedKey is null here, none of the flags
            // above can also apply, and the row is not counted as suspect.
            if (resolvedKey == null && !string.IsNullOrEmpty(identKey))
            {
                flags.Add("DISABLED(catalog row off: " + identKey + ")");
                catalogDisabled = true;
            }
            // The unpinned flags apply only to prefabs the identity table does not know at all.
            // Fracture rubble names are excluded from the rock case.
            if (resolvedKey == null && !catalogDisabled)
            {
                if (branch == "Pickable")
                {
                    flags.Add("UNPINNED-PICKABLE");
                    unpinnedPickable++;
                }
                else if ((branch == "MineRock" || branch == "MineRock5" || branch == "ResourceRoot") && !PrefabIndex.IsFractureDebris(name))
                {
                    flags.Add("UNPINNED-MINEROCK");
                    unpinnedMineRock++;
                }
            }

            // The icon check is "does the catalog Icon RESOLVE to an item?", not "is it set?".
            // Creature rows are skipped: their declared Icon is only a fallback.
            CatalogEntry matchedEntry = null;
            // The icon check needs a catalog entry with its Icon set. A row with no entry, or an
            // entry without an Icon, is not checked.
            if (resolvedKey != null) entryByKey.TryGetValue(resolvedKey, out matchedEntry);
            string iconId = matchedEntry != null && !string.IsNullOrEmpty(matchedEntry.Icon) ? matchedEntry.Icon : null;
            bool creatureRow = isCreature ||
                matchedEntry != null && string.Equals(matchedEntry.Type, "Creature", StringComparison.OrdinalIgnoreCase);
            // ICON-MISSING names the catalog item. When this prefab's own drop item resolves, that
            // item is added as a hint toward the right id.
            if (iconId != null && !creatureRow && !RadarIconLoader.ItemExists(iconId))
            {
                string dropIcon = PrefabIndex.ResolveDropIcon(go);
                string note = string.IsNullOrEmpty(dropIcon)
                    ? "ICON-MISSING(catalog=" + iconId + ")"
                    : "ICON-MISSING(catalog=" + iconId + " thisPrefabDrops=" + dropIcon + ")";
                flags.Add(note);
                iconMismatch++;
            }

            // Structured Domain column, derived from the resolved keyword membership.
            // Split by '|' for machine use.
            var domainParts = new List<string>();
            if (resolvedKey != null)
            {
                if (oreSet.Contains(resolvedKey)) domainParts.Add("Ore");
                if (locSet.Contains(resolvedKey)) domainParts.Add("Location");
                if (pickSet.Contains(resolvedKey)) domainParts.Add("Pickable");
                // A claimed key that falls in no domain set is labelled Creature, or "Creature?"
                // when the branch is not a creature one.
                if (domainParts.Count == 0) domainParts.Add(isCreature ? "Creature" : "Creature?");
            }

            return new AuditRow
            {
                Prefab     = name,
                Branch     = branch,
                Comps      = PrefabIndex.AuditComponentSummary(go),
                Disco      = discoveryResult ?? "-",
                Radar      = radarResult ?? "-",
                Domain     = domainParts.Count == 0 ? "-" : string.Join("|", domainParts),
                Display    = LookupDisplay(entryByKey, resolvedKey),
                Icon       = LookupIcon(entryByKey, resolvedKey),
                Candidates = candidatesStr,
                Flags      = string.Join(" ", flags),
                IsSuspect  = flags.Count > 0 && !catalogDisabled
            };
        }

        /// <summary>
        /// One line of wnt_scan.txt. IsCandidate selects the line for the CANDIDATES section as
        /// well.
        /// </summary>
        private struct WearNTearAuditRow
        {
            public string Line;
            public bool IsCandidate;
        }

        /// <summary>om_wntscan. Measurement for one proposed rule:
        ///
        ///     WearNTear && !Piece && !Destructible && !MineRock* && !Location
        ///         && !Character && yields a real (non-bulk) item
        ///
        /// It classifies nothing and changes nothing. For every WearNTear (or Beehive)
        /// prefab it records the signals the rule tests plus what
        /// CatalogGenerator.Classify decides today, and flags the rows the rule would
        /// catch (CANDIDATE). Written to wnt_scan.txt.</summary>
        private static void ScanWearNTear(Terminal context)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) { context?.AddString("OneMapToRuleThemAll: ZNetScene not ready (load a world first)."); return; }

            // Unique prefabs carrying a WearNTear or a Beehive.
            var prefabs = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
            foreach (var go in scene.m_prefabs)
            {
                if (go == null) continue;
                // Keeps prefabs with a WearNTear or a Beehive. A Beehive without WearNTear is
                // listed, but it can never be a candidate, since the rule requires wnt.
                if (go.GetComponent<WearNTear>() == null && go.GetComponent<Beehive>() == null) continue;
                string n = PrefabIndex.CleanName(go);
                if (!string.IsNullOrEmpty(n) && !prefabs.ContainsKey(n)) prefabs[n] = go;
            }

            var rows = new List<WearNTearAuditRow>(prefabs.Count);
            int already = 0, wouldAdd = 0;
            // Sorted by name ignoring case, so both sections of the file come out alphabetical.
            foreach (var kv in prefabs.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                string row;
                bool isCandidate = false;
                try
                {
                    var go = kv.Value;
                    // The exact signals the proposed rule tests.
                    bool wnt        = go.GetComponent<WearNTear>() != null;
                    bool piece      = go.GetComponent<Piece>() != null;
                    bool beehive    = go.GetComponent<Beehive>() != null;
                    bool destruct   = go.GetComponent<Destructible>() != null;
                    bool mineRock   = go.GetComponent<MineRock>() != null || go.GetComponent<MineRock5>() != null;
                    bool location   = go.GetComponent<Location>() != null;
                    bool character  = go.GetComponent<Character>() != null;
                    string display  = PrefabIndex.ResolveDisplayName(go) ?? "";
                    string icon     = PrefabIndex.ResolveDropIcon(go) ?? "";
                    // named is only reported; the candidate rule below does not use it. It is true
                    // when a display name exists and differs from the prefab name.
                    bool named      = !string.IsNullOrEmpty(display) && !string.Equals(display, kv.Key, StringComparison.OrdinalIgnoreCase);
                    bool bulk       = CatalogGenerator.IsBulkYield(icon);

                    // What Classify decides right now, through the real entry point.
                    var cls = CatalogGenerator.Classify(go);
                    // Shows "Type:GroupId" when Classify tracks the prefab and REJECTED otherwise;
                    // already counts the tracked ones.
                    string curVerdict = cls.Tracked ? cls.Type + ":" + cls.GroupId : "REJECTED";
                    if (cls.Tracked) already++;

                    // The candidate rule: a WearNTear without Piece, Destructible, MineRock,
                    // MineRock5, Location or Character, and with a non-empty drop icon that
                    // IsBulkYield does not flag. A prefab can be both tracked already and a
                    // candidate, so the two counts can overlap.
                    isCandidate =
                        wnt && !piece && !destruct && !mineRock && !location && !character
                        && !string.IsNullOrEmpty(icon) && !bulk;
                    if (isCandidate) wouldAdd++;

                    string comps = string.Join(";",
                        go.GetComponents<Component>().Where(c => c != null).Select(c => c.GetType().Name));

                    row = string.Join(" | ", new[]
                    {
                        kv.Key,
                        $"wnt={wnt} piece={piece} bee={beehive} dest={destruct} mine={mineRock} loc={location} char={character}",
                        $"display='{display}' named={named}",
                        $"icon='{icon}' bulk={bulk}",
                        curVerdict,
                        isCandidate ? "CANDIDATE" : "",
                        comps
                    });
                }
                catch (Exception ex)
                {
                    // On error the row keeps the prefab name and the exception details, and
                    // isCandidate stays false.
                    row = kv.Key + " | ERROR:" + ex.GetType().Name + " | " + ex.Message;
                }
                rows.Add(new WearNTearAuditRow { Line = row, IsCandidate = isCandidate });
            }

            var sb = new StringBuilder();
            sb.AppendLine("# OneMapToRuleThemAll — WearNTear classifier-gap scan");
            sb.AppendLine($"# plugin {Plugin.PluginVersion}   rows={rows.Count}");
            sb.AppendLine("# Every prefab carrying a WearNTear (or a Beehive component). Measurement only.");
            sb.AppendLine("#");
            sb.AppendLine("# Format: Prefab | components-of-interest | display | yield | verdict | CANDIDATE | full components");
            sb.AppendLine("#   verdict   = what CatalogGenerator.Classify decides TODAY. REJECTED means no pin.");
            sb.AppendLine("#   CANDIDATE = would be caught by the PROPOSED rule:");
            sb.AppendLine("#               WearNTear && !Piece && !Destructible && !MineRock* && !Location");
            sb.AppendLine("#               && !Character && yields a non-bulk item.");
            sb.AppendLine("#   The candidate list is the review list: every row in it must be a genuine");
            sb.AppendLine("#   world structure. Masonry or dungeon parts appearing there means the rule");
            sb.AppendLine("#   is too wide and must be tightened BEFORE it ships.");
            sb.AppendLine();
            sb.AppendLine($"##   WearNTear/Beehive prefabs      : {rows.Count}");
            sb.AppendLine($"##   already tracked today          : {already}");
            sb.AppendLine($"##   NEW rows the rule would add    : {wouldAdd}");
            sb.AppendLine();
            sb.AppendLine($"## CANDIDATES ({wouldAdd})");
            foreach (var r in rows.Where(r => r.IsCandidate)) sb.AppendLine(r.Line);
            sb.AppendLine();
            sb.AppendLine($"## ALL ROWS ({rows.Count})");
            foreach (var r in rows) sb.AppendLine(r.Line);

            string path = Path.Combine(ModSettings.ModFolder, "wnt_scan.txt");
            try
            {
                Directory.CreateDirectory(ModSettings.ModFolder);
                File.WriteAllText(path, sb.ToString());
                string okMsg = $"OneMapToRuleThemAll: scanned {rows.Count} WearNTear prefabs " +
                    $"({wouldAdd} candidates, {already} already tracked) to {path}";
                context?.AddString(okMsg);
                ModSettings.Log?.LogInfo($"[om_wntscan] {okMsg}");
            }
            catch (Exception ex)
            {
                string fail = "OneMapToRuleThemAll: scan failed: " + ex.Message;
                context?.AddString(fail);
                ModSettings.Log?.LogWarning($"[om_wntscan] {fail}");
            }
        }

        // ── Console commands ──────────────────────────────────────────────────

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class TerminalInitPatch
        {
            /// <summary>
            /// Harmony postfix on Terminal.InitTerminal, so these commands are added after the
            /// game's own console setup has run.
            /// </summary>
            private static void Postfix()
            {
                new Terminal.ConsoleCommand("om_clearpins",
                    "all | type <catalog name> | abbr <abbreviation>  [radius] — remove AUTO pins only (never player pins). 'all' clears every auto pin; 'type' clears one catalog object type (e.g. Raspberries) and is the narrower form; 'abbr' clears EVERY object sharing that abbreviation, which may be more than one, since duplicate abbreviations are allowed. 'abbr' ALSO matches a pre-2.1.0 pin that carries no keyword, by its label text. Prefer 'type' when it matters. An optional trailing radius (m) limits removal to your vicinity.",
                    args =>
                    {
                        // Needs at least the mode word; anything other than all, type or abbr
                        // prints the usage line.
                        if (args.Length < 2)
                        {
                            args.Context.AddString("Usage: om_clearpins all|type|abbr [value] [radius]");
                            return;
                        }
                        int mode;
                        switch (args[1].ToLowerInvariant())
                        {
                            case "all":  mode = ClearModeAll;  break;
                            case "type": mode = ClearModeType; break;
                            case "abbr": mode = ClearModeAbbr; break;
                            default:
                                args.Context.AddString("Usage: om_clearpins all|type|abbr [value] [radius]");
                                return;
                        }

                        // Everything after the mode is rejoined with single spaces, so catalog
                        // names of several words work.
                        var parts = new List<string>();
                        for (int i = 2; i < args.Length; i++) parts.Add(args[i]);

                        // A trailing positive number is the radius.
                        float radius = 0f;
                        // Only a trailing value that parses as a positive float is taken as the
                        // radius. Example: "type Raspberries 50" gives radius 50 and argument
                        // "Raspberries". "abbr 12" gives radius 12 and an empty argument, so the
                        // usage line is printed. "all -5" leaves radius 0 and passes "-5" as an
                        // argument that 'all' ignores.
                        if (parts.Count > 0 &&
                            float.TryParse(parts[parts.Count - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed) &&
                            parsed > 0f)
                        {
                            radius = parsed;
                            parts.RemoveAt(parts.Count - 1);
                        }

                        string argument = string.Join(" ", parts);
                        if ((mode == ClearModeType || mode == ClearModeAbbr) && argument.Length == 0)
                        {
                            args.Context.AddString(mode == ClearModeType
                                ? "Usage: om_clearpins type <catalog name> [radius]"
                                : "Usage: om_clearpins abbr <abbreviation> [radius]");
                            return;
                        }

                        // The player's position is the centre for the radius; with no local
                        // player, the world origin is used.
                        Vector3 origin = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
                        // Written in the order OnAdminClearPins reads the fields back.
                        var pkg = new ZPackage();
                        pkg.Write(mode);
                        pkg.Write(argument);
                        pkg.Write(origin);
                        pkg.Write(radius);
                        pkg.SetPos(0);

                        // On the server the handler is called directly with a null client. IsAdmin
                        // accepts a null client, and ReplyToClient routes its output to this
                        // console.
                        if (ZNetProxy.IsServer(ZNetProxy.ZNetInstance))
                        {
                            OnAdminClearPins(null, pkg);
                            return;
                        }
                        // A client sends the RPC when a server RPC is available, and the result
                        // arrives later through OnServerAdminReply.
                        ZNetProxy.GetServerRPC(ZNetProxy.ZNetInstance)?.Invoke("OM_AdminClearPins", new object[] { pkg });
                        args.Context.AddString("OneMapToRuleThemAll: clearing auto pins on server...");
                    });

                new Terminal.ConsoleCommand("om_reloadcatalog",
                    "Reload the object catalog file and push it (labels/abbreviations) to all clients, relabeling pins",
                    args =>
                    {
                        // The confirmation is printed whether the reload ran locally or was only
                        // sent to the server.
                        if (ZNetProxy.IsServer(ZNetProxy.ZNetInstance))
                            OnAdminReloadCatalog(null, new ZPackage());
                        else
                            ZNetProxy.GetServerRPC(ZNetProxy.ZNetInstance)?.Invoke("OM_AdminReloadCatalog", new object[] { new ZPackage() });
                        args.Context.AddString("OneMapToRuleThemAll: reloading the object catalog.");
                    });

                new Terminal.ConsoleCommand("om_fogstatus",
                    "Report the fog-of-war (shared map) handshake state on this machine. Local diagnostic; no server round trip.",
                    args =>
                    {
                        // Each fog status line is indented under a heading, and an exception is
                        // printed instead of escaping the command.
                        try
                        {
                            args.Context.AddString("OneMapToRuleThemAll fog status:");
                            foreach (string line in ExplorationSynchronizer.FogStatus())
                                args.Context.AddString("  " + line);
                        }
                        catch (Exception ex)
                        {
                            args.Context.AddString("OneMapToRuleThemAll: fog status failed: " + ex.Message);
                        }
                    });

                new Terminal.ConsoleCommand("om_perf",
                    "Report steady-state mod performance gauges: live tracker/cluster/pin counts and per-second rates since the previous call. Local diagnostic; no server round trip and no config toggle required. Run it twice a few seconds apart — the first call has no previous sample to measure a rate against.",
                    args =>
                    {
                        try
                        {
                            // Each gauge line goes to both the terminal and the log.
                            foreach (string line in PerfGauges.Report())
                            {
                                args.Context.AddString(line);
                                ModSettings.Log?.LogInfo($"[om_perf] {line}");
                            }
                        }
                        catch (Exception ex)
                        {
                            args.Context.AddString("OneMapToRuleThemAll: perf report failed: " + ex.Message);
                        }
                    });

                new Terminal.ConsoleCommand("om_minimapinfo",
                    "Report the corner minimap's measured layout: panel and child rects, pin sizes, zoom, the resulting map magnification, and any layout component that would fight the MinimapScale setting. Local diagnostic; reads only, changes nothing.",
                    args =>
                    {
                        try
                        {
                            // Reads the layout report line by line into the terminal and the log.
                            foreach (string line in MinimapScale.Report())
                            {
                                args.Context.AddString(line);
                                ModSettings.Log?.LogInfo($"[om_minimapinfo] {line}");
                            }
                        }
                        catch (Exception ex)
                        {
                            args.Context.AddString("OneMapToRuleThemAll: minimap info failed: " + ex.Message);
                        }
                    });

                new Terminal.ConsoleCommand("om_verifyidentity",
                    "Reclassify every prefab from scratch and diff it against the live identity table. Proves the identity cache is not stale or lossy. OVERRIDE differences are expected (a catalog Prefabs correction doing its job); anything else is a cache defect. Local diagnostic; reads only, changes nothing.",
                    args =>
                    {
                        try
                        {
                            // Each line of the comparison is printed and logged; a failure is
                            // reported as one message.
                            foreach (string line in ResolvedIdentity.VerifyAgainstFreshClassification())
                            {
                                args.Context.AddString(line);
                                ModSettings.Log?.LogInfo($"[om_verifyidentity] {line}");
                            }
                        }
                        catch (Exception ex)
                        {
                            args.Context.AddString("OneMapToRuleThemAll: verify failed: " + ex.Message);
                        }
                    });

                new Terminal.ConsoleCommand("om_scanmods",
                    "Re-scan loaded mods for trackable prefabs (creatures, pickables, ore, locations) and refresh the catalog. Note: a newly INSTALLED mod requires a game restart to load its DLL first.",
                    args =>
                    {
                        try
                        {
                            // Runs locally with no server round trip; a failure prints the
                            // exception message.
                            CustomPrefabScanner.RescanNow();
                            args.Context.AddString("OneMapToRuleThemAll: re-scanned loaded mods; catalog refreshed.");
                        }
                        catch (Exception ex)
                        {
                            args.Context.AddString("OneMapToRuleThemAll: mod scan failed: " + ex.Message);
                        }
                    });

                new Terminal.ConsoleCommand("om_setabbr",
                    "<display_or_keyword> <abbr> — set an object's pin abbreviation and push it live to all clients",
                    args =>
                    {
                        if (args.Length < 3)
                        {
                            args.Context.AddString("Usage: om_setabbr <display_or_keyword> <abbr>");
                            return;
                        }
                        // The last word is the abbreviation, and the words between it and the
                        // command form the key. Example: "om_setabbr Copper deposit CD" gives key
                        // "Copper deposit" and abbreviation "CD".
                        string abbr = args[args.Length - 1];
                        var nameParts = new List<string>();
                        for (int i = 1; i < args.Length - 1; i++) nameParts.Add(args[i]);
                        string key = string.Join(" ", nameParts);

                        var pkg = new ZPackage();
                        pkg.Write(key);
                        pkg.Write(abbr);
                        pkg.SetPos(0);
                        // The same pattern as om_clearpins: the handler is called directly on the
                        // server, and sent by RPC from a client.
                        if (ZNetProxy.IsServer(ZNetProxy.ZNetInstance))
                        {
                            OnAdminSetAbbr(null, pkg);
                            return;
                        }
                        ZNetProxy.GetServerRPC(ZNetProxy.ZNetInstance)?.Invoke("OM_AdminSetAbbr", new object[] { pkg });
                    });

                new Terminal.ConsoleCommand("om_seticon",
                    "<display_or_keyword> <itemId> — set an object's pin icon (ObjectDB item id) and push it live to all clients; use 'none' to clear",
                    args =>
                    {
                        if (args.Length < 3)
                        {
                            args.Context.AddString("Usage: om_seticon <display_or_keyword> <itemId>  (itemId = ObjectDB item, e.g. CopperOre; 'none' to clear)");
                            return;
                        }
                        // The same split as om_setabbr: the last word is the item id, and the
                        // words before it form the key.
                        string itemId = args[args.Length - 1];
                        var nameParts = new List<string>();
                        for (int i = 1; i < args.Length - 1; i++) nameParts.Add(args[i]);
                        string key = string.Join(" ", nameParts);

                        var pkg = new ZPackage();
                        pkg.Write(key);
                        pkg.Write(itemId);
                        pkg.SetPos(0);
                        if (ZNetProxy.IsServer(ZNetProxy.ZNetInstance))
                        {
                            OnAdminSetIcon(null, pkg);
                            return;
                        }
                        ZNetProxy.GetServerRPC(ZNetProxy.ZNetInstance)?.Invoke("OM_AdminSetIcon", new object[] { pkg });
                    });

                new Terminal.ConsoleCommand("om_refreshicons",
                    "Re-apply object icons to all discovery pins (run if icons get out of sync)",
                    args =>
                    {
                        if (MinimapProxy.Instance == null)
                        {
                            args.Context.AddString("OneMapToRuleThemAll: minimap not ready.");
                            return;
                        }
                        var minimapPins = Traverse.Create(MinimapProxy.Instance).Field("m_pins").GetValue() as List<Minimap.PinData>;
                        if (minimapPins == null)
                        {
                            args.Context.AddString("OneMapToRuleThemAll: pin list unavailable.");
                            return;
                        }

                        // With object icons switched off, pins are still counted, but their
                        // sprites are left unchanged.
                        bool useObjectIcon = AutoPinConfig.DiscoveryPinObjectIcon.Value;
                        int refreshed = 0;
                        // For each auto pin with a keyword, the first minimap pin ArePinsEqual
                        // pairs with it gets the keyword's icon, if RadarIconLoader has one.
                        foreach (var clientPin in MapStateRepository.ClientPins)
                        {
                            if (clientPin.OwnerId != "auto") continue;
                            string keyword = clientPin.Keyword;
                            if (string.IsNullOrEmpty(keyword)) continue;
                            foreach (var mapPin in minimapPins)
                            {
                                if (!MapStateRepository.ArePinsEqual(clientPin, mapPin)) continue;
                                if (useObjectIcon && RadarIconLoader.TryGetIcon(keyword, out Sprite icon))
                                    mapPin.m_icon = icon;
                                refreshed++;
                                break;
                            }
                        }
                        // UpdatePins is invoked through reflection so the minimap redraws with the
                        // new sprites.
                        Traverse.Create(MinimapProxy.Instance).Method("UpdatePins").GetValue();
                        args.Context.AddString($"OneMapToRuleThemAll: refreshed icons on {refreshed} discovery pin(s).");
                    });

                new Terminal.ConsoleCommand("om_pincounts",
                    "Show a breakdown of all auto-discovery pin counts (grouped by abbreviation)",
                    args =>
                    {
                        // Server-side handlers run directly on the host; a client asks the server
                        // and prints a waiting message.
                        if (ZNetProxy.IsServer(ZNetProxy.ZNetInstance))
                        {
                            OnAdminPinCounts(null, new ZPackage());
                            return;
                        }
                        ZNetProxy.GetServerRPC(ZNetProxy.ZNetInstance)?.Invoke("OM_AdminPinCounts", new object[] { new ZPackage() });
                        args.Context.AddString("OneMapToRuleThemAll: requesting pin counts from server...");
                    });

                new Terminal.ConsoleCommand("om_checkduplicatepins",
                    "Show a breakdown of duplicate auto-discovery pins without removing them",
                    args =>
                    {
                        if (ZNetProxy.IsServer(ZNetProxy.ZNetInstance))
                        {
                            OnAdminCheckDuplicates(null, new ZPackage());
                            return;
                        }
                        ZNetProxy.GetServerRPC(ZNetProxy.ZNetInstance)?.Invoke("OM_AdminCheckDuplicates", new object[] { new ZPackage() });
                        args.Context.AddString("OneMapToRuleThemAll: checking for duplicate pins on server...");
                    });

                new Terminal.ConsoleCommand("om_removeduplicatepins",
                    "Remove all duplicate auto-discovery pins and report what was removed",
                    args =>
                    {
                        if (ZNetProxy.IsServer(ZNetProxy.ZNetInstance))
                        {
                            OnAdminRemoveDuplicates(null, new ZPackage());
                            return;
                        }
                        ZNetProxy.GetServerRPC(ZNetProxy.ZNetInstance)?.Invoke("OM_AdminRemoveDuplicates", new object[] { new ZPackage() });
                        args.Context.AddString("OneMapToRuleThemAll: removing duplicate pins on server...");
                    });

                new Terminal.ConsoleCommand("om_inspect",
                    "[radius] — with no argument, inspects the object under your crosshair. WITH a radius, always scans that many metres around you and ignores the crosshair (use this when the thing you want is buried or has no visible mesh). Prints prefab name, components, identification, and for a deposit how much ore is left. Diagnostic; read-only.",
                    args =>
                    {
                        Player player = Player.m_localPlayer;
                        if (player == null)
                        {
                            args.Context.AddString("OneMapToRuleThemAll: no local player.");
                            return;
                        }

                        // Any argument counts as a radius request and makes the command ignore the
                        // crosshair object, even when the argument does not parse.
                        bool radiusGiven = args.Length >= 2;
                        GameObject hovered = player.GetHoverObject();
                        if (hovered != null && !radiusGiven)
                        {
                            InspectObject(ObjectRootOf(hovered.transform), args.Context);
                            return;
                        }

                        float radius = 10f;
                        if (args.Length >= 2)
                            float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out radius);
                        // A failed or non-positive parse falls back to 10 m; for example,
                        // "om_inspect abc" scans 10 m.
                        if (radius <= 0f) radius = 10f;

                        string reason = radiusGiven ? "radius given" : "nothing hovered";
                        args.Context.AddString($"OneMapToRuleThemAll: {reason}; scanning {radius:0.#}m for nearby objects...");
                        ModSettings.Log?.LogInfo($"[om_inspect] {reason}; scanning {radius:0.#}m radius");

                        // All layers (-1) and trigger colliders are included, so objects without a
                        // solid collider still show up.
                        Collider[] hits = Physics.OverlapSphere(player.transform.position, radius, -1, QueryTriggerInteraction.Collide);
                        var roots = new HashSet<GameObject>();
                        // Colliders are reduced to their spawned roots and deduplicated. Terrain,
                        // clutter and the player's own object are dropped.
                        foreach (var hit in hits)
                        {
                            GameObject root = ObjectRootOf(hit);
                            if (root == null || IsScenery(root) || root == player.gameObject) continue;
                            roots.Add(root);
                        }

                        if (roots.Count == 0)
                        {
                            args.Context.AddString("OneMapToRuleThemAll: no colliders found nearby.");
                            ModSettings.Log?.LogInfo("[om_inspect] no colliders found nearby.");
                            return;
                        }

                        string summary = $"{hits.Length} collider(s) resolved to {roots.Count} object(s) " +
                                         "(terrain, clutter and your own body excluded)";
                        args.Context.AddString("OneMapToRuleThemAll: " + summary);
                        ModSettings.Log?.LogInfo($"[om_inspect] {summary}");

                        Vector3 origin = player.transform.position;
                        // Nearest first, by full 3D squared distance.
                        var ordered = roots.OrderBy(g => (g.transform.position - origin).sqrMagnitude).ToList();
                        const int ShowLimit = 40;
                        if (ordered.Count > ShowLimit)
                        {
                            string shown = $"showing nearest {ShowLimit} of {ordered.Count}; the rest are in the log only";
                            args.Context.AddString("OneMapToRuleThemAll: " + shown);
                            ModSettings.Log?.LogInfo($"[om_inspect] {shown}");
                        }
                        // Beyond the first 40 the context is null, so those objects are inspected
                        // into the log only.
                        for (int i = 0; i < ordered.Count; i++)
                            InspectObject(ordered[i], i < ShowLimit ? args.Context : null);
                    });

                // Delegates to ExportCatalog, which writes prefab_index.txt in the mod folder.
                new Terminal.ConsoleCommand("om_exportcatalog",
                    "Dump every trackable prefab (name, type guess, localized name, drop-icon item, components) to prefab_index.txt for catalog curation.",
                    args => { ExportCatalog(args.Context); });

                new Terminal.ConsoleCommand("om_auditpins",
                    "Audit what EVERY game prefab resolves to under the current keyword rules -> pin_audit.txt. Reports the keyword claimed, the identify branch, components, near-miss runner-ups and SUSPECT false matches. Read-only diagnostic.",
                    args => { AuditPins(args.Context); });

                // Delegates to RenderIcons, which checks its inputs and then starts the coroutine.
                new Terminal.ConsoleCommand("om_rendericons",
                    "Render the MOD creature/pickable/ore objects that resolve NO drop-item icon to rendered_icons/*.png (plus @24 downscales + report.txt), so pin-size legibility can be judged before wiring rendering into the pin path.",
                    args => { RenderIcons(args.Context); });

                // Delegates entirely to CatalogGenerator.Generate.
                new Terminal.ConsoleCommand("om_gencatalog",
                    "Generate a PROPOSED catalog from the game's own data (component category, localized name, real drop icon, ZoneSystem biome) -> catalog.generated.txt. Review only; changes nothing.",
                    args => { CatalogGenerator.Generate(args.Context); });

                new Terminal.ConsoleCommand("om_wntscan",
                    "Dump every WearNTear prefab with the signals a WearNTear classifier rule would test (Piece, drop yield, localized name, current verdict) -> wnt_scan.txt. Measurement only; changes nothing.",
                    args => { ScanWearNTear(args.Context); });

                new Terminal.ConsoleCommand("om_whynopin",
                    "[radius] — for every auto-pin watcher near you, report exactly why it has or has not placed a pin: the latch, any existing pin it deferred to (with its distance and count), prevention pins, and the count sweep. Read-only.",
                    args =>
                    {
                        // Defaults to 40 m, which is also used when the argument fails to parse or
                        // is not positive.
                        float radius = 40f;
                        if (args.Length >= 2)
                            float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out radius);
                        if (radius <= 0f) radius = 40f;
                        ReportWhyNoPin(args.Context, radius);
                    });

                new Terminal.ConsoleCommand("om_spent",
                    "[radius] — for each nearby ore pin, report whether the SERVER still sees a deposit for it, and list every object its depletion check considers. Run on the host: this reads the server's own pin store and ZDOs. Read-only.",
                    args =>
                    {
                        // Defaults to 50 m under the same rules.
                        float radius = 50f;
                        if (args.Length >= 2)
                            float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out radius);
                        if (radius <= 0f) radius = 50f;
                        ReportSpent(args.Context, radius);
                    });
            }
        }
    }
}
