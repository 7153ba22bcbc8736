// Stand-in for Unity's asset bundles (AssetBundle, AssetBundleCreateRequest). There is no real bundle
// format here: a bundle is UTF-8 text whose first line is "UnityFS <name>" (opening with the signature of
// Unity's bundle files) and whose other lines are asset paths; each "*.prefab" path gives the bundle a
// prefab GameObject named after the file.
// The LoadFrom* methods are the ones the mod patches, with Unity's parameter names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        private const string Signature = "UnityFS ";

        private static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();

        private readonly List<string> m_assetNames = new List<string>();
        private readonly Dictionary<string, Object> m_assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Host side: the text of a bundle holding the given asset paths (see the file comment).</summary>
        public static byte[] Build(string bundleName, params string[] assetPaths)
        {
            var sb = new StringBuilder(Signature + bundleName + "\n");
            foreach (var path in assetPaths)
                sb.Append(path).Append('\n');
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles()
        {
            return s_loaded.Where(b => b.IsAlive).ToArray();
        }

        public string[] GetAllAssetNames()
        {
            return m_assetNames.ToArray();
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return Find(name) as T;
        }

        private Object Find(string name)
        {
            if (m_assets.TryGetValue(name, out var asset))
                return asset;
            return m_assets.FirstOrDefault(p => string.Equals(Path.GetFileNameWithoutExtension(p.Key), name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        // ---- LoadFrom*: each overload calls the loader itself (as Unity's call the engine), so one load runs one hook ----

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            return Parse(binary, "Memory");
        }

        /// <summary>
        /// The crc argument is ignored in this stub. Unity compares a non-zero crc with the CRC-32
        /// of the uncompressed bundle content and fails the load when they differ.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromMemory(byte[] binary, uint crc)
        {
            return Parse(binary, "Memory");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary)
        {
            return new AssetBundleCreateRequest(Parse(binary, "Memory"));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary, uint crc)
        {
            return new AssetBundleCreateRequest(Parse(binary, "Memory"));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromFile(string path)
        {
            return ParseFile(path, 0);
        }

        /// <summary>
        /// The crc argument is ignored here too, unlike Unity, which checks a non-zero crc against
        /// the content before loading.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromFile(string path, uint crc)
        {
            return ParseFile(path, 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
        {
            return ParseFile(path, offset);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            return new AssetBundleCreateRequest(ParseFile(path, 0));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc)
        {
            return new AssetBundleCreateRequest(ParseFile(path, 0));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc, ulong offset)
        {
            return new AssetBundleCreateRequest(ParseFile(path, offset));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromStream(Stream stream)
        {
            return ParseStream(stream);
        }

        /// <summary>
        /// The crc argument is ignored in the stream overloads as well, while Unity rejects a
        /// bundle whose content does not match a non-zero crc.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromStream(Stream stream, uint crc)
        {
            return ParseStream(stream);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromStream(Stream stream, uint crc, uint managedReadBufferSize)
        {
            return ParseStream(stream);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromStreamAsync(Stream stream)
        {
            return new AssetBundleCreateRequest(ParseStream(stream));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromStreamAsync(Stream stream, uint crc)
        {
            return new AssetBundleCreateRequest(ParseStream(stream));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromStreamAsync(Stream stream, uint crc, uint managedReadBufferSize)
        {
            return new AssetBundleCreateRequest(ParseStream(stream));
        }

        private static AssetBundle ParseFile(string path, ulong offset)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            var bytes = File.ReadAllBytes(path);
            if (offset > 0)
                bytes = offset >= (ulong)bytes.Length ? new byte[0] : bytes.Skip((int)offset).ToArray();
            return Parse(bytes, path);
        }

        private static AssetBundle ParseStream(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return Parse(ms.ToArray(), "Stream");
            }
        }

        private static AssetBundle Parse(byte[] binary, string source)
        {
            if (binary == null)
                throw new ArgumentNullException(nameof(binary));
            var lines = Encoding.UTF8.GetString(binary).Split('\n').Select(l => l.Trim()).ToArray();
            if (lines.Length == 0 || !lines[0].StartsWith(Signature))
            {
                Debug.LogError("Failed to read data for the AssetBundle '" + source + "'.");
                return null;
            }
            string bundleName = lines[0].Substring(Signature.Length).Trim();
            if (GetAllLoadedAssetBundles().Any(b => b.name == bundleName))
            {
                Debug.LogError("The AssetBundle '" + source + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            var bundle = new AssetBundle { name = bundleName };
            foreach (var path in lines.Skip(1).Where(l => l.Length > 0))
            {
                string lower = path.ToLowerInvariant();
                bundle.m_assetNames.Add(lower);
                if (lower.EndsWith(".prefab"))
                    bundle.m_assets[lower] = HostLoop.CreatePrefab(Path.GetFileNameWithoutExtension(path));
            }
            s_loaded.Add(bundle);
            return bundle;
        }
    }

    /// <summary>The bundle is read at once; the request reports done from the next frame on, or when assetBundle is read.</summary>
    public partial class AssetBundleCreateRequest : AsyncOperation
    {
        private readonly AssetBundle m_bundle;

        internal AssetBundleCreateRequest(AssetBundle bundle)
        {
            m_bundle = bundle;
            HostLoop.AddPending(this);
        }

        public AssetBundle assetBundle
        {
            get
            {
                Finish();
                return m_bundle;
            }
        }
    }
}
