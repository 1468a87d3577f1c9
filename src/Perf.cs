/*
 * Times one stretch of the mod's work per physics step. Begin restarts a shared stopwatch, and End
 * stops it, folds the time into the average and the peak, counts slow steps and issues the
 * reports. Each End needs a Begin before it, since End reads whatever time the stopwatch holds.
 */
using UnityEngine;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace MagSlide;

// Measures what the mod's own work costs the physics step. One step runs at a time, so plain
// statics are enough.
// Reported to the trace log every 30s, slow steps at most once a second, with a one-time
// warning if the average step cost goes past 3ms.
internal static class Perf
{
    private const float WarnMs = 3f;
    private const float ReportInterval = 30f;
    private static readonly Stopwatch _sw = new Stopwatch();
    internal static float AvgMs;
    internal static float PeakMs;
    internal static int Steps;
    private static float _nextReport;
    private static bool _warned;
    private const float SlowMs = 4f;
    private static float _nextSlowLog;

    internal static int SlowSteps;

    internal static void Begin()
    {
        _sw.Restart();
    }

    internal static void End(int wells)
    {
        _sw.Stop();
        var ms = (float)_sw.Elapsed.TotalMilliseconds;
        Steps++;
        // This is the true mean for the first 49 steps, then an exponential average that weights
        // the newest step at 2%. An average of 1.0 ms and a 6 ms step give 0.98 + 0.12 = 1.10 ms.
        AvgMs = Steps < 50 ? (AvgMs * (Steps - 1) + ms) / Steps : AvgMs * 0.98f + ms * 0.02f;
        if (ms > PeakMs) PeakMs = ms;

        var now = Time.unscaledTime;
        // The first step is never counted as slow.
        if (ms > SlowMs && Steps > 1)
        {
            SlowSteps++;
            if (L.Tracing && now >= _nextSlowLog)
            {
                _nextSlowLog = now + 1f;
                L.T($"SLOW     one physics step took {ms:F1} ms: wells={wells} rails={Rails.StepRails} " +
                    $"catches={Rails.StepLatches} regrips={Rails.StepRegrips} evictions={Rails.StepEvicts} " +
                    $"palms taken={Palms.StepTakes} handed={Palms.StepHandOffs}");
            }
        }

        // _nextReport starts at 0, so the first End reports at once. PeakMs is reset only after a
        // report, so each peak covers one report window.
        if (now < _nextReport) return;
        _nextReport = now + ReportInterval;
        if (L.Tracing) L.T($"PERF     {Report()} wells={wells}");

        // The warning waits until past 500 steps so the average has settled, and _warned is never
        // reset here, so it fires once.
        if (!_warned && Steps > 500 && AvgMs > WarnMs)
        {
            _warned = true;
            L.W($"MagSlidePrivate is averaging {AvgMs:F2} ms per physics step, far more than it should. " +
                "Press Advanced, Tools, Write Report and share the log.");
        }

        PeakMs = 0f;
    }

    internal static string Report()
    {
        return $"cost: avg {AvgMs:F3} ms/step, peak {PeakMs:F2} ms, steps {Steps}";
    }
}
