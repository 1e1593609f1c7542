using System;
using System.Collections.Generic;
using System.Globalization;
using DeltaVMap.Core;
using KSA;

namespace DeltaVMap.Mission;

/// <summary>
///   Will the planned trip's habitat volumes run out of air, food, water or CO2 scrubber on the way?<para/>
///   The KSA call that answers this (<see cref="MissionSupplies.Compute" />) reads the forecasts of
///   <see cref="LifeSupport.ComputeZoneForecasts" />, so the answer is cached on the tree, the editor flag
///   and the trip times. It is recomputed no faster than once a second, and only when there is a complete
///   answer to give.
/// </summary>
internal static class MissionSupplyCheck
{
    /// <summary>The recompute interval.</summary>
    private const double RecomputeIntervalSeconds = 1.0;

    /// <summary>The per-volume forecasts <see cref="MissionSupplies" /> reads, reused between calls.</summary>
    private static readonly List<LifeSupportForecast> _forecasts = [];

    /// <summary>The per-volume verdicts, reused between calls.</summary>
    private static readonly List<ZoneMission> _missions = [];

    /// <summary>When the verdict was last recomputed, on the <see cref="Program.GetPlayerTime" /> clock.</summary>
    private static double _lastComputeTime = double.NegativeInfinity;

    /// <summary>The inputs the cached verdict was computed from.</summary>
    private static Key? _key;

    /// <summary>The cached verdict; null if there was no complete answer.</summary>
    private static SupplyVerdict? _verdict;

    /// <summary>
    ///   The verdict for these times on this craft, from the cache while the inputs have not changed.
    ///   Recomputes at most every <see cref="RecomputeIntervalSeconds" />.
    /// </summary>
    internal static SupplyVerdict? Read(in MissionHost host, in MissionTimes times)
    {
        try
        {
            var key = new Key(host.Tree, host.InEditor, times.OutSeconds, times.StaySeconds,
                times.BackSeconds, times.ReturnWaitSeconds);
            bool sameInputs = _key == key;
            double now = Program.GetPlayerTime();
            // A clock that has gone backwards also counts as due, so a time earlier than the last
            // compute never pins the old verdict. Example: last compute at 100.0 s gives a cache
            // hit at 100.4 s and a recompute at 101.0 s or at 50.0 s.
            bool due = now - _lastComputeTime >= RecomputeIntervalSeconds || now < _lastComputeTime;
            if (sameInputs && !due)
            {
                return _verdict;
            }
            // A craft in flight owes its state to the propagated tree, which is still pending. Hold the cached
            // verdict until it lands rather than reading state that is about to be replaced - only when the old
            // one is for this very craft in flight; otherwise there is no verdict until then.
            if (!host.InEditor && DerivedGate.HasPending(host.Tree, DerivedData.AtmosphereReady))
            {
                // The held verdict is only given back when it was computed for this same tree
                // object in flight and the times are still a full plan. A different craft, an
                // editor verdict or an incomplete plan reads as no verdict.
                return _key is { } held && ReferenceEquals(held.Tree, host.Tree) && !held.InEditor
                    && times.Status == MissionTimesStatus.Planned
                    ? _verdict
                    : null;
            }
            // The key and time are stored before computing. If Compute throws, the catch clears
            // the verdict, so the same inputs read as null until the next due recompute.
            _key = key;
            _lastComputeTime = now;
            _verdict = Compute(host.Tree, host.InEditor, times);
            return _verdict;
        }
        catch (Exception ex)
        {
            _verdict = null;
            // With no vehicle, the message names the editor craft instead.
            LogHelper.WarnOnce("mission-supplies", (craft: host.Vehicle?.Id ?? "the editor craft", ex),
                static s => $"[DvMap] Mission supply check of '{s.craft}' failed: {s.ex}");
            return null;
        }
    }

    /// <summary>
    ///   The verdict for a trip of these times on this craft, or <c>null</c> when there is no answer to give.
    /// </summary>
    internal static SupplyVerdict? Compute(PartTree tree, bool inEditor, in MissionTimes times)
    {
        // Nothing owed: life support is switched off in this save.
        if (!Universe.Rules.LifeSupport)
        {
            return null;
        }
        // No complete answer - a return window, a flyby - means no trip length to check the supplies against.
        if (times.Status != MissionTimesStatus.Planned || !(times.TotalSeconds > 0))
        {
            return null;
        }
        // No supplies or no volumes means there is nothing to forecast.
        if (tree.Moles is null || tree.EnsureHabitatZones().Length == 0)
        {
            return null;
        }

        var budgets = MissionLegs.FromSeconds(MissionLegsStatus.Planned, times.OutSeconds, times.StaySeconds,
            times.BackSeconds, times.ReturnWaitSeconds);

        // The list is shared between calls. It is emptied so forecasts from an earlier craft do
        // not mix into this one.
        _forecasts.Clear();
        LifeSupport.ComputeZoneForecasts(tree, tree.Moles.States, null, inEditor, LifeSupport.GetFlightAir(tree),
            _forecasts);
        MissionSupplies.Compute(tree, tree.EnsureHabitatZones(), _forecasts, ref budgets, _missions);

        // A negative index means no volume gave a verdict, so there is nothing to report.
        int shortest = MissionSupplies.FindShortest(_missions);
        if (shortest < 0)
        {
            return null;
        }
        var mission = _missions[shortest];
        // Any supply other than air, scrubber or water is reported as food.
        var kind = mission.FirstSupply switch
        {
            MissionSupply.Air => SupplyKind.Air,
            MissionSupply.Scrubber => SupplyKind.Scrubber,
            MissionSupply.Water => SupplyKind.Water,
            _ => SupplyKind.Food,
        };
        // Zones are numbered from 1 for display, so index 0 becomes zone 1. ZoneCount lets the
        // text leave out the zone when there is only one.
        return new SupplyVerdict(mission.Verdict == MissionSupplyVerdict.Short, kind,
            mission.ShortBy.Seconds(), shortest + 1, tree.EnsureHabitatZones().Length);
    }

