/*
 * Turns a finished route summary into the stock planner's route shape, asks StockEstimate for a
 * figure, and draws one or two text lines with hover tooltips. Draw is the entry point: any
 * exception from building the route or getting the estimate is logged once and treated as no
 * figure, which sets LineCount to zero and draws nothing. Both strings are cached in static fields
 * keyed by the whole-unit rounded figure, so text is rebuilt only when that rounded value changes.
 * Reset clears the cache and the count.
 */
using System;
using Brutal.ImGuiApi;
using DeltaVMap.Core;
using DeltaVMap.Dv;
using DeltaVMap.Mission;
using DeltaVMap.Model;
using DeltaVMap.Route;
using KSA;

namespace DeltaVMap.Render;

/// <summary>
/// The Mission Planner estimate as map text. Up to two lines: what the estimate
/// is for the route and how much of it the craft's stages cannot give.
/// </summary>
internal static class StockEstimateLine
{
    /// <summary>
    /// Every path through Draw sets this to 0, 1 or 2, so after a draw it holds how many lines that
    /// draw produced.
    /// </summary>
    internal static int LineCount { get; private set; }

    // A keyed rebuild skips the whole string build when the rounded need
    // did not change.
    private static long   _neededKey = long.MinValue;
    /// <summary>
    /// The clamped, rounded keys stay within plus or minus 1e15, so they can never equal
    /// long.MinValue, and the first Draw always builds both strings.
    /// </summary>
    private static long   _shortKey  = long.MinValue;
    private static string _neededText = "";
    private static string _shortText  = "";

    // One millionth of the light speed. Figures that round
    // to the same key are one estimate.
    private const double CruiseKeyStep = 1e-6;

    /// <summary>Two lines for the hover box and the pinned board. Nothing
    /// when the stock planner cannot plan the route.</summary>
    internal static void Draw(
        RouteSummary summary, RouteOptions options, InterstellarSection leg)
    {
        StockEstimateFigure? figure = null;
        try
        {
            if (RouteOf(summary, options, leg) is { } route)
            {
                figure = StockEstimate.Get(in route);
            }
        }
        catch (Exception e)
        {
            // The readout is promised not to throw at the draw. A planner
            // that changes beneath this hides the lines instead.
            LogHelper.WarnOnce("stock-estimate-line", e,
                e => $"[DvMap] Mission Planner estimate line failed: {e}");
        }

        if (figure is not { } f)
        {
            LineCount = 0;
            return;
        }

        // The clamp keeps the rounded value within long range before the cast. For example, Needed
        // of 3200.4 and then 3199.6 both give key 3200, so the second frame reuses the first
        // frame's text.
        long need = (long)Math.Round(Math.Clamp(f.Needed, -1e15, 1e15));
        if (need != _neededKey)
        {
            _neededKey  = need;
            _neededText = StockEstimateMath.NeededLine(f.Needed);
        }

        // The short key and text change only while the short line shows; stale short text is never
        // drawn because the same flag gates it below.
        bool showShort = StockEstimateMath.ShowsShort(f.Short);
        if (showShort)
        {
            long shortKey = (long)Math.Round(Math.Clamp(f.Short, -1e15, 1e15));
            if (shortKey != _shortKey)
            {
                _shortKey  = shortKey;
                _shortText = StockEstimateMath.ShortLine(f.Short);
            }
        }

        // The font push must be matched by the pop after both lines, including when only one line
        // is drawn.
        ConsoleStyle.PushValueFont();
        ImGui.TextColored(ref ConsoleStyle.TextMuted, _neededText);
        ConsoleWidgets.ItemTooltip(Tooltip);
        if (showShort)
        {
            ImGui.TextColored(ref ConsoleStyle.Danger, _shortText);
            ConsoleWidgets.ItemTooltip(ShortTooltip);
        }
        ConsoleStyle.PopFont();

        LineCount = showShort ? 2 : 1;
    }

    // How far from the estimate a reader has to look. The planner rebuilds
    // its own parking orbit and arrival, so it can differ from the map's figure.
    private const string Tooltip =
        "The delta-v the stock Mission Planner needs for this route with this craft: its margin "
        + "from the game settings, the launch and landing losses for the craft's thrust and size, "
        + "and the stages in the order they fire. It plans the route as a new mission from where "
        + "the route starts, with the planner's own parking orbits and arrivals, so it can differ "
        + "from the map's figure.";

    private const string ShortTooltip =
        "The part of the Mission Planner estimate that the craft's stages cannot give.";

    /// <summary>The route as the planner reads it, or nothing. It reads a
    /// finished summary, so it re-plans nothing and is safe in the draw.</summary>
    private static EstimateRoute? RouteOf(
        RouteSummary summary, RouteOptions options, InterstellarSection? leg)
    {
        // An empty route or one mid-flight has no Mission Planner figure.
        if (summary.IsEmpty || summary.Interstellar is { InTransit: true }) return null;

        EstimateStart start;
        // The vessel check comes first, so a you-are-here origin counts as Vessel whatever its
        // kind.
        if (summary.Origin.IsYouAreHere)            start = EstimateStart.Vessel;
        else if (summary.Origin.Kind == StateKind.Surface) start = EstimateStart.Surface;
        else if (summary.Origin.Kind is StateKind.LowOrbit or StateKind.Transfer)
                                                    start = EstimateStart.Orbit;
        else return null;

        RouteArrival arrival;
        // Any other target kind has no planner arrival, so no figure is shown.
        switch (summary.Target.Kind)
        {
            case StateKind.Surface:  arrival = RouteArrival.Land;   break;
            case StateKind.LowOrbit: arrival = RouteArrival.Orbit;  break;
            case StateKind.Intercept:arrival = RouteArrival.Flyby;  break;
            default: return null;
        }

        bool interstellar = summary.Interstellar is not null;
        // Divides the speed in m/s by the speed of light and rounds to whole 1e-6 steps. For
        // example, 2.99792458e5 m/s gives 0.001. The value is NaN when the route is not
        // interstellar, there is no leg, or the speed is not finite.
        double cruise = interstellar && leg is not null
            && double.IsFinite(leg.CurrentCruiseSpeed)
                ? Math.Round(leg.CurrentCruiseSpeed / RoutePanel.LightSpeed / CruiseKeyStep)
                  * CruiseKeyStep
                : double.NaN;

        // A return trip is requested only when the route is not interstellar, even if the option
        // is on.
        return new EstimateRoute(summary.Origin.Body, start, summary.Origin.RadiusFromBody,
            summary.Target.Body, arrival,
            options.ShowReturnTrip && !interstellar, cruise);
    }

    /// <summary>Drop the last drawn lines and the string keys.</summary>
    internal static void Reset()
    {
        LineCount     = 0;
        // Putting the sentinel back makes the next Draw rebuild both strings.
        _neededKey    = long.MinValue;
        _shortKey     = long.MinValue;
        _neededText   = "";
        _shortText    = "";
    }
}
