/*
 * Checks that the plugin was loaded by BepInEx's Chainloader in the shared game, wrote its config
 * with the global and diagnostics sections and the ShowOtherPlayerPins default, created its
 * catalog file in the mod folder, and had Harmony patch ZNet.OnNewConnection and
 * Terminal.InitTerminal.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace OneMapToRuleThemAll.Tests
{
    [Collection("game")]
    public class PluginStartTests
    {
        private readonly GameFixture _game;
        public PluginStartTests(GameFixture game) { _game = game; }

        [Fact]
        public void ChainloaderStartsThePluginWhichBindsItsSettingsAndAppliesItsPatches()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey(Plugin.PluginGuid));
            string cfg = File.ReadAllText(Path.Combine(_game.Root, "BepInEx", "config", Plugin.PluginGuid + ".cfg"));
            Assert.Contains("[Server._Global]", cfg);
            Assert.Contains("ShowOtherPlayerPins = true", cfg);
            Assert.Contains("[Server._Diagnostics]", cfg);
            Assert.True(File.Exists(Path.Combine(ModSettings.ModFolder, "OneMapToRuleThemAll.catalog.txt")));
            // Patched methods are compared as type name dot method name, without namespace or
            // overload.
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            Assert.Contains("ZNet.OnNewConnection", patched);
            Assert.Contains("Terminal.InitTerminal", patched);
        }
    }
}
