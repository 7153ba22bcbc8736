/*
 * Turns the object catalog into BepInEx bool entries: one client and one server-mirror Radar entry
 * per gate key, plus AutoPin for entries that are not creatures or radar-only keywords. Bind walks
 * Ordered() twice, once for client sections and once for server sections, filling the lookup
 * dictionaries that every later method reads, so it must run before the effective-value queries or
 * the pack and apply methods have anything to work with. Per-section "All" toggles and hide-label
 * entries are bound once per section. The server's mirror values travel as key/bool records
 * through ZPackage. Client changes are coalesced into ConfigApplyScheduler requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace OneMapToRuleThemAll
{
    /// <summary>Catalog-driven config: .Radar / .AutoPin bool entries built from ObjectCatalog, grouped per Type. Client keys sit under Client.{Type};
    /// server/admin keys under Server.{Type}. Keys are namespaced ({Source}.{Key}.{Verb}). The server's permissions are packed for clients and applied
    /// into the server mirror entries there.</summary>
    public static class CatalogConfig
    {
        /// <summary>
        /// Also used as the system segment of _HideLabel keys and _hideLabel lookup keys, e.g.
        /// "_HideLabel.AutoPinText" and "AutoPin.Ore.Text".
        /// </summary>
        private const string AutoPin = "AutoPin"; // system names used in keys
        private const string Radar = "Radar";
        /// <summary>
        /// Prefixes added to radar keys on the wire so creature and object names stay distinct in
        /// one record list, e.g. "C:Boar" versus "O:Boar".
        /// </summary>
        private const string RadarCreaturePrefix = "C:";
        private const string RadarObjectPrefix = "O:";

        /// <summary>
        /// Set by BindClientSections/BindServerSections; the toggle, hide-label and bulk-set
        /// methods dereference it, so they rely on one of those having run first.
        /// </summary>
        private static ConfigFile? _config;
        /// <summary>
        /// Raised while SetSection writes a whole section, so the per-entry SettingChanged handlers
        /// do not each queue scheduler work.
        /// </summary>
        private static bool _suppressRefresh;
        // ---- Client config entries (effective RADAR/PIN = server AND client) ----
        private static readonly Dictionary<string, ConfigEntry<bool>> _clientAutoPin  = new(StringComparer.OrdinalIgnoreCase); // Name keys, creature or object
        /// <summary>
        /// Creatures and objects get separate dictionaries, so the same gate key can hold both a
        /// creature and an object radar entry.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<bool>> _clientRadarCreature = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, ConfigEntry<bool>> _clientRadarObject   = new(StringComparer.OrdinalIgnoreCase);

        // ---- Server config entries (mirrored from server at session start) ----
        private static readonly Dictionary<string, ConfigEntry<bool>> _serverAutoPin = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, ConfigEntry<bool>> _serverRadarCreature = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, ConfigEntry<bool>> _serverRadarObject   = new(StringComparer.OrdinalIgnoreCase);

        // ---- Which entries live in each client section ----
        private static readonly Dictionary<string, List<ConfigEntry<bool>>> _sectionAutoPin = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Section name -&gt; entries bound into it, filled by Track; the "All" toggles read these
        /// lists to flip every entry of their section.
        /// </summary>
        private static readonly Dictionary<string, List<ConfigEntry<bool>>> _sectionRadar   = new(StringComparer.OrdinalIgnoreCase);
        // Sections that already have the per-type "All" toggles bound — guards against double-binding when Bind runs more than once on the same ConfigFile.
        private static readonly HashSet<string> _toggleAllBound = new(StringComparer.OrdinalIgnoreCase);

        // ---- Which entries live in each server section (mirror) ----
        private static readonly Dictionary<string, List<ConfigEntry<bool>>> _serverSectionAutoPin = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, List<ConfigEntry<bool>>> _serverSectionRadar   = new(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _serverToggleAllBound = new(StringComparer.OrdinalIgnoreCase);

        // ---- Per-entry visibility metadata, keyed by gate key ----
        private static readonly Dictionary<string, ConfigurationManagerAttributes> _clientAttr = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, ConfigurationManagerAttributes> _serverAttr = new(StringComparer.OrdinalIgnoreCase);

        // ---- Per-section "All" toggles (auto-generated) ----
        private static readonly Dictionary<string, ConfigurationManagerAttributes> _clientToggleAttr = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, ConfigurationManagerAttributes> _serverToggleAttr = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Section -&gt; catalog Type, rewritten on every bind pass so ReconcileVisibility sees the
        /// latest type for each toggle section.
        /// </summary>
        private static readonly Dictionary<string, string> _clientToggleType = new(StringComparer.OrdinalIgnoreCase); // client section -> type, to decide the toggle's visibility
        private static readonly Dictionary<string, string> _serverToggleType = new(StringComparer.OrdinalIgnoreCase);
        // Hide abbreviation/count entries per system + type + kind (vanilla pins only).
        private static readonly Dictionary<string, ConfigEntry<bool>> _hideLabel = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Lazily creates the attributes for a gate key; later calls return the same instance, so
        /// Order and Browsable edits affect every entry bound with it.
        /// </summary>
        private static ConfigurationManagerAttributes ClientAttr(string key)
        {
            if (!_clientAttr.TryGetValue(key, out var attr))
                _clientAttr[key] = attr = new ConfigurationManagerAttributes { Browsable = true };
            return attr;
        }

        /// <summary>
        /// Same as ClientAttr, except the new instance is registered with ServerConfigLock once, at
        /// creation, and never again on later binds.
        /// </summary>
        private static ConfigurationManagerAttributes ServerAttr(string key)
        {
            if (!_serverAttr.TryGetValue(key, out var attr))
            {
                attr = new ConfigurationManagerAttributes { Browsable = true };
                ServerConfigLock.RegisterServerAttr(attr);
                _serverAttr[key] = attr;
            }
            return attr;
        }

        private static ConfigurationManagerAttributes ClientToggleAttr(string section)
        {
            if (!_clientToggleAttr.TryGetValue(section, out var attr))
                _clientToggleAttr[section] = attr = new ConfigurationManagerAttributes { Browsable = true };
            return attr;
        }

        private static ConfigurationManagerAttributes ServerToggleAttr(string section)
        {
            if (!_serverToggleAttr.TryGetValue(section, out var attr))
            {
                attr = new ConfigurationManagerAttributes { Browsable = true };
                ServerConfigLock.RegisterServerAttr(attr);
                _serverToggleAttr[section] = attr;
            }
            return attr;
        }

        /// <summary>
        /// Returns "" for unknown sections; "" matches a type only if some catalog entry has an
        /// empty Type.
        /// </summary>
        private static string ToggleType(Dictionary<string, string> map, string section)
            => map.TryGetValue(section, out var t) ? t : "";

        /// <summary>Shows only the entries (and per-type "All" toggles) whose key / type is present in the current catalog.</summary>
        public static void ReconcileVisibility()
        {
            // Entries are never unbound here: keys missing from the reloaded catalog only have
            // Browsable cleared, and keys that return become visible again.
            var catalog = ObjectCatalog.Load();
            var keys = new HashSet<string>(catalog.Select(GateKey), StringComparer.OrdinalIgnoreCase);
            var types = new HashSet<string>(catalog.Select(e => e.Type), StringComparer.OrdinalIgnoreCase);
            foreach (var kv in _clientAttr) kv.Value.Browsable = keys.Contains(kv.Key);
            foreach (var kv in _serverAttr) kv.Value.Browsable = keys.Contains(kv.Key);
            // Toggle sections are judged by type rather than gate key: a section stays visible
            // while any catalog entry still has its Type.
            foreach (var kv in _clientToggleAttr) kv.Value.Browsable = types.Contains(ToggleType(_clientToggleType, kv.Key));
            foreach (var kv in _serverToggleAttr) kv.Value.Browsable = types.Contains(ToggleType(_serverToggleType, kv.Key));
        }

        /// <summary>Binds client and server sections under the config lock with a single save at the end.</summary>
        public static void Bind(ConfigFile config)
        {
            // Previous states are captured so nested or repeated calls restore rather than reset
            // them; Applying stays raised for every bind, and the finally block restores both
            // flags even if binding throws.
            bool prevApply = ServerConfigLock.Applying;
            bool prevSave = config.SaveOnConfigSet;
            ServerConfigLock.Applying = true;
            config.SaveOnConfigSet = false;
            try
            {
                BindClientSections(config);
                BindServerSections(config);
            }
            finally
            {
                ServerConfigLock.Applying = prevApply;
                config.SaveOnConfigSet = prevSave;
            }
            // Saves once, and only when auto-save was on before, so callers that paused saving
            // keep control of when the file is written.
            if (prevSave) config.Save();
        }

        /// <summary>
        /// Does nothing until Bind has run once. Re-running is cheap because already-bound keys and
        /// sections are skipped by their dictionaries and guard sets.
        /// </summary>
        public static void Rebind()
        {
            if (_config == null) return;
            Bind(_config);
        }

        public static void BindClientSections(ConfigFile config)
        {
            _config = config;
            foreach (var e in Ordered()) SafeBind(BindClient, config, e);
        }

        public static void BindServerSections(ConfigFile config)
        {
            _config = config;
            foreach (var e in Ordered()) SafeBind(BindServer, config, e);
        }

        private static void SafeBind(Action<ConfigFile, CatalogEntry> bind, ConfigFile config, CatalogEntry e)
        {
            // A failure on one catalog entry is logged and skipped, so the remaining entries still
            // bind.
            try { bind(config, e); }
            catch (Exception ex)
            {
                ModSettings.Log?.LogWarning($"[CatalogConfig] skipped binding '{e?.Type}/{e?.Keyword}' (Display='{e?.Display}'): {ex.Message}");
            }
        }

        // ---- Ordering ----
        static readonly string[] BiomeOrder = new[] { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth", "General", "Ocean" };
        static readonly string[] TypeOrder = new[] { "Creature", "Pickable", "Ore", "Location" };
        /// <summary>
        /// Unlisted biomes get index BiomeOrder.Length (10), so they sort after Ocean; TypeIndex
        /// likewise puts unknown types after Location.
        /// </summary>
        static int BiomeIndex(string biome) { for (int i = 0; i < BiomeOrder.Length; i++) if (string.Equals(BiomeOrder[i], biome, StringComparison.OrdinalIgnoreCase)) return i; return BiomeOrder.Length; }
        static int TypeIndex(string type) { for (int i = 0; i < TypeOrder.Length; i++) if (string.Equals(TypeOrder[i], type, StringComparison.OrdinalIgnoreCase)) return i; return TypeOrder.Length; }

        // ---- Source ranking: vanilla "" = rank 0; every other Source sorts alphabetically (case-insensitive) into ranks 1..N. Rebuilt by Ordered(). ----
        private static readonly Dictionary<string, int> _sourceRank = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sort weight inside a section: rank*1000 + biome index, negated. A vanilla Swamp entry
        /// gives -(0*1000+2) = -2 and a rank-1 Meadows entry gives -(1000+0) = -1000. Since
        /// ConfigurationManager lists higher Order first, vanilla entries come before modded ones.
        /// A source missing from the map falls back to a fixed large rank.
        /// </summary>
        static int OrderFor(string source, string biome) => -(( _sourceRank.TryGetValue(source ?? "", out var r) ? r : 1073741 ) * 1000 + BiomeIndex(biome));

        /// <summary>
        /// Strips every IllegalKeyChars character and trims, e.g. "Troll's Cave" becomes "Trolls
        /// Cave"; null or empty input is returned unchanged.
        /// </summary>
        static string KeySafe(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            foreach (var c in IllegalKeyChars) s = s.Replace(c.ToString(), "");
            return s.Trim();
        }
        // Section/key helpers: Creature entries get a radar entry only (no AutoPin).
        static string SectionFor(string prefix, CatalogEntry e) => prefix + "." + TypeSection(e.Type);
        /// <summary>
        /// Maps the four known types to fixed section names ("Creature" -&gt; "Creatures"), an
        /// empty type to "_General", and anything else to its KeySafe form; so an Ore entry lands
        /// in "Client.Ore".
        /// </summary>
        static string TypeSection(string type) => string.Equals(type, "Creature", StringComparison.OrdinalIgnoreCase) ? "Creatures"
            : string.Equals(type, "Pickable", StringComparison.OrdinalIgnoreCase) ? "Pickables"
            : string.Equals(type, "Ore", StringComparison.OrdinalIgnoreCase) ? "Ore"
            : string.Equals(type, "Location", StringComparison.OrdinalIgnoreCase) ? "Locations"
            : string.IsNullOrEmpty(type) ? "_General" : KeySafe(type);

        static readonly char[] IllegalKeyChars = new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        /// <summary>Catalog entries ordered by type, vanilla first, then source (alphabetical), biome and catalog position.</summary>
        static List<CatalogEntry> Ordered()
        {
            // The source ranks are rebuilt from this same load before sorting, so OrderFor and the
            // bind order agree.
            var all = ObjectCatalog.Load();
            RebuildSourceRank(all);
            // The original catalog index is the last tie-breaker, keeping catalog order within
            // equal type, source and biome. Because binding skips a gate key already seen, the
            // first entry in this order wins, so a vanilla entry takes priority over a modded one
            // with the same key.
            return all.Select((e, i) => (e, i)).OrderBy(t => TypeIndex(t.e.Type)).ThenBy(t => string.IsNullOrEmpty(t.e.Source) ? 0 : 1).ThenBy(t => t.e.Source ?? "", StringComparer.OrdinalIgnoreCase).ThenBy(t => BiomeIndex(t.e.Biome)).ThenBy(t => t.i).Select(t => t.e).ToList();
        }

        /// <summary>
        /// The namespace segment of every key: "_Vanilla" for entries with no Source, otherwise the
        /// cleaned source name.
        /// </summary>
        static string ModSeg(string source) => string.IsNullOrEmpty(source) ? "_Vanilla" : KeySafe(source);
        // Config key segment for a catalog entry: its alias (Keyword), falling back to its display name.
        static string GateKey(CatalogEntry e) => !string.IsNullOrEmpty(e.Keyword) ? e.Keyword : e.Display;

        /// <summary>Rebuilds the Source -> rank map: vanilla "" = rank 0; other Sources sort alphabetically (case-insensitive) into ranks 1..N.</summary>
        private static void RebuildSourceRank(IEnumerable<CatalogEntry> entries)
        {
            // Rebuilt from scratch on each call, so sources dropped from the catalog lose their
            // rank. With sources "Zeta" and "alpha", the case-insensitive sort gives alpha=1 and
            // Zeta=2.
            _sourceRank.Clear(); _sourceRank[""] = 0;
            var others = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in entries) if (!string.IsNullOrEmpty(e.Source)) others.Add(e.Source);
            int rank = 1;
            foreach (var s in others) _sourceRank[s] = rank++;
        }

        private static void BindClient(ConfigFile config, CatalogEntry e)
        {
            string sec = SectionFor("Client", e);
            // Runs for every entry, not just the first in a section, so the section's recorded
            // type stays current even though the toggles themselves bind only once.
            EnsureToggleAll(sec, e.Type);

            bool isCreature = string.Equals(e.Type, "Creature", StringComparison.OrdinalIgnoreCase);
            // Non-creature entries are radar-only when their Keyword is listed in
            // WorldObjectConfig.RadarOnlyKeywords; a null Keyword is checked as "".
            bool radarOnly = isCreature || WorldObjectConfig.RadarOnlyKeywords.Contains(e.Keyword ?? "");

            var attrGroup = ClientAttr(GateKey(e));
            // The attributes are shared per gate key, so the entry handled last sets the Order for
            // that key.
            attrGroup.Order = OrderFor(e.Source, e.Biome); // position within the section
            string ns = ModSeg(e.Source);
            string gk = GateKey(e); // alias (Keyword), fallback display name — see GateKey() above

            // Radar entry (every entry — creatures and objects alike)
            var radarDict = isCreature ? _clientRadarCreature : _clientRadarObject;
            // The gate-key check stops duplicate binds both on a Rebind pass and when two catalog
            // entries share a gate key. A vanilla Copper ore yields key "_Vanilla.Copper.Radar" in
            // section "Client.Ore".
            if (!radarDict.ContainsKey(gk))
            {
                var entry = config.Bind(sec, $"{ns}.{KeySafe(gk)}.Radar", true, new ConfigDescription($"Show '{e.Display}' on radar (client-only; effective only if the server allows it).", null, attrGroup));
                // Each flip queues a radar reset and rescan, unless a section-wide set is in
                // progress.
                entry.SettingChanged += (_, __) => OnClientRadarChanged();
                radarDict[gk] = entry;
                Track(_sectionRadar, sec, entry);
            }

            // AutoPin entry (not for Creature / radar-only modded entries).
            if (!radarOnly)
            {
                if (!_clientAutoPin.ContainsKey(gk))
                {
                    // Uses the same namespaced key shape as radar with the AutoPin verb, e.g.
                    // "_Vanilla.Copper.AutoPin", defaulting to on.
                    var entry = config.Bind(sec, $"{ns}.{KeySafe(gk)}.AutoPin", true, new ConfigDescription($"Auto-pin '{e.Display}' on your map (client-only; effective only if the server allows it).", null, attrGroup));
                    entry.SettingChanged += (_, __) => OnClientAutoPinChanged();
                    _clientAutoPin[gk] = entry;
                    Track(_sectionAutoPin, sec, entry);
                }
            }
        }

        private static void BindServer(ConfigFile config, CatalogEntry e)
        {
            // Server keys use the same section types and key strings as the client, only under the
            // "Server." prefix, which is what lets packed records line up by gate key.
            string sec = SectionFor("Server", e);
            EnsureServerToggleAll(sec, e.Type);

            bool isCreature = string.Equals(e.Type, "Creature", StringComparison.OrdinalIgnoreCase);
            bool radarOnly = isCreature || WorldObjectConfig.RadarOnlyKeywords.Contains(e.Keyword ?? "");

            var attrGroup = ServerAttr(GateKey(e));
            attrGroup.Order = OrderFor(e.Source, e.Biome); // mirrors the client segmentation
            string ns = ModSeg(e.Source);
            string gk = GateKey(e); // alias (Keyword), fallback display name — see GateKey() above

            // Radar (every entry)
            var dict = isCreature ? _serverRadarCreature : _serverRadarObject;
            if (!dict.ContainsKey(gk))
            {
                // Unlike the client entries, no SettingChanged handler is attached here; single
                // server edits are not routed through this class, while the section toggles call
                // ServerGlobalConfig.ApplyLiveServerEdit.
                var entry = config.Bind(sec, $"{ns}.{KeySafe(gk)}.Radar", true, new ConfigDescription($"Server: allow '{e.Display}' to be shown on radar.", null, attrGroup));
                dict[gk] = entry;
                Track(_serverSectionRadar, sec, entry);
            }

            // AutoPin (not for Creature / radar-only modded)
            if (!radarOnly)
            {
                if (!_serverAutoPin.ContainsKey(gk))
                {
                    var entry = config.Bind(sec, $"{ns}.{KeySafe(gk)}.AutoPin", true, new ConfigDescription($"Server: allow '{e.Display}' to be auto-pinned.", null, attrGroup));
                    _serverAutoPin[gk] = entry;
                    Track(_serverSectionAutoPin, sec, entry);
                }
            }
        }

        /// <summary>
        /// Creates the section's list on first use and appends; callers' ContainsKey checks keep
        /// each entry from being tracked twice.
        /// </summary>
        private static void Track(Dictionary<string, List<ConfigEntry<bool>>> map, string section, ConfigEntry<bool> entry)
        {
            if (!map.TryGetValue(section, out var list))
            {
                list = new List<ConfigEntry<bool>>();
                map[section] = list;
            }
            list.Add(entry);
        }

        // ---- All toggles ----

        private static void EnsureToggleAll(string clientSection, string type)
        {
            _clientToggleType[clientSection] = type ?? "";
            // HashSet.Add returns false for a section already seen, so the toggles and hide-label
            // entries are bound only on the first pass.
            if (!_toggleAllBound.Add(clientSection)) return; // already bound on an earlier Bind() pass
            var toggleAttr = ClientToggleAttr(clientSection);

            // Both toggles default to true and share one attributes object with the section's
            // hide-label entries, so ReconcileVisibility shows or hides them as a group.
            var clientAutoPin = _config!.Bind(clientSection, "_ToggleAll.AutoPin", true, new ConfigDescription("Turn auto-pin on/off for every object of this type at once (client-only).", null, toggleAttr));
            // Writing the toggle pushes its value into every tracked AutoPin entry of this
            // section; the check ignores changes made while a bulk section write is running.
            clientAutoPin.SettingChanged += (_, __) => { if (!_suppressRefresh) SetSection(_sectionAutoPin, clientSection, clientAutoPin.Value, true); };
            var clientRadar = _config.Bind(clientSection, "_ToggleAll.Radar", true, new ConfigDescription("Turn radar on/off for every object of this type at once (client-only).", null, toggleAttr));
            clientRadar.SettingChanged += (_, __) => { if (!_suppressRefresh) SetSection(_sectionRadar, clientSection, clientRadar.Value, false); };

            // Creature sections get only radar hide-label entries, matching the fact that
            // creatures have no AutoPin entries.
            if (!string.Equals(type, "Creature", StringComparison.OrdinalIgnoreCase))
            {
                BindHideLabel(clientSection, toggleAttr, AutoPin, "Text", type, true);
                BindHideLabel(clientSection, toggleAttr, AutoPin, "Count", type, true);
            }
            BindHideLabel(clientSection, toggleAttr, Radar, "Text", type, false);
            BindHideLabel(clientSection, toggleAttr, Radar, "Count", type, false);
        }

        /// <summary>Binds the `_HideLabel.<Sys><Kind>` entry of a section; a change resets the affected pins.</summary>
        private static void BindHideLabel(string section, ConfigurationManagerAttributes attr, string system, string kind, string type, bool autoPin)
        {
            // Only "Text" gets the abbreviation wording; any other kind is described as a count.
            string what = kind == "Text" ? "abbreviation text" : "count";
            string pins = autoPin ? "auto-pins" : "radar pins";
            var entry = _config!.Bind(section, "_HideLabel." + system + kind, false, new ConfigDescription($"Always hide the {what} on VANILLA {type} {pins} (client-only), even when the pin has no icon. Independent of the global Hide-If-Icon options; modded objects are unaffected.", null, attr));
            // Indexed by system, type and kind, e.g. "Radar.Pickable.Count", which is the key
            // HideLabel rebuilds from its arguments.
            _hideLabel[system + "." + type + "." + kind] = entry;
            // AutoPin label changes request AppendPins and radar label changes request RadarReset,
            // so only the affected pin system is refreshed.
            entry.SettingChanged += (_, __) => { if (!_suppressRefresh) ConfigApplyScheduler.Request(autoPin ? ConfigApplyScheduler.Work.AppendPins : ConfigApplyScheduler.Work.RadarReset); };
        }

        /// <summary>
        /// Returns false for a null type or a combination never bound, so types with no section
        /// toggles never hide labels.
        /// </summary>
        private static bool HideLabel(string system, string type, string kind)
            => type != null && _hideLabel.TryGetValue(system + "." + type + "." + kind, out var entry) && entry.Value;

        public static bool HideAutoPinText(string type) => HideLabel(AutoPin, type, "Text");
        public static bool HideAutoPinCount(string type) => HideLabel(AutoPin, type, "Count");
        public static bool HideRadarText(string type) => HideLabel(Radar, type, "Text");
        public static bool HideRadarCount(string type) => HideLabel(Radar, type, "Count");

        private static void EnsureServerToggleAll(string serverSection, string type)
        {
            _serverToggleType[serverSection] = type ?? "";
            // Same once-per-section guard as the client toggles, kept in its own set because
            // server sections have different names.
            if (!_serverToggleAllBound.Add(serverSection)) return;
            var toggleAttr = ServerToggleAttr(serverSection);

            // Server "All" toggle sits at the top of the section. Default true (everything allowed); an admin who unchecks it sets this entire section to false at once.
            var serverAutoPin = _config!.Bind(serverSection, "_ToggleAll.AutoPin", true, new ConfigDescription("Server: allow/deny auto-pin for every object of this type at once.", null, toggleAttr));
            // Unlike the client toggle, this pushes the value under ServerConfigLock and then
            // applies it live.
            serverAutoPin.SettingChanged += (_, __) => { if (!_suppressRefresh) SetServerSection(_serverSectionAutoPin, serverSection, serverAutoPin.Value); };
            var serverRadar = _config.Bind(serverSection, "_ToggleAll.Radar", true, new ConfigDescription("Server: allow/deny radar for every object of this type at once.", null, toggleAttr));
            serverRadar.SettingChanged += (_, __) => { if (!_suppressRefresh) SetServerSection(_serverSectionRadar, serverSection, serverRadar.Value); };
        }

        private static void SetSection(Dictionary<string, List<ConfigEntry<bool>>> map, string section, bool value, bool isAutoPin)
        {
            // A section with no tracked entries is left untouched, and no save or refresh request
            // follows.
            if (!map.TryGetValue(section, out var entries)) return;
            // Suppression stops each entry's SettingChanged from queuing its own work; a single
            // request is made after the loop instead, and one save replaces a save per entry.
            _suppressRefresh = true;
            bool prevSave = _config!.SaveOnConfigSet;
            _config.SaveOnConfigSet = false;
            try { foreach (var e in entries) e.Value = value; }
            finally { _config.SaveOnConfigSet = prevSave; _suppressRefresh = false; }
            if (prevSave) _config.Save();
            if (isAutoPin) OnClientAutoPinChanged();
            else OnClientRadarChanged();
        }

        private static void SetServerSection(Dictionary<string, List<ConfigEntry<bool>>> map, string section, bool value)
        {
            if (!map.TryGetValue(section, out var entries)) return;
            bool prevSave = _config!.SaveOnConfigSet;
            _config.SaveOnConfigSet = false;
            // Applying is raised around the mirror writes and set back to false afterwards, not to
            // its previous value.
            ServerConfigLock.Applying = true;
            try { foreach (var e in entries) e.Value = value; }
            finally { ServerConfigLock.Applying = false; _config.SaveOnConfigSet = prevSave; }
            if (prevSave) _config.Save();
            // Runs after the save so the bulk permission change takes effect at once in the
            // running session.
            ServerGlobalConfig.ApplyLiveServerEdit();
        }


        /// <summary>
        /// Record list with schema 1: each record is the gate key string followed by the server
        /// entry's current bool.
        /// </summary>
        public static void PackServerAutoPinPerms(ZPackage z)
            => ConfigCodec.WriteRecords(z, 1, _serverAutoPin.ToList(), (p, kv) => { p.Write(kv.Key); p.Write(kv.Value.Value); });

        public static void PackServerRadarPerms(ZPackage z)
        {
            // Prefixed flat names (C:/O:) keep creature and object keys apart in one record list.
            var all = new List<KeyValuePair<string, ConfigEntry<bool>>>(_serverRadarCreature.Count + _serverRadarObject.Count);
            // Both dictionaries go into one list, with the prefix telling ApplyServerRadarPerms
            // which dictionary each key belongs to on the receiving side.
            foreach (var kv in _serverRadarCreature) all.Add(new KeyValuePair<string, ConfigEntry<bool>>(RadarCreaturePrefix + kv.Key, kv.Value));
            foreach (var kv in _serverRadarObject)   all.Add(new KeyValuePair<string, ConfigEntry<bool>>(RadarObjectPrefix + kv.Key, kv.Value));
            ConfigCodec.WriteRecords(z, 1, all, (p, kv) => { p.Write(kv.Key); p.Write(kv.Value.Value); });
        }
        /// <summary>Apply the server's mirrored permissions into the MIRROR entries only — read first, then set in bulk under the config lock with one save at the end.</summary>
        public static void ApplyServerAutoPinPerms(ZPackage z)
        {
            // All records are read before anything is set. Keys this client has no mirror entry
            // for are ignored, and local entries missing from the package keep their current
            // value.
            var recs = ConfigCodec.ReadRecords(z, (p, schema) => (p.ReadString(), p.ReadBool()));
            BulkApplyServerValues(() => { foreach (var (key, val) in recs) { if (_serverAutoPin.TryGetValue(key, out var entry)) entry.Value = val; } });
        }

        public static void ApplyServerRadarPerms(ZPackage z)
        {
            var recs = ConfigCodec.ReadRecords(z, (p, schema) => (p.ReadString(), p.ReadBool()));
            // Null keys and keys with neither prefix are skipped. The prefix test is ordinal and
            // case-sensitive, while the lookup of the remaining name is case-insensitive.
            BulkApplyServerValues(() => { foreach (var (key, val) in recs) { if (key == null) continue; if (key.StartsWith(RadarCreaturePrefix, StringComparison.Ordinal)) { if (_serverRadarCreature.TryGetValue(key.Substring(RadarCreaturePrefix.Length), out var entry)) entry.Value = val; } else if (key.StartsWith(RadarObjectPrefix, StringComparison.Ordinal)) { if (_serverRadarObject.TryGetValue(key.Substring(RadarObjectPrefix.Length), out var entry)) entry.Value = val; } } });
        }

        /// <summary>Shared mirror-apply shape: set every value inside the config lock with saving paused, then save once.</summary>
        private static void BulkApplyServerValues(Action apply)
        {
            bool prevApply = ServerConfigLock.Applying;
            // Tolerates a null _config, which happens before any Bind: the values are still set,
            // but saving is neither paused nor performed.
            bool prevSave = _config != null && _config.SaveOnConfigSet;
            ServerConfigLock.Applying = true;
            if (_config != null) _config.SaveOnConfigSet = false;
            try { apply(); }
            finally { ServerConfigLock.Applying = prevApply; if (_config != null) _config.SaveOnConfigSet = prevSave; }
            if (prevSave) _config?.Save();
        }

        // ---- Helpers ----

        /// <summary>Effective AutoPin for key (false if server says no OR client says no).</summary>
        public static bool EffectiveAutoPin(string key)
        {
            // A key with no entry on a side counts as allowed there, so an unknown key gives true;
            // a server false overrides any client value.
            bool serverOk = !_serverAutoPin.TryGetValue(key, out var s) || s.Value;
            bool clientOk = !_clientAutoPin.TryGetValue(key, out var c) || c.Value;
            return serverOk && clientOk;
        }

        /// <summary>Server-allows-only AutoPin (ignores the client's own AutoPin setting); true for keys with no server AutoPin entry.</summary>
        public static bool ServerAllowsAutoPin(string key)
            => !_serverAutoPin.TryGetValue(key, out var s) || s.Value;

        /// <summary>Effective radar for key.</summary>
        public static bool EffectiveRadar(string key, bool isCreature)
        {
            // isCreature chooses the dictionaries, so a creature name queried with isCreature
            // false finds no entry and is treated as allowed.
            var serverDict = isCreature ? _serverRadarCreature : _serverRadarObject;
            var clientDict = isCreature ? _clientRadarCreature : _clientRadarObject;
            bool serverOk = !serverDict.TryGetValue(key, out var s) || s.Value;
            bool clientOk = !clientDict.TryGetValue(key, out var c) || c.Value;
            return serverOk && clientOk;
        }


        /// <summary>A client AutoPin flip requests appending pins through <see cref="ConfigApplyScheduler"/>.</summary>
        private static void OnClientAutoPinChanged()
        {
            if (_suppressRefresh) return;
            // Only asks ConfigApplyScheduler for AppendPins; no pins are changed directly here.
            ConfigApplyScheduler.Request(ConfigApplyScheduler.Work.AppendPins);
        }

        /// <summary>A client radar flip requests a radar reset and rescan through <see cref="ConfigApplyScheduler"/>.</summary>
        private static void OnClientRadarChanged()
        {
            if (_suppressRefresh) return;
            // Radar reset and rescan are combined as flags in one request, so both kinds of work
            // are queued by a single call.
            ConfigApplyScheduler.Request(ConfigApplyScheduler.Work.RadarReset | ConfigApplyScheduler.Work.ReScan);
        }
    }
}
