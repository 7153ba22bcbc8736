using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace OneMapToRuleThemAll;

// Display lock for Server.* settings while a server session is active, plus a
// backup of their values that can be restored afterwards.
public static class ServerConfigLock
{
    // Shared attribute for every Server.* setting; starts unlocked.
    public static readonly ConfigurationManagerAttributes ServerAttr =
        new ConfigurationManagerAttributes { ReadOnly = false };

    private static readonly List<ConfigurationManagerAttributes> _extraAttrs = new List<ConfigurationManagerAttributes>();
    private static readonly Dictionary<ConfigDefinition, object> _backup = new Dictionary<ConfigDefinition, object>();
    private static ConfigFile _config;
    public static bool Applying;

    public static void Init(ConfigFile config) => _config = config;

    public static ConfigDescription Desc(string text) =>
        new ConfigDescription(text, null, ServerAttr);

    public static ConfigDescription Desc(string text, AcceptableValueBase range) =>
        new ConfigDescription(text, range, ServerAttr);

    // One attribute per descriptor, carrying its own Order and following the lock.
    public static ConfigDescription Desc(string text, int order)
    {
        var attr = new ConfigurationManagerAttributes { ReadOnly = false, Order = order };
        RegisterServerAttr(attr);
        return new ConfigDescription(text, null, attr);
    }

    // Any other ConfigurationManagerAttributes instance that must follow the same
    // lock state. The flag is stamped with the lock's CURRENT state, so an
    // attribute registered after SetLocked(true) does not come up writable.
    public static void RegisterServerAttr(ConfigurationManagerAttributes attr)
    {
        // Null is ignored, and a repeat registration is not added twice.
        if (attr == null || _extraAttrs.Contains(attr)) return;
        attr.ReadOnly = ServerAttr.ReadOnly;
        _extraAttrs.Add(attr);
    }

    // Drives display only.
    public static void SetLocked(bool locked)
    {
        ServerAttr.ReadOnly = locked;
        foreach (ConfigurationManagerAttributes attr in _extraAttrs)
            attr.ReadOnly = locked;
    }

    public static void BackupOnce()
    {
        // Only the first call takes a snapshot; later calls keep it until Restore clears it. If no
        // Server.* setting exists, nothing is stored and the next call tries again.
        if (_config == null || _backup.Count > 0) return;
        foreach (ConfigDefinition k in _config.Keys)
            if (k.Section.StartsWith("Server.", StringComparison.OrdinalIgnoreCase))
                _backup[k] = _config[k].BoxedValue;
    }

    public static void Restore()
    {
        if (_config == null || _backup.Count == 0) return;
        // Applying is true only while the backed-up values are written back, and finally resets it
        // even when a write throws.
        Applying = true;
        try { foreach (var kv in _backup) _config[kv.Key].BoxedValue = kv.Value; }
        finally { Applying = false; }
        // Not reached when a write throws, so the backup survives for another Restore. Clearing it
        // lets the next BackupOnce take a fresh snapshot.
        _backup.Clear();
    }
}
