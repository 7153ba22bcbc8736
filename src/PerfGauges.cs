/*
 * Keeps global event counters for the map trackers and turns them into a text report of per-second
 * rates. Other code writes the public counters; Report only reads them. Report compares each
 * counter with a private snapshot from its previous call, formats the differences over the elapsed
 * real time, then overwrites the snapshots and the sample time, so every call starts a new
 * measuring window. It also counts live trackers with a scene search and reads cluster and pin
 * counts from other classes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OneMapToRuleThemAll;

/// <summary>
/// Event counters for the map trackers, reported as per-second rates between calls.
/// </summary>
public static class PerfGauges
{
  /// <summary>
  /// Report takes the run delta minus the denied delta as the proximity ticks that entered work, so
  /// a denied tick is expected to be counted in run too. Idle, latched and blocked are added
  /// together as the no-work count for the wasted percentage.
  /// </summary>
  public static long ProximityTicksRun;
  public static long ProximityTicksIdle;
  public static long ProximityTicksLatched;
  public static long ProximityTicksBlocked;
  public static long ProximityTicksDenied;

  /// <summary>
  /// Radar ticks are handled like proximity ticks, but there is no latched counter in the no-work
  /// sum.
  /// </summary>
  public static long RadarTicksRun;
  public static long RadarTicksIdle;
  public static long RadarTicksBlocked;
  public static long RadarTicksDenied;

  public static long BudgetDenials;

  public static long AttachTrackerCalls;

  public static long IconResolveAttempts;
  public static long IconResolveFailures;

  /// <summary>Cumulative icon-render pipeline counts (not per-second).</summary>
  public static long IconRenderEnqueued;
  /// <summary>
  /// These render counters and the prewarm ones below have no snapshots, so the report prints their
  /// running totals rather than rates.
  /// </summary>
  public static long IconRenderCompleted;
  public static long IconRenderFromDisk;
  public static long IconRenderFailed;

  public static long IconPrewarmGaps;
  public static long IconPrewarmRendered;
  public static long IconPrewarmFromDisk;
  public static long IconPrewarmSkipped;
  public static long IconPrewarmFailedIntrinsic;
  public static long IconPrewarmFailedEnvironment;
  /// <summary>
  /// Printed with no decimals, as a cumulative total of milliseconds.
  /// </summary>
  public static double IconPrewarmMs;

  /// <summary>
  /// Unlike the icon pipeline counters, these have snapshots and are reported as per-second rates.
  /// </summary>
  public static long CountSweeps;
  public static long NeighborFanouts;
  public static long PinRelabels;

  public static long PinIndexRebuilds;
  public static long PinIndexRebuiltEntries;

  public static long RadarPinRebuilds;

  public static long UpdatePinsPasses;

  // -- snapshots from the previous report, so reports are rates ------
  private static long _pProxRun, _pProxIdle, _pProxLatched, _pProxBlocked, _pProxDenied;
  private static long _pRadarRun, _pRadarIdle, _pRadarBlocked, _pRadarDenied;
  private static long _pBudgetDenials, _pAttachCalls, _pIconAttempts, _pIconFailures;
  private static long _pCountSweeps, _pNeighborFanouts, _pPinRelabels;
  private static long _pPinIndexRebuilds, _pPinIndexEntries, _pRadarPinRebuilds, _pUpdatePinsPasses;
  /// <summary>
  /// A negative value means Report has never run; the first call uses this to treat the whole time
  /// since launch as its window.
  /// </summary>
  private static float _lastSampleTime = -1f;

  /// <summary>
  /// Per-second rates since the previous call (first call: totals since launch).
  /// Also resets the window, so two calls give a clean before/after comparison.
  /// </summary>
  public static List<string> Report()
  {
    // realtimeSinceStartup is unscaled real time, so pausing or slowing game time does not stretch
    // the window.
    var now = Time.realtimeSinceStartup;
    var fresh = _lastSampleTime < 0f;
    // On the first call the window is the whole time since launch; for example, 1200 run ticks
    // after 60 s read as 20.0/s.
    var window = fresh ? now : now - _lastSampleTime;
    // Two calls in the same instant would give a zero window and divide by zero; the floor turns a
    // delta of 1 into 10000/s instead.
    if (window <= 0.0001f)
    {
      window = 0.0001f;
    }

    // Scans the scene for live components on every report, so the cost grows with the number of
    // objects; sorting is skipped because only the count is used.
    var liveProx = Object.FindObjectsByType<ProximityWatcher>(FindObjectsSortMode.None).Length;
    var liveRadar = Object.FindObjectsByType<RadarPinComponent>(FindObjectsSortMode.None).Length;

    // Example: a run delta of 100 with a denied delta of 10 gives 90 entered ticks.
    var proxEntered = (ProximityTicksRun - _pProxRun) - (ProximityTicksDenied - _pProxDenied);
    // With 90 entered and 45 no-work ticks, Pct shows 50% wasted; the figure can go above 100 when
    // no-work ticks outnumber entered ones.
    var proxNoWork = (ProximityTicksIdle - _pProxIdle) + (ProximityTicksLatched - _pProxLatched) + (ProximityTicksBlocked - _pProxBlocked);
    var radarEntered = (RadarTicksRun - _pRadarRun) - (RadarTicksDenied - _pRadarDenied);
    var radarNoWork = (RadarTicksIdle - _pRadarIdle) + (RadarTicksBlocked - _pRadarBlocked);

    var lines = new List<string>
    {
      "── OneMap perf gauges ──────────────────────────────",
      string.Format("live trackers    ProximityWatcher={0}  RadarPinComponent={1}  (Update callbacks/frame={2})", liveProx, liveRadar, liveProx + liveRadar),
      string.Format("live clusters    {0}", RadarClusterManager.ClusterCount()),
      string.Format("pins             shared/client={0}  minimap={1}", MapStateRepository.ClientPins.Count, MapPinSynchronizer.MinimapPinCount()),
      fresh
        ? string.Format("rates            (FIRST sample: totals since launch, over {0:F1}s — run again for real rates)", window)
        : string.Format("rates            (per second, over the last {0:F1}s)", window),
      string.Format("  proximity      run={0:F1}/s  idle={1:F1}  latched={2:F1}  blocked={3:F1}  denied={4:F1}{5}",
        Rate(proxEntered, window), Rate(ProximityTicksIdle - _pProxIdle, window),
        Rate(ProximityTicksLatched - _pProxLatched, window),
        Rate(ProximityTicksBlocked - _pProxBlocked, window), Rate(ProximityTicksDenied - _pProxDenied, window),
        Pct(proxEntered, proxNoWork)),
      string.Format("  radar          run={0:F1}/s  idle={1:F1}  blocked={2:F1}  denied={3:F1}{4}",
        Rate(radarEntered, window), Rate(RadarTicksIdle - _pRadarIdle, window),
        Rate(RadarTicksBlocked - _pRadarBlocked, window), Rate(RadarTicksDenied - _pRadarDenied, window),
        Pct(radarEntered, radarNoWork)),
      string.Format("  budget denied  {0:F1}/s   (non-zero => the 32/frame cap is deferring REAL work; retried next frame)", Rate(BudgetDenials - _pBudgetDenials, window)),
      string.Format("  attach calls   {0:F1}/s   (invocations, incl. re-arms and denied calls)", Rate(AttachTrackerCalls - _pAttachCalls, window)),
      string.Format("  icon resolve   attempts={0:F1}/s  failures={1:F1}/s   (both should be ~0 when revisiting an area — negatives are cached)",
        Rate(IconResolveAttempts - _pIconAttempts, window), Rate(IconResolveFailures - _pIconFailures, window)),
      string.Format("  icon render    enqueued={0}  rendered={1}  from-disk={2}  failed={3}  pending={4}   (cumulative, not per-second: all four flat = every icon served from memory)",
        IconRenderEnqueued, IconRenderCompleted, IconRenderFromDisk, IconRenderFailed, IconRenderQueue.PendingCount),
      string.Format("  icon prewarm   gaps={0}  rendered={1}  from-disk={2}  no-work={3}  unrenderable={4}  env-failed={5}  in {6:F0} ms   (cumulative except gaps; env-failed > 0 means the batch aborted and the lazy path is carrying it)",
        IconPrewarmGaps, IconPrewarmRendered, IconPrewarmFromDisk, IconPrewarmSkipped,
        IconPrewarmFailedIntrinsic, IconPrewarmFailedEnvironment, IconPrewarmMs),
      string.Format("  count sweeps   {0:F1}/s   fanouts={1:F1}/s   relabels={2:F1}/s",
        Rate(CountSweeps - _pCountSweeps, window), Rate(NeighborFanouts - _pNeighborFanouts, window),
        Rate(PinRelabels - _pPinRelabels, window)),
      string.Format("  keyword index  rebuilds={0:F1}/s  entriesWalked={1:F0}/s",
        Rate(PinIndexRebuilds - _pPinIndexRebuilds, window), Rate(PinIndexRebuiltEntries - _pPinIndexEntries, window)),
      string.Format("  radar rebuilds {0:F1}/s   UpdatePins passes={1:F1}/s",
        Rate(RadarPinRebuilds - _pRadarPinRebuilds, window), Rate(UpdatePinsPasses - _pUpdatePinsPasses, window)),
      "  (UpdatePins ~= framerate while moving => the pin layer is already dirty for non-mod reasons)"
    };

    // Snapshots are taken only after all the lines are built, because the lines need the old
    // values to compute deltas. Moving this earlier would make every rate zero.
    _lastSampleTime = now;
    _pProxRun = ProximityTicksRun; _pProxIdle = ProximityTicksIdle; _pProxLatched = ProximityTicksLatched;
    _pProxBlocked = ProximityTicksBlocked; _pProxDenied = ProximityTicksDenied;
    _pRadarRun = RadarTicksRun; _pRadarIdle = RadarTicksIdle; _pRadarBlocked = RadarTicksBlocked; _pRadarDenied = RadarTicksDenied;
    _pBudgetDenials = BudgetDenials; _pAttachCalls = AttachTrackerCalls;
    _pIconAttempts = IconResolveAttempts; _pIconFailures = IconResolveFailures;
    _pCountSweeps = CountSweeps; _pNeighborFanouts = NeighborFanouts; _pPinRelabels = PinRelabels;
    _pPinIndexRebuilds = PinIndexRebuilds; _pPinIndexEntries = PinIndexRebuiltEntries;
    _pRadarPinRebuilds = RadarPinRebuilds; _pUpdatePinsPasses = UpdatePinsPasses;
    return lines;
  }

  private static float Rate(long delta, float window)
  {
    // Divides a long by a float, so the result is fractional; negative deltas pass through
    // unchanged.
    return delta / window;
  }

  private static string Pct(long run, long noWork)
  {
    // Gives an empty string when nothing entered work, so there is no division by zero and no
    // percentage is shown for an idle window.
    return run > 0 ? $"  ({100f * noWork / run:F0}% wasted)" : "";
  }
}