    /// <summary>Resets the cached verdict: the next read recomputes, and the working lists start empty again.</summary>
    internal static void Reset()
    {
        // Negative infinity makes the next read due whatever the clock says.
        _key = null;
        _verdict = null;
        _lastComputeTime = double.NegativeInfinity;
        _forecasts.Clear();
        _missions.Clear();
    }

    /// <summary>The inputs the cached verdict was computed from.</summary>
    private readonly record struct Key(PartTree Tree, bool InEditor, double Out, double Stay, double Back, double Wait);
}

internal readonly record struct MissionRow(MissionRowKind Kind, string Key, string Value, MissionTone Tone);
internal readonly record struct SupplyVerdict(bool Short, SupplyKind Supply, double ShortBySeconds,
    int Zone, int ZoneCount);

internal readonly record struct ProbeReading(ProbeState State, DrainKind Drain, double RemainingSeconds);

/// <summary>
///   The words both UI shapes print for a plan's numbers.
/// </summary>
internal static class MissionText
{
    /// <summary>One route's (or one direction's) times: Hohmann legs for a half, window plus legs for a round trip.</summary>
    public static void TimeRows(in MissionTimes times, List<MissionRow> rows)
    {
        rows.Clear();
        switch (times.Status)
        {
            // Only a full plan goes on to list the legs. Every other status ends after its status
            // rows.
            case MissionTimesStatus.Planned:
                break;
            case MissionTimesStatus.FlybyReturnUnavailable:
                rows.Add(Readout("OUT", times.OutSeconds));
                rows.Add(Status("A FLYBY CANNOT COME STRAIGHT BACK: PICK ORBIT, LAND OR ONE WAY", MissionTone.Pending));
                return;
            default:
                rows.Add(Status("NO MISSION TIME FOR THIS ROUTE", MissionTone.Muted));
                return;
        }
        if (times.OutSeconds > 0)
        {
            rows.Add(Readout("OUT", times.OutSeconds));
        }
        if (times.StaySeconds > 0)
        {
            rows.Add(Readout("STAY", times.StaySeconds));
        }
        // A return window only means something when there is a leg back.
        if (times.ReturnWaitSeconds > 0 && times.BackSeconds > 0)
        {
            rows.Add(new MissionRow(MissionRowKind.Readout, "RETURN WINDOW",
                $"{Format.Duration(times.ReturnWaitSeconds)} after arrival", MissionTone.Muted));
        }
        if (times.BackSeconds > 0)
        {
            rows.Add(Readout("BACK", times.BackSeconds));
        }
        rows.Add(Readout("TOTAL", times.TotalSeconds));
        // The one-second margin keeps rounding from showing the waiting note. Example: with 3600 s
        // requested, a stay of 3600.5 s shows no note, but 3602 s does.
        if (times.StaySeconds > times.RequestedStaySeconds + 1)
        {
            rows.Add(Status("THE STAY WAITS FOR THE NEXT RETURN WINDOW", MissionTone.Muted));
        }
        if (times.OutSeconds > 0)
        {
            rows.Add(Status(times.Interstellar ? "STRAIGHT LINE AT CRUISE SPEED" : "HOHMANN TRANSFER TIMES",
                MissionTone.Muted));
        }
    }

    /// <summary>The supplies line: what ran out first, by how much, and in which volume - or that nothing ran out.</summary>
    public static (string Text, MissionTone Tone) SupplyLine(in SupplyVerdict verdict)
    {
        if (!verdict.Short)
        {
            return ("SUPPLIES ENOUGH", MissionTone.Good);
        }
        string line = $"{SupplyName(verdict.Supply)} SHORT BY {Format.Duration(verdict.ShortBySeconds)}";
        if (verdict.ZoneCount > 1)
        {
            // Invariant culture keeps the zone number's digits the same in every locale.
            line += $", ZONE {verdict.Zone.ToString(CultureInfo.InvariantCulture)}";
        }
        return (line, MissionTone.Bad);
    }

