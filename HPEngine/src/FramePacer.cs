// Fixed-step logic and optional render pacing. Logic advances in whole steps, so
// motion times do not depend on whether the machine is on 60 Hz or 90 Hz.
// Render draws whenever logic ticked, plus at an optional display cap.
namespace HPEngine;

/// <summary>Decides when the logic tick and the render may run.</summary>
public sealed class FramePacer
{
    /// <param name="logicHz">Ticks per second.</param>
    /// <param name="displayHz">Render rate, floored at the logic rate.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="logicHz"/> is not above zero.</exception>
    public FramePacer(double logicHz, double displayHz)
    {
        // Written as !(> 0) so that NaN is rejected as well.
        if (!(logicHz > 0)) throw new ArgumentOutOfRangeException(nameof(logicHz));
        LogicStep = 1.0 / logicHz;
        // For example, logic at 60 and display at 144 gives a 1/144 s render step; a display at or
        // below the logic rate, including 0, gives LogicStep, and Interpolates is then false.
        RenderStep = displayHz > logicHz ? 1.0 / displayHz : LogicStep;
    }

    /// <param name="logicHz">Ticks per second.</param>
    /// <param name="displayHz">Render rate, floored at the logic rate.</param>
    /// <param name="previous">A pacer whose logic timing should be preserved.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="logicHz"/> is not above zero.</exception>
    public FramePacer(double logicHz, double displayHz, FramePacer? previous) : this(logicHz, displayHz)
    {
        if (previous == null) return;
        // Copying the timestamps keeps the next tick and frame measured from the old ones, so a
        // rate change does not force an immediate extra tick.
        _last = previous._last;
        _prev = previous._prev;
        _lastRender = previous._lastRender;
    }

    public readonly double LogicStep;
    public readonly double RenderStep;
    public bool Interpolates => RenderStep < LogicStep;

    /// <summary>Upper bound on the draw rate when smoothing is on.</summary>
    public const double MaxDrawHz = 120;

    /// <summary>
    /// Smoothing off gives 0; for example, smoothing on with a 144 Hz display gives 120.
    /// </summary>
    public static double DrawHz(double displayHz, bool smooth) =>
        smooth ? Math.Min(displayHz, MaxDrawHz) : 0;

    /// <param name="args">Program arguments.</param>
    /// <returns>True when <c>--perf-title</c> is present.</returns>
    public static bool PerfTitleFromArgs(string[] args) => Array.IndexOf(args, "--perf-title") >= 0;

    /// <summary>Window title while perf-title is on (null when off): frames per second,
    /// logic rate, logic step ms, frame ms, then the suffix.</summary>
    public static string? PerfTitle(bool enabled, double fps, double logicHz, double coreMs, double frameMs, string suffix) =>
        enabled ? $"HPEngine — {fps:F0} fps (logic {logicHz:F0}), Core tick {coreMs:F1} ms, frame {frameMs:F1} ms{suffix}" : null;

    // -infinity so the first tick and the first frame are always due.
    double _last = double.NegativeInfinity;
    double _prev = double.NegativeInfinity;
    double _lastRender = double.NegativeInfinity;

    /// <summary>
    /// Due is measured from the last tick, and LogicDone stores now rather than _last + LogicStep,
    /// so a late tick shifts the schedule instead of queueing catch-up ticks.
    /// </summary>
    public bool LogicDue(double now) => now - _last >= LogicStep;
    /// <summary>
    /// _prev keeps the tick before, which gives Alpha its interval.
    /// </summary>
    public void LogicDone(double now) { _prev = _last; _last = now; }

    public bool RenderDue(double now) => now - _lastRender >= RenderStep;
    public void RenderDone(double now) => _lastRender = now;

    /// <summary>Should this render frame draw? When interpolating, draw at the render rate.
    /// Otherwise (RenderStep == LogicStep) draw whenever logic ticked or the render step elapsed.</summary>
    /// <param name="now">Uptime seconds.</param>
    /// <param name="ticked">True when logic stepped this iteration.</param>
    /// <returns>True when the caller should render a frame.</returns>
    public bool DrawNow(double now, bool ticked) =>
        Interpolates ? RenderDue(now) : ticked || RenderDue(now);

    // Normalized position of now within the current tick interval, clamped to [0,1].
    // 0 at the instant of the tick (a step just landed); 1 as the next tick arrives.
    public float Alpha(double now)
    {
        // Until two ticks have landed there is no interval to interpolate over, so the latest
        // state is shown.
        if (!Interpolates || double.IsNegativeInfinity(_prev)) return 1f;
        double span = _last - _prev;
        // Guards against two ticks at the same instant.
        if (!(span > 0)) return 1f;
        // For example, ticks at 1.000 and 1.0167 with now at 1.025 give about 0.5.
        double a = (now - _last) / span;
        if (a <= 0) return 0f;
        if (a >= 1) return 1f;
        return (float)a;
    }

    /// <summary>Seconds from now until the earlier of the next logic step and the next render frame.</summary>
    /// <remarks><paramref name="logic"/> and <paramref name="frame"/> leave either deadline out; the render
    /// deadline only counts when interpolating or when the logic deadline is left out.</remarks>
    public double SleepUntil(double now, bool logic = true, bool frame = true) =>
        Math.Min(logic ? _last + LogicStep : double.PositiveInfinity,
                 frame && (Interpolates || !logic) ? _lastRender + RenderStep : double.PositiveInfinity) - now;
}
