/*
 * Six Harmony patches hook every public static overload of AssetBundle's memory, file and stream
 * loaders, in both sync and async forms, and pass each returned bundle or create request to
 * ModPrefabIndex with something that identifies its source. Memory loads pass the byte array and
 * file loads pass the path. Stream loads fingerprint the stream in a Prefix, before the original
 * load runs, and hand that key to the Postfix through Harmony's __state. ModPrefabIndex records
 * these only while its capture flag is on.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace OneMapToRuleThemAll
{
    [HarmonyPatch]
    internal static class AssetBundleMemoryLoadHook
    {
        /// <summary>
        /// Yielding every public static method with this name patches all overloads with one
        /// Postfix; Harmony binds the Postfix's binary parameter by name on each of them.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            System.Type t = typeof(AssetBundle);
            foreach (System.Reflection.MethodInfo m in t.GetMethods(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                if (m.Name == nameof(AssetBundle.LoadFromMemory)) yield return m;
            }
        }

        /// <summary>
        /// __result is the loaded bundle; CaptureMemory ignores a null result or a null byte array.
        /// </summary>
        private static void Postfix(AssetBundle __result, byte[] binary)
        {
            ModPrefabIndex.CaptureMemory(__result, binary);
        }
    }

    [HarmonyPatch]
    internal static class AssetBundleMemoryAsyncLoadHook
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            System.Type t = typeof(AssetBundle);
            foreach (System.Reflection.MethodInfo m in t.GetMethods(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                if (m.Name == nameof(AssetBundle.LoadFromMemoryAsync)) yield return m;
            }
        }

        /// <summary>
        /// Async overloads return the create request, not the bundle; the request is stored as is
        /// and turned into its bundle only when ModPrefabIndex.Build runs.
        /// </summary>
        private static void Postfix(AssetBundleCreateRequest __result, byte[] binary)
        {
            ModPrefabIndex.CaptureMemory(__result, binary);
        }
    }

    [HarmonyPatch]
    internal static class AssetBundleFileLoadHook
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            System.Type t = typeof(AssetBundle);
            foreach (System.Reflection.MethodInfo m in t.GetMethods(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                if (m.Name == nameof(AssetBundle.LoadFromFile)) yield return m;
            }
        }

        /// <summary>
        /// CaptureFile stores the path as a full path, so Build can later match it against plugin
        /// folders by prefix.
        /// </summary>
        private static void Postfix(AssetBundle __result, string path)
        {
            ModPrefabIndex.CaptureFile(__result, path);
        }
    }

    [HarmonyPatch]
    internal static class AssetBundleFileAsyncLoadHook
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            System.Type t = typeof(AssetBundle);
            foreach (System.Reflection.MethodInfo m in t.GetMethods(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                if (m.Name == nameof(AssetBundle.LoadFromFileAsync)) yield return m;
            }
        }

        private static void Postfix(AssetBundleCreateRequest __result, string path)
        {
            ModPrefabIndex.CaptureFile(__result, path);
        }
    }

    [HarmonyPatch]
    internal static class AssetBundleStreamLoadHook
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            System.Type t = typeof(AssetBundle);
            foreach (System.Reflection.MethodInfo m in t.GetMethods(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                if (m.Name == nameof(AssetBundle.LoadFromStream)) yield return m;
            }
        }

        /// <summary>
        /// Runs before the load reads the stream: it hashes the first bytes, then seeks back to the
        /// saved position so the load still sees the stream where it was.
        /// </summary>
        private static void Prefix(Stream stream, out string __state)
        {
            __state = ModPrefabIndex.FingerprintStream(stream);
        }

        private static void Postfix(AssetBundle __result, string __state)
        {
            // __state is null when the stream could not seek or capturing was off, and
            // CaptureStream then records nothing.
            ModPrefabIndex.CaptureStream(__result, __state);
        }
    }

    [HarmonyPatch]
    internal static class AssetBundleStreamAsyncLoadHook
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            System.Type t = typeof(AssetBundle);
            foreach (System.Reflection.MethodInfo m in t.GetMethods(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                if (m.Name == nameof(AssetBundle.LoadFromStreamAsync)) yield return m;
            }
        }

        private static void Prefix(Stream stream, out string __state)
        {
            // Same fingerprint as the synchronous stream hook, so both paths produce keys that
            // compare equal for the same bytes.
            __state = ModPrefabIndex.FingerprintStream(stream);
        }

        private static void Postfix(AssetBundleCreateRequest __result, string __state)
        {
            // The request is captured immediately, even though its bundle is only available once
            // the async load completes.
            ModPrefabIndex.CaptureStream(__result, __state);
        }
    }
}
