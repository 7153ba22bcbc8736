using HarmonyLib;

namespace OneMapToRuleThemAll.Tests
{
    /// <summary>Waits that the test classes sharing the started game have in common.</summary>
    public static class GameWaits
    {
        /// <summary>
        /// Runs frames until the work that config changes scheduled has run. The mod runs it once
        /// the changes have been quiet for a spell of real time, so a test that ends sooner would
        /// leave it to strike in the middle of the next test (a re-scan then resets or strips that
        /// test's trackers).
        /// </summary>
        public static void Settle(this GameFixture game) =>
            game.FramesUntil(() => Traverse.Create(typeof(ConfigApplyScheduler)).Field("_pending").GetValue<ConfigApplyScheduler.Work>() == ConfigApplyScheduler.Work.None);
    }
}
