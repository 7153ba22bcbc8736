/*
 * Keeps the shared map state from MapStateRepository in a per-world file beside the world
 * database. A postfix on ZNet.LoadWorld builds the save path and loads the file, pruning duplicate
 * discovery pins. If that fails, it converts a serverside-format file or falls back to Default().
 * The save-thread postfix and the Shutdown and OnDestroy prefixes all call SaveMapData, which
 * writes only while MapDirty is set, so stacked hooks write once per change. LoadWorld must run
 * first, because saving is skipped while _savePath is null.
 */
using System;
using System.IO;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;
using static OneMapToRuleThemAll.MapStateRepository;

namespace OneMapToRuleThemAll
{
    public static class MapFilePersistence
    {
        /// <summary>
        /// Set by the LoadWorld postfix. It stays null until then, and SaveMapData does nothing
        /// while it is null.
        /// </summary>
        private static string _savePath;
        /// <summary>
        /// Cleared by each save attempt and set again on failure. LoadWorld sets it after pruning
        /// duplicate pins, so the pruned state reaches disk on the next save.
        /// </summary>
        public static bool MapDirty;

        private static void SaveMapData()
        {
            if (Explored == null)
            {
                ModSettings.Log?.LogWarning("[MapFilePersistence] SaveMapData skipped — Explored is null.");
                return;
            }

            if (_savePath == null)
            {
                ModSettings.Log?.LogWarning("[MapFilePersistence] SaveMapData skipped — _savePath is null.");
                return;
            }

            if (!MapDirty) return;
            // Cleared before the write; a failed write sets it again, so the next save retries.
            MapDirty = false;

            try
            {
                // The pins are read only to report their count in the log.
                var pins = GetPins();
                var bytes = GetMapData().GetArray();
                File.WriteAllBytes(_savePath, bytes);
                ModSettings.Log?.LogInfo(
                    $"[MapFilePersistence] Saved {pins.Count} pins ({bytes.Length} bytes) to {_savePath}");
            }
            catch (Exception ex)
            {
                MapDirty = true;
                ModSettings.Log?.LogError($"[MapFilePersistence] Save failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads a version int (ignored), a map size, mapSize*mapSize explored flags, then a count
        /// of pin records, each with a name, position, icon and checked flag. It rewrites them as
        /// version 1 with an owner string appended to each pin. Returns null if the file is absent
        /// or any read throws.
        /// </summary>
        private static ZPackage TryMigrateFromServerSideMap(string basePath)
        {
            var serverSidePath = basePath + ".mod.serversidemap.explored";
            if (!File.Exists(serverSidePath)) return null;
            try
            {
                var zp = new ZPackage(File.ReadAllBytes(serverSidePath));
                zp.SetPos(0);
                zp.ReadInt(); // version
                var mapSize = zp.ReadInt();
                // For example, a mapSize of 2048 means 4,194,304 flags are read, one bool each.
                var exploredArr = new bool[mapSize * mapSize];
                for (var i = 0; i < exploredArr.Length; i++) exploredArr[i] = zp.ReadBool();
                var count = zp.ReadInt();
                var pinNames = new string[count];
                var pinPositions = new Vector3[count];
                var pinIcons = new int[count];
                var pinChecked = new bool[count];
                for (var i = 0; i < count; i++)
                {
                    pinNames[i] = zp.ReadString();
                    pinPositions[i] = zp.ReadVector3();
                    pinIcons[i] = zp.ReadInt();
                    pinChecked[i] = zp.ReadBool();
                }

                // The serverside format has no pin owner; use the local UID for every pin.
                var localOwner = ZNet.GetUID().ToString();

                // Fields are written in the order they were read, with the owner string added last
                // to each pin.
                var newZp = new ZPackage();
                newZp.Write(1);
                newZp.Write(mapSize);
                foreach (var b in exploredArr) newZp.Write(b);
                newZp.Write(count);
                for (var i = 0; i < count; i++)
                {
                    newZp.Write(pinNames[i]);
                    newZp.Write(pinPositions[i]);
                    newZp.Write(pinIcons[i]);
                    newZp.Write(pinChecked[i]);
                    newZp.Write(localOwner);
                }

                newZp.SetPos(0);
                return newZp;
            }
            catch
            {
                // A truncated or malformed file lands here and counts as having no migration
                // source.
                return null;
            }
        }

        [HarmonyPatch(typeof(ZNet), "LoadWorld")]
        private class ZNetPatchLoadWorld
        {
            private static void Postfix(ZNet __instance)
            {
                // m_world is read through Traverse. Without it no path can be built, so _savePath
                // keeps its previous value.
                var world = Traverse.Create(__instance).Field("m_world").GetValue() as World;
                if (world == null)
                {
                    ModSettings.Log?.LogWarning("[MapFilePersistence] LoadWorld — m_world is null, cannot determine save path.");
                    return;
                }

                var dbPath = world.GetDBPath();
                string basePath;
                var dir = Path.GetDirectoryName(dbPath);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                {
                    // dbPath already points into an existing directory — don't prepend GetSaveDataPath
                    basePath = Path.ChangeExtension(dbPath, null);
                }
                else
                {
                    // Otherwise dbPath is treated as relative and appended directly to the local
                    // save-data path.
                    basePath = Path.ChangeExtension(Utils.GetSaveDataPath(FileHelpers.FileSource.Local) + dbPath, null);
                }

                // For example, worlds/Foo.db becomes worlds/Foo.one_map_to_rule_them_all.explored.
                var savePath = basePath + ".one_map_to_rule_them_all.explored";
                _savePath = savePath;
                ModSettings.Log?.LogInfo($"[MapFilePersistence] LoadWorld — savePath={savePath} exists={File.Exists(savePath)}");

                var loaded = false;
                if (File.Exists(savePath))
                {
                    try
                    {
                        // A read or parse failure leaves loaded false, so the migration branch
                        // below still runs.
                        SetMapData(new ZPackage(File.ReadAllBytes(savePath)));
                        ModSettings.Log?.LogInfo($"[MapFilePersistence] Loaded {GetPins().Count} pins from save file.");
                        var removed = RemoveDuplicateDiscoveryPins();
                        if (removed > 0)
                        {
                            ModSettings.Log?.LogInfo(
                                $"[MapFilePersistence] Removed {removed} duplicate auto-discovery pin(s) on load.");
                            MapDirty = true;
                        }

                        loaded = true;
                    }
                    catch (Exception ex)
                    {
                        ModSettings.Log?.LogWarning($"[MapFilePersistence] Failed to read save file: {ex.Message}");
                    }
                }

                if (!loaded)
                {
                    // No usable mod save file — attempt migration from serverside mod format
                    var migratedZp = TryMigrateFromServerSideMap(basePath);
                    if (migratedZp != null)
                    {
                        SetMapData(migratedZp);
                        // Written at once under the new name, so later loads read it directly
                        // instead of converting again.
                        File.WriteAllBytes(savePath, GetMapData().GetArray());
                    }
                    else
                    {
                        SetMapData(Default());
                    }
                }
            }
        }

        /// <summary>
        /// Runs after each world save, writing the map only if it changed.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "SaveWorldThread")]
        private class ZNetPatchSaveWorldThread
        {
            [UsedImplicitly]
            private static void Postfix()
            {
                SaveMapData();
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private class ZNetPatchShutdownSave
        {
            [UsedImplicitly]
            private static void Prefix()
            {
                ModSettings.Log?.LogInfo($"[MapFilePersistence] ZNet.Shutdown Prefix — ServerPins={GetPins().Count} savePath={_savePath}");
                SaveMapData();
            }
        }

        /// <summary>
        /// Writes only if the map became dirty again after the Shutdown save.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        private class ZNetPatchOnDestroySave
        {
            [UsedImplicitly]
            private static void Prefix()
            {
                ModSettings.Log?.LogInfo($"[MapFilePersistence] ZNet.OnDestroy Prefix — ServerPins={GetPins().Count} savePath={_savePath}");
                SaveMapData();
            }
        }
    }
}