    /// <summary>
    ///   The probe-core line: the core's state, or whether its battery empties before the time the plan
    ///   has taken, with that time.
    /// </summary>
    public static (string Text, MissionTone Tone) ProbeLine(in ProbeReading reading, double? missionSeconds = null)
    {
        // Core states take precedence over battery drain, so a failed core reads as failed
        // even with full batteries. States not listed here fall through to the drain checks.
        // The core's state is checked before its battery. States not listed here fall through to
        // the drain checks.
        switch (reading.State)
        {
            case ProbeState.None:
                return ("", MissionTone.Muted);
            case ProbeState.Failed:
                return ("PROBE CORE FAILED", MissionTone.Bad);
            case ProbeState.SwitchedOff:
                return ("PROBE CORE SWITCHED OFF", MissionTone.Pending);
            case ProbeState.StormStandby:
                return ("PROBE CORE IN STORM STANDBY", MissionTone.Pending);
            case ProbeState.Rebooting:
                return ("PROBE CORE REBOOTING", MissionTone.Pending);
            case ProbeState.Unpowered:
                return ("PROBE CORE UNPOWERED", MissionTone.Bad);
        }

        switch (reading.Drain)
        {
            case DrainKind.Empty:
                return ("PROBE BATTERIES EMPTY", MissionTone.Bad);
            case DrainKind.NoBattery:
                return ("PROBE CORE HAS NO BATTERY, IT LIVES ON ITS POWER SUPPLY", MissionTone.Pending);
        }
        // An infinite remaining time counts the same as no drain.
        // Forecast returns positive infinity when supply covers draw, and that value must not
        // reach Format.Duration.
        if (reading.Drain == DrainKind.None || double.IsPositiveInfinity(reading.RemainingSeconds))
        {
            return ("PROBE POWER NOT DRAINING", MissionTone.Good);
        }
        // With 36000 J stored and a 10 W net draw, RemainingSeconds is 3600 and that is what
        // gets formatted here.
        string line = $"PROBE POWER LASTS {Format.Duration(reading.RemainingSeconds)}";
        if (missionSeconds is not { } seconds)
        {
            return (line, MissionTone.Muted);
        }
        // Lasting exactly the trip length counts as enough.
        return reading.RemainingSeconds < seconds
            ? ($"{line} OF {Format.Duration(seconds)}", MissionTone.Bad)
            : (line, MissionTone.Good);
    }

    /// <summary>A supply's name.</summary>
    public static string SupplyName(SupplyKind kind) => kind switch
    {
        SupplyKind.Air => "AIR",
        SupplyKind.Scrubber => "CO2 SCRUBBER",
        SupplyKind.Water => "WATER",
        _ => "FOOD",
    };

    /// <summary>The one-line route summary both panels show next to the times.</summary>
    /// <remarks>
    /// Precedence is WayHome, then low orbit, then stop numbering, then plain arrival and trip.
    /// For body "moon" with Land arrival, stop 2 of 3 gives "MOON, LAND, STOP 2 OF 3", while a
    /// stop count of 1 gives "MOON, LAND, ONE WAY".
    /// </remarks>
    public static string Summary(in MissionRouteGoal goal, RouteArrival arrival, bool lowOrbit, int stopNumber = 0, int stopCount = 0)
    {
        // A null BodyId becomes an empty name, so the text still builds.
        // A missing body id prints as an empty name rather than throwing.
        string body = (goal.BodyId ?? "").ToUpperInvariant();
        // The way home ignores the trip kind, the low orbit flag and the arrival.
        if (goal.WayHome)
        {
            return "BACK TO " + body;
        }
        string trip = goal.Return ? "RETURN" : "ONE WAY";
        // Low orbit replaces the arrival word.
        if (lowOrbit)
        {
            return body + " LOW ORBIT, " + trip;
        }
        string kind;
        switch (arrival)
        {
            case RouteArrival.Flyby:
                kind = "FLYBY";
                break;
            case RouteArrival.Land:
                kind = "LAND";
                break;
            // Any arrival other than Flyby and Land reads as ORBIT.
            default:
                kind = "ORBIT";
                break;
        }
        // A numbered stop replaces the trip word, so a multi-stop line never says RETURN or
        // ONE WAY.
        if (stopCount > 1 && stopNumber > 0)
        {
            return body + ", " + kind + ", STOP " + stopNumber.ToString(CultureInfo.InvariantCulture) + " OF " + stopCount.ToString(CultureInfo.InvariantCulture);
        }
        return body + ", " + kind + ", " + trip;
    }

    private static MissionRow Readout(string key, double seconds)
        => new(MissionRowKind.Readout, key, Format.Duration(seconds), MissionTone.Muted);

    private static MissionRow Status(string text, MissionTone tone) => new(MissionRowKind.Status, text, "", tone);
}
