using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace OneMapToRuleThemAll
{
    /// <summary>
    /// Maps prefab name -> OWNING MOD, with no string heuristic.
    ///
    /// While capturing, the AssetBundle load hooks record each loaded bundle with a
    /// fingerprint of its bytes (memory and stream loads) or its file path (file
    /// loads). Build then attributes each captured bundle to the plugin whose
    /// embedded resource has the same fingerprint, or whose folder holds the file,
    /// and indexes the bundle's prefab names under that plugin. Loaded bundles no
    /// hook captured are attributed by matching their name to a plugin's resource
    /// name.
    /// </summary>
    public static class ModPrefabIndex
    {
        /// <summary>
        /// Memory, stream and resource fingerprints all hash at most this many leading bytes, so
        /// their keys are comparable.
        /// </summary>
        private const int PrefixBytes = 4096;

        /// <summary>
        /// Prefab names are compared ignoring case. The first mod recorded for a name keeps it.
        /// </summary>
        private static readonly Dictionary<string, string> _prefabToMod =
            new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        private struct Captured
        {
            /// <summary>
            /// Async loads store the request. ResolveBundle reads its assetBundle only at Build.
            /// </summary>
            public object Handle;      // AssetBundle or AssetBundleCreateRequest
            /// <summary>
            /// MemKey is null for file loads and FilePath is null for memory and stream loads.
            /// ResolveCaptured tries MemKey first.
            /// </summary>
            public string MemKey;      // "length:fnv1a" of the first 4 KB of the loaded bytes
            public string? FilePath;   // LoadFromFile*/LoadFromFileAsync path (folder attribution)
        }
        private static readonly List<Captured> _captured = new List<Captured>();

        private static readonly Dictionary<string, string> _pluginByLocation =
            new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> _pluginByFolder =
            new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are "length:hex" strings built by Fingerprint, so an ordinal comparison is enough.
        /// </summary>
        private static readonly Dictionary<string, string> _fingerprintToMod =
            new Dictionary<string, string>(System.StringComparer.Ordinal);
        private static readonly Dictionary<string, string> _bundleNameToMod =
            new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Once a name is seen for two different mods it is never bound again, even by later
        /// resources.
        /// </summary>
        private static readonly HashSet<string> _ambiguousBundleNames =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> _modVersions =
            new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set by the caller to start recording. Build always clears it.
        /// </summary>
        public static bool Capturing { get; set; }

        /// <summary>
        /// One-shot walk of Chainloader.PluginInfos: records each other plugin's DLL
        /// location and folder against its sanitized name. Guarded; a failure is
        /// logged and skipped.
        /// </summary>
        public static void IndexPluginLocations()
        {
            try
            {
                // This mod's own DLL is skipped, so nothing is ever attributed to this mod.
                string ours = NormalizePath(typeof(ModPrefabIndex).Assembly.Location);
                foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                {
                    string? location = info?.Location;
                    if (string.IsNullOrEmpty(location)) continue;

                    string path = NormalizePath(location);
                    if (path == null || string.Equals(path, ours,
                            System.StringComparison.OrdinalIgnoreCase))
                        continue;

                    // When two plugins share a path or folder, the first one enumerated keeps it.
                    string mod = SanitizeMod(info.Metadata.Name);
                    if (!_pluginByLocation.ContainsKey(path))
                        _pluginByLocation[path] = mod;

                    string? dir = NormalizePath(Path.GetDirectoryName(location));
                    // Kept with a closing separator, so a folder prefixes only the files inside it.
                    if (dir != null) dir = dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    if (dir != null && !_pluginByFolder.ContainsKey(dir))
                        _pluginByFolder[dir] = mod;
                }
            }
            catch (System.Exception e)
            {
                ModSettings.Log?.LogWarning("[ModPrefabIndex] IndexPluginLocations failed: " + e.Message);
            }
        }

        /// <summary>
        /// One-shot walk of Chainloader.PluginInfos' metadata versions, keyed by the
        /// sanitized plugin name. First entry wins. Guarded.
        /// </summary>
        public static void IndexPluginVersions()
        {
            try
            {
                foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                {
                    string? name = info?.Metadata?.Name;
                    string? version = info?.Metadata?.Version?.ToString();
                    if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(version)) continue;

                    string mod = SanitizeMod(name);
                    if (!string.IsNullOrEmpty(mod) && !_modVersions.ContainsKey(mod))
                        _modVersions[mod] = version;
                }

                ModSettings.Log?.LogInfo($"[ModPrefabIndex] indexed {_modVersions.Count} plugin version(s).");
            }
            catch (System.Exception e)
            {
                ModSettings.Log?.LogWarning("[ModPrefabIndex] IndexPluginVersions failed: " + e.Message);
            }
        }

        // Capture entry points, called from the AssetBundle load hooks. They record
        // only while Capturing is on.

        public static void CaptureMemory(object bundleOrRequest, byte[] binary)
        {
            if (!Capturing || bundleOrRequest == null || binary == null) return;
            // binary.Length is the total length, matching how resource keys use the stream length.
            _captured.Add(new Captured { Handle = bundleOrRequest, MemKey = Fingerprint(binary, binary.Length) });
        }

        public static void CaptureFile(object bundleOrRequest, string path)
        {
            if (!Capturing || bundleOrRequest == null || string.IsNullOrEmpty(path)) return;
            _captured.Add(new Captured { Handle = bundleOrRequest, FilePath = NormalizePath(path) });
        }

        public static void CaptureStream(object bundleOrRequest, string fingerprintKey)
        {
            if (!Capturing || bundleOrRequest == null || string.IsNullOrEmpty(fingerprintKey)) return;
            _captured.Add(new Captured { Handle = bundleOrRequest, MemKey = fingerprintKey });
        }

        /// <summary>
        /// Fingerprints the first bytes of a stream while preserving its position.
        /// Streams that cannot seek are refused - the load is simply not attributed.
        /// Any failure returns null.
        /// </summary>
        public static string? FingerprintStream(Stream stream)
        {
            // This runs in the load Prefix. Checking Capturing here avoids any stream I/O when
            // capture is off.
            if (!Capturing || stream == null || !stream.CanSeek || !stream.CanRead) return null;

            try
            {
                long position = stream.Position;
                long len = stream.Length;
                // Fewer than 8 bytes cannot pass the same minimum that resources must meet to be
                // keyed, so such a stream is never matched.
                if (len < 8) return null;

                // Hashing starts at byte 0, whatever the current position, because resource
                // fingerprints do too. The saved position is restored so the real load reads from
                // where the caller left it.
                stream.Seek(0, SeekOrigin.Begin);
                byte[] buf = new byte[System.Math.Min(PrefixBytes, (int)System.Math.Min(len, (long)int.MaxValue))];
                int read = ReadFully(stream, buf);
                stream.Seek(position, SeekOrigin.Begin);
                if (read < 8) return null;

                // The full stream length goes into the key, so only a resource of identical length
                // can match.
                return Fingerprint(buf, len);
            }
            catch
            {
                // A null key makes CaptureStream drop the load.
                return null;
            }
        }

        /// <summary>
        /// Builds the plugin fingerprints, attributes every captured bundle, then the
        /// loaded bundles no hook captured. Guarded; capture ends here either way.
        /// </summary>
        public static void Build()
        {
            try {
            // Fingerprints must exist before any capture is resolved.
            BuildPluginFingerprints();

            int namedBundles = 0;
            foreach (Captured cap in _captured)
            {
                string? mod = ResolveCaptured(cap);
                if (mod == null) continue;

                AssetBundle? bundle = ResolveBundle(cap.Handle);
                if (bundle == null) continue;

                string[]? names;
                // A bundle that was unloaded since capture can throw here, and it is skipped.
                try { names = bundle.GetAllAssetNames(); }
                catch { continue; }
                if (names == null) continue;

                namedBundles++;
                foreach (string asset in names)
                {
                    if (string.IsNullOrEmpty(asset) ||
                        !asset.EndsWith(".prefab", System.StringComparison.OrdinalIgnoreCase))
                        continue;

                    // An asset path such as "assets/x/foo.prefab" is indexed as "foo".
                    string name = Path.GetFileNameWithoutExtension(asset);
                    if (string.IsNullOrEmpty(name)) continue;

                    // First hit wins.
                    if (!_prefabToMod.ContainsKey(name))
                        _prefabToMod[name] = mod;
                }
            }

            // Bundles that were loaded without being captured are attributed by
            // resource name.
            int preNamed = 0;
            try
            {
                // This pass has its own try, so a failure here still lets the summary below be
                // logged.
                preNamed = IndexUncapturedBundles();
            }
            catch (System.Exception e)
            {
                ModSettings.Log?.LogWarning("[ModPrefabIndex] pre-capture bundle pass failed: " + e.Message);
            }

            ModSettings.Log?.LogInfo(
                $"[ModPrefabIndex] indexed {_prefabToMod.Count} prefab name(s) from " +
                $"{namedBundles}/{_captured.Count} captured bundle(s) + {preNamed} pre-capture bundle(s) by name; {_fingerprintToMod.Count} DLL fingerprint(s).");
            } catch (System.Exception e) {
                ModSettings.Log?.LogWarning("[ModPrefabIndex] Build failed: " + e.Message);
            } finally {
                // Capture ends with the boot indexing pass whether or not it succeeded.
                Capturing = false;
            }
        }

        /// <summary>
        /// Indexes loaded bundles that no LoadFrom hook captured, by matching the
        /// bundle's name against the plugin resource names. Bundles without prefabs
        /// are skipped; unmatched ones are logged. Returns the number of bundles named.
        /// </summary>
        private static int IndexUncapturedBundles()
        {
            // Captured bundles are excluded so the name pass never attributes one a second time.
            var captured = new System.Collections.Generic.HashSet<AssetBundle>();
            foreach (Captured cap in _captured)
            {
                AssetBundle? b = ResolveBundle(cap.Handle);
                if (b != null) captured.Add(b);
            }

            int named = 0;
            var unresolved = new System.Collections.Generic.List<string>();

            foreach (AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (bundle == null || captured.Contains(bundle)) continue;

                string n;
                string[]? names;
                try { n = bundle.name; names = bundle.GetAllAssetNames(); }
                catch { continue; }   // stale/unloaded handle
                if (string.IsNullOrEmpty(n) || names == null) continue;

                int prefabCount = 0;
                foreach (string asset in names)
                    if (asset != null &&
                        asset.EndsWith(".prefab", System.StringComparison.OrdinalIgnoreCase))
                        prefabCount++;
                if (prefabCount == 0) continue;

                // The name must equal a full resource name or its final dotted segment, as bound
                // by AddBundleName.
                if (!_bundleNameToMod.TryGetValue(n, out string? mod))
                {
                    unresolved.Add(n + "(" + prefabCount + ")");
                    continue;
                }

                named++;
                foreach (string asset in names)
                {
                    if (string.IsNullOrEmpty(asset) ||
                        !asset.EndsWith(".prefab", System.StringComparison.OrdinalIgnoreCase))
                        continue;

                    string name = Path.GetFileNameWithoutExtension(asset);
                    if (string.IsNullOrEmpty(name)) continue;

                    // First hit wins, same rule the captured sweep uses.
                    if (!_prefabToMod.ContainsKey(name))
                        _prefabToMod[name] = mod;
                }

                ModSettings.Log?.LogInfo(
                    $"[ModPrefabIndex] uncaptured bundle '{n}' ({prefabCount} prefabs) attributed to {mod} by resource name.");
            }

            if (unresolved.Count > 0)
                ModSettings.Log?.LogInfo(
                    $"[ModPrefabIndex] {unresolved.Count} uncaptured bundle(s) match no plugin resource: {string.Join(", ", unresolved)}");

            return named;
        }

        /// <summary>Binds <paramref name="name"/> to <paramref name="mod"/>, unless the name
        /// is ambiguous (two plugins shipping a resource of that name); an ambiguous
        /// name is dropped and never bound again.</summary>
        private static void AddBundleName(string name, string mod)
        {
            if (string.IsNullOrEmpty(name) || _ambiguousBundleNames.Contains(name)) return;

            if (_bundleNameToMod.TryGetValue(name, out string? existing))
            {
                // The same mod binding a name twice leaves the binding in place. Only a different
                // mod makes the name ambiguous.
                if (!string.Equals(existing, mod, System.StringComparison.OrdinalIgnoreCase))
                {
                    _bundleNameToMod.Remove(name);
                    _ambiguousBundleNames.Add(name);
                }
                return;
            }
            _bundleNameToMod[name] = mod;
        }

        /// <summary>A capture's byte match first, else its file-path lineage.</summary>
        private static string? ResolveCaptured(Captured cap)
        {
            if (cap.MemKey != null &&
                _fingerprintToMod.TryGetValue(cap.MemKey, out string? mod))
            {
                return mod;
            }

            if (cap.FilePath != null)
            {
                // A prefix comparison on normalized full paths (each folder ends in a separator, so
                // a sibling folder whose name merely starts the same does not match); the deepest
                // folder wins.
                string? owner = null;
                int ownerLength = -1;
                foreach (KeyValuePair<string, string> kv in _pluginByFolder)
                    if (kv.Key.Length > ownerLength && cap.FilePath.StartsWith(kv.Key,
                            System.StringComparison.OrdinalIgnoreCase))
                    {
                        owner = kv.Value;
                        ownerLength = kv.Key.Length;
                    }
                return owner;
            }

            return null;
        }

        /// <summary>
        /// Byte index over every other plugin's embedded .NET resources. One-time, main
        /// thread, guarded. ONLY resources that open with the "UnityFS" signature are
        /// keyed - those are the ones that can be byte-identical to a loaded bundle.
        /// </summary>
        private static void BuildPluginFingerprints()
        {
            // The index is built only while it is still empty.
            if (_fingerprintToMod.Count > 0) return;

            Assembly ours = typeof(ModPrefabIndex).Assembly;
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                Assembly? assembly = null;
                // Instance is null for a plugin that has no loaded instance, and such a plugin is
                // skipped.
                try { assembly = info?.Instance?.GetType().Assembly; }
                catch { /* a plugin that can't hand out its assembly is just not indexed */ }

                if (assembly == null || assembly == ours) continue;

                string mod = SanitizeMod(info.Metadata.Name);

                string[]? resources;
                try { resources = assembly.GetManifestResourceNames(); }
                catch { continue; }
                if (resources == null || resources.Length == 0) continue;

                foreach (string resource in resources)
                {
                    try
                    {
                        using (Stream? stream = assembly.GetManifestResourceStream(resource))
                        {
                            if (stream == null || !stream.CanRead) continue;

                            long len;
                            try { len = stream.Length; } catch { continue; }
                            if (len < 8) continue;

                            byte[] buf = new byte[(int)System.Math.Min(PrefixBytes, System.Math.Min(len, (long)int.MaxValue))];
                            // At least 8 bytes are required so the seven signature checks below
                            // stay within the buffer.
                            if (ReadFully(stream, buf) < 8) continue;

                            // "UnityFS" == 55 6E 69 74 79 46 53.
                            if (buf[0] != 0x55 || buf[1] != 0x6E || buf[2] != 0x69 || buf[3] != 0x74 ||
                                buf[4] != 0x79 || buf[5] != 0x46 || buf[6] != 0x53)
                                continue;

                            // This uses the same key format as captured loads: total length plus a
                            // hash of up to 4096 leading bytes.
                            string key = Fingerprint(buf, len);
                            if (!_fingerprintToMod.ContainsKey(key))
                                _fingerprintToMod[key] = mod;
                            // Name binding, so a loaded bundle that no hook captured can
                            // still be attributed by its name (IndexUncapturedBundles).
                            AddBundleName(resource, mod);

                            // And the final segment after the last dot, for bundles named
                            // without the resource's namespace prefix.
                            int lastDot = resource.LastIndexOf('.');
                            // This excludes a trailing dot, which would give an empty name.
                            // "Mod.Assets.mybundle" also binds "mybundle".
                            if (lastDot >= 0 && lastDot < resource.Length - 1)
                                AddBundleName(resource.Substring(lastDot + 1), mod);
                        }
                    }
                    catch { /* one unreadable resource never stops the index */ }
                }
            }
        }

        private static string Fingerprint(byte[] prefixSource, long totalLength)
        {
            // n never exceeds the buffer or the true length, so a short buffer is hashed only as
            // far as it is filled.
            int n = (int)System.Math.Min(PrefixBytes,
                                         System.Math.Min((long)prefixSource.Length, totalLength));

            // 32-bit FNV-1a over the prefix.
            uint hash = 2166136261u;
            for (int i = 0; i < n; i++)
            {
                hash ^= prefixSource[i];
                hash *= 16777619u;
            }
            // A 1,048,576-byte bundle yields "1048576:" followed by eight hex digits.
            return totalLength.ToString() + ":" + hash.ToString("x8");
        }

        /// <summary>
        /// Reads until <paramref name="buf"/> is full or the stream ends. A single
        /// Stream.Read may legally return fewer bytes than asked.
        /// </summary>
        private static int ReadFully(Stream s, byte[] buf)
        {
            int total = 0;
            while (total < buf.Length)
            {
                int r = s.Read(buf, total, buf.Length - total);
                if (r <= 0) break;
                total += r;
            }
            return total;
        }

        private static AssetBundle? ResolveBundle(object handle)
        {
            if (handle is AssetBundle ab) return ab;
            if (handle is AssetBundleCreateRequest req) return req.assetBundle;
            return null;
        }

        /// <summary>
        /// Returns the plugin's metadata version for a mod, if one was indexed.
        /// Read-only.
        /// </summary>
        public static bool TryGetModVersion(string mod, out string? version)
        {
            version = null;
            // The mod must be given in the sanitized form used as the key.
            return !string.IsNullOrEmpty(mod) && _modVersions.TryGetValue(mod, out version);
        }

        /// <summary>Number of prefab names attributed to a mod.</summary>
        public static int AttributedCount => _prefabToMod.Count;

        /// <summary>Returns true and sets <paramref name="mod"/> when this prefab name is
        /// known to be served by another plugin's bundle. Read-only.</summary>
        public static bool TryGetMod(string prefabName, out string? mod)
        {
            mod = null;
            return !string.IsNullOrEmpty(prefabName) && _prefabToMod.TryGetValue(prefabName, out mod);
        }

        // Helpers

        private static string? NormalizePath(string? path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // Full paths let captured file paths and plugin folders compare as prefixes. If
            // normalizing fails, the raw path is kept.
            try { return Path.GetFullPath(path); } catch { return path; }
        }

        private static string SanitizeMod(string name)
        {
            // Only letters, digits, '_' and '-' are kept, so "My Mod!" becomes "MyMod". Null or
            // empty input is returned unchanged.
            if (string.IsNullOrEmpty(name)) return name;
            var sb = new System.Text.StringBuilder();
            foreach (char c in name)
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-') sb.Append(c);
            return sb.ToString();
        }
    }
}
