// Stand-in for BepInEx's plug-in loader (BepInEx: Paths, BepInPlugin, PluginInfo, BaseUnityPlugin;
// BepInEx.Bootstrap: Chainloader): folders under a root the host sets with Paths.SetRoot, and a
// chainloader that finds the [BepInPlugin] classes in the plug-in assemblies and adds each to a
// GameObject, so that its Awake runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static partial class Paths
    {
        /// <summary>The game folder; null until the host calls SetRoot.</summary>
        public static string GameRootPath { get; private set; }
        /// <summary>root/BepInEx</summary>
        public static string BepInExRootPath { get; private set; }
        /// <summary>root/BepInEx/config</summary>
        public static string ConfigPath { get; private set; }
        /// <summary>root/BepInEx/plugins</summary>
        public static string PluginPath { get; private set; }

        /// <summary>Host side: sets the game folder and creates the config and plug-in folders under it.</summary>
        public static void SetRoot(string root)
        {
            GameRootPath = Path.GetFullPath(root);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        /// <summary>The file the plug-in's assembly was loaded from.</summary>
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (metadata == null)
                throw new InvalidOperationException("Plug-in " + GetType().FullName + " has no [BepInPlugin] attribute");
            // A plug-in started by the chainloader gets its entry; one made by hand gets its own.
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info))
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        private static readonly ManualLogSource _log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");
        private static bool _started;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The GameObject that holds every plug-in.</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Host side: loads every *.dll under Paths.PluginPath (an assembly already loaded under the same
        /// name is used as it is) plus the given assemblies, and starts each [BepInPlugin] class found in
        /// them. Runs once; later calls do nothing.
        /// </summary>
        public static void Start(params Assembly[] extra)
        {
            if (_started) return;
            _started = true;

            var assemblies = new List<Assembly>();
            if (Paths.PluginPath != null && Directory.Exists(Paths.PluginPath))
                foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    Assembly assembly = LoadPluginAssembly(file);
                    if (assembly != null && !assemblies.Contains(assembly)) assemblies.Add(assembly);
                }
            foreach (Assembly assembly in extra ?? new Assembly[0])
                if (assembly != null && !assemblies.Contains(assembly)) assemblies.Add(assembly);

            var found = new List<(PluginInfo info, Type type)>();
            foreach (Assembly assembly in assemblies)
                foreach (Type type in LoadableTypes(assembly))
                {
                    if (!type.IsClass || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null) continue;
                    if (found.Any(f => f.info.Metadata.GUID == metadata.GUID) || PluginInfos.ContainsKey(metadata.GUID))
                    {
                        _log.LogWarning($"Skipping [{metadata.Name} {metadata.Version}]: a plug-in with GUID {metadata.GUID} is already loaded");
                        continue;
                    }
                    found.Add((new PluginInfo { Metadata = metadata, Location = assembly.Location }, type));
                }

            _log.LogMessage($"{found.Count} plugin{(found.Count == 1 ? "" : "s")} to load");
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            foreach (var (info, type) in found)
            {
                _log.LogInfo($"Loading [{info}]");
                PluginInfos[info.Metadata.GUID] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                }
                catch (Exception e)
                {
                    _log.LogError($"Error loading [{info}]: {(e as TargetInvocationException)?.InnerException ?? e}");
                }
            }
            _log.LogMessage("Chainloader startup complete");
        }

        private static Assembly LoadPluginAssembly(string file)
        {
            AssemblyName name;
            try { name = AssemblyName.GetAssemblyName(file); }
            catch (BadImageFormatException) { return null; }   // not a .NET assembly
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
                if (string.Equals(loaded.GetName().Name, name.Name, StringComparison.OrdinalIgnoreCase))
                    return loaded;
            try { return Assembly.LoadFrom(file); }
            catch (Exception e)
            {
                _log.LogWarning($"Could not load {file}: {e.Message}");
                return null;
            }
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}
