/*
 * Applies Harmony patch classes from an assembly one type at a time. It counts types that patched
 * at least one method and collects the names of types whose patching threw. It then logs one
 * summary: Info when nothing failed, Warning with the skipped names otherwise.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace OneMapToRuleThemAll
{
    // Runs every patch class in the mod assembly through Harmony INDIVIDUALLY, so a single
    // version-shifted target method cannot veto the whole patch pass via an aggregated
    // PatchAll exception. Each failure is logged and skipped.
    internal static class ResilientPatcher
    {
        internal static void ApplyAll(HarmonyLib.Harmony harmony, Assembly assembly,
                                      BepInEx.Logging.ManualLogSource log)
        {
            // A null harmony or assembly returns without patching or logging anything.
            if (harmony == null || assembly == null) return;

            int applied = 0;
            // Created only on the first failure, so staying null selects the Info summary.
            List<string> skipped = null;
            var types = HarmonyLib.AccessTools.GetTypesFromAssembly(assembly);
            for (int i = 0; i < types.Length; i++)
            {
                Type t = types[i];
                try
                {
                    var processed = harmony.CreateClassProcessor(t).Patch();
                    // A null or empty result adds nothing to applied, so only types that actually
                    // patched a method are counted.
                    if (processed != null && processed.Count > 0)
                    {
                        applied++;
                        log?.LogDebug($"[OneMap] patched {t.Name} ({processed.Count} method(s)).");
                    }
                }
                catch (Exception e)
                {
                    (skipped ?? (skipped = new List<string>())).Add(t.Name);
                    // With a null log, the ?. calls skip logging while the loop continues.
                    log?.LogWarning($"[OneMap] SKIP patch class {t.Name}: {e.Message}");
                }
            }

            if (skipped == null)
                log?.LogInfo($"[OneMap] patches: {applied} applied, 0 skipped.");
            else
                log?.LogWarning(
                    $"[OneMap] patches: {applied} applied, {skipped.Count} skipped ({string.Join(", ", skipped)}). " +
                    "A skipped patch usually means a Valheim update changed a hooked method; " +
                    "that feature is disabled but the mod is still running.");
        }
    }
}
