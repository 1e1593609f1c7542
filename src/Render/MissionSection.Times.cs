using System;
using System.Collections.Generic;
using DeltaVMap.Core;
using DeltaVMap.Mission;
using DeltaVMap.Route;
using Brutal.ImGuiApi;
using KSA;

namespace DeltaVMap.Render;

/// <summary>
/// The MISSION block of the route panel, between the route readout and the
/// FLY TO button: the read of the vessel's mission, one control to make the
/// route into it, and the not-written values.
/// </summary>
internal sealed partial class MissionSection
{
    // The stay is edited in days of exactly 24 hours.
    private const double SecondsPerDay = 86400d;

    // The step the cruise is rounded to for the timing key.
    private const double CruiseKeyStep = 1e-06;

    private const string StayTooltip =
        "How long the vessel stays at the destination. "
        + "A return waits at least for the next return window.";

    private const string SuppliesTooltip =
        "Air, water, food and CO2 scrubbers aboard now against the whole "
        + "mission time of this route from where the vessel is now, out, "
        + "stay and back, for the crew planned on each leg (the crew plan "
        + "of the vehicle editor, else the kittens seated). It uses the "
        + "stock life support forecast. The stock windows time a mission "
        + "in flight from its launch at the home body, so their figures can "
        + "differ.";

    private const string WriteTooltipBase =
        "Write this route into the vessel's mission: destination, arrival, "
        + "trip and stay, and the cruise speed of an interstellar route. With "
        + "the Life Support rule on, life support, the launch check and the "
        + "stock Transfer Planner plan with it.";

    private const string WriteTooltipEditor = " It is one undo step.";

    private const string WriteTooltipFlight =
        " In flight it replaces all of these at once, while the stock UPDATE "
        + "MISSION button changes only the destination. It also clears the "
        + "arrival the mission has recorded; stock records it again at once "
        + "if the vessel is already there.";

    private const string WriteTooltipHome =
        " The home body is the stock LOW ORBIT mission.";

    // Indexed by the editor (2) and the home body (1).
    private static readonly string[] WriteTooltips =
    {
        WriteTooltipBase + WriteTooltipFlight,
        WriteTooltipBase + WriteTooltipFlight + WriteTooltipHome,
        WriteTooltipBase + WriteTooltipEditor,
        WriteTooltipBase + WriteTooltipEditor + WriteTooltipHome
    };

    // Shown when the cruise is below the slowest one a mission plans.
    // Invariant format, so the decimal point stays a point on a comma locale.
    private static readonly string SlowCruiseText = FormattableString.Invariant(
        $"MISSION TIME AT {MissionRoutes.MinCruiseSpeedC} C, THE SLOWEST CRUISE A STOCK MISSION PLANS");

    private double _staySeconds = SecondsPerDay;

    // Seeds _staySeconds until it is edited, for each vessel afresh.
    private StaySeed? _staySeed;

    // The inputs the times were last computed for.
    private TimingKey? _timingKey;
    private MissionTimes _times = MissionTimes.Unknown;
    private readonly List<MissionRow> _rows = [];

    // The line below the readout and the key it was built for.
    private FooterKind _footerKind;

    // A write the button asked for, carried out by WriteRequestedMission.
    private (MissionHost Host, MissionWrite Plan)? _writeRequest;

    public bool HasTiming => _shown && _times.Status != MissionTimesStatus.Unknown;

    // One line below the readout.
    public bool HasFooterLine => _shown && _footerKind != FooterKind.None;

    /// <summary>
    /// Clears the stay seed but not the stay itself; the next Update reseeds it.
    /// </summary>
    public void Reset()
    {
        _options = null;
        _context = default;
        _staySeed = null;
        _timingKey = null;
        _times = MissionTimes.Unknown;
        _rows.Clear();
        _missionLineKey = null;
        _noteKey = null;
        MissionRouteRequested = false;
        _writeRequest = null;
        _request = null;
        OptionsChanged = false;
        ClearRoute();
    }

    // Carries out a write the button asked for, once.
    public bool WriteRequestedMission()
    {
        if (_writeRequest is not var (host, plan))
        {
            return false;
        }

        // Cleared before the write runs, so a write that throws is not tried again on the next
        // call.
        _writeRequest = null;
        return MissionWriter.Write(host, plan);
    }

    /// <summary>
    /// _interstellar and _cruiseC are left as they are, but ClearRoute hides the rows and the next
    /// UpdateRoute rewrites both.
    /// </summary>
    public void Update(
        RouteSummary? summary,
        RouteOptions? options,
        InterstellarSection? leg,
        in MissionContext context)
    {
        // These clear every frame, so a request made while drawing must be taken between the draw
        // and the next Update, or it is lost.
        // Last cycle's requests and flags are dropped before anything else. Options and context
        // are stored even for an empty route, so DrawNoRoute can still use the context.
        MissionRouteRequested = false;
        _writeRequest = null;
        _request = null;
        OptionsChanged = false;
        _options = options;
        _context = context;

        try
        {
            // Runs before the empty check, so a change of vessel reseeds the stay even while no
            // route is shown.
            SeedStay(context);

            // A null summary and an empty one both clear the route rows.
            if (summary is null || summary.IsEmpty)
            {
                ClearRoute();
                return;
            }

            // A non-empty summary is expected to come with options; a null one throws when read,
            // and the catch below clears the route.
            UpdateRoute(summary, options!, leg, context);
        }
        catch (Exception exception)
        {
            // Any failure hides the section for this frame instead of showing part of a route; the
            // warning is logged once per key.
            LogHelper.WarnOnce("mission-panel", $"[DvMap] Mission panel update failed: {exception}");
            ClearRoute();
        }
    }

    private void UpdateRoute(
        RouteSummary summary,
        RouteOptions options,
        InterstellarSection? leg,
        in MissionContext context)
    {
        _summary = summary;
        _shown = true;
        _interstellar = summary.Interstellar is not null;
        // A null interstellar part reads as not in transit.
        _inTransit = summary.Interstellar?.InTransit == true;
        _end = MissionRouteResolver.EndOf(summary.Target.Kind);
        // The cruise speed over the speed of light in m/s.
        // Dividing by the speed of light in metres per second gives a fraction of c; 29979245.8
        // m/s gives 0.1.
        _cruiseC = _interstellar && leg is not null
            ? leg.CurrentCruiseSpeed / RoutePanel.LightSpeed
            : double.NaN;

        bool isHome = context.Goal?.WayHome == true;
        // The route counts as the mission's only when goal, body, end and return trip match and
        // the cruise speed matches too.
        // The route counts as the mission only when its body, end and return box match the goal
        // and the cruise matches too.
        IsMissionRoute = MissionRoutes.IsMissionRoute(
            context.Goal, context.GoalEndOnMap, summary.Target.Body.Id,
            _end, options.ShowReturnTrip)
            && CruiseMatches(context.Mission);

        // The edits the timing reads, which is the write it would make, so a
        // turned return box shows at once rather than one frame late. A route
        // already on the mission reads it off the mission: the route is a
        // view of it then. The way home has no stay.
        RouteArrival arrival = MissionRoutes.ArrivalOf(_end);
        double stay = _staySeconds;
        if (IsMissionRoute && isHome)
        {
            // The way home is written with no stay, so a stay left from an edit must not count
            // here.
            stay = 0d;
        }
        else if (IsMissionRoute && context.Mission is { } mission)
        {
            // The mission's own arrival and stay win over the edits, since the edits are not what
            // it stores.
            arrival = mission.Arrival;
            stay = mission.StaySeconds;
        }

        // Rounded so that a tiny drift in the leg's speed does not rerun the timing each frame:
        // 0.12345678 c keys as 0.123457. NaN stays NaN, and the record's equality treats two NaNs
        // as equal, so no cruise keeps one key.
        double cruise = double.IsNaN(_cruiseC) ? double.NaN : Math.Round(_cruiseC / CruiseKeyStep) * CruiseKeyStep;
        var key = new TimingKey(summary, arrival, options.ShowReturnTrip, stay, cruise, _inTransit);

        // Rows are rebuilt only when an input changes; a new stay, arrival or return box gives a
        // new key.
        if (_timingKey != key)
        {
            _timingKey = key;
            // A leg already in transit is not timed.
            _times = _inTransit
                ? MissionTimes.Unknown
                : MissionTimingBridge.Compute(
                    summary.Origin.Body, summary.Target.Body, arrival, options.ShowReturnTrip, stay, cruise);
            MissionText.TimeRows(_times, _rows);
        }

        _offer = !IsMissionRoute && context.Host is { } offerHost ? PlannerHandoff.Offer(in offerHost, summary.Target.Body, _end) : null;
        UpdateFooter(context);
    }

    // Seeded from each new vessel's plan rather than from the last edit, so
    // unedited it reads what the write will store.
    private void SeedStay(in MissionContext context)
    {
        // The tree open is part of the seed.
        var seed = new StaySeed(
            context.Host?.Tree, context.Mission is not null,
            context.Mission?.StaySeconds ?? 0d);

        if (_staySeed == seed)
        {
            return;
        }

        _staySeed = seed;
        // With no mission the planned stay is read as NaN.
        _staySeconds = MissionRoutes.NormalizeStay(context.Mission?.StaySeconds ?? double.NaN);
    }

    /// <summary>
    /// _context and _options are kept, so DrawNoRoute still has the mission goal and host.
    /// </summary>
    private void ClearRoute()
    {
        _shown = false;
        _summary = null;
        IsMissionRoute = false;
        _footerKind = FooterKind.None;
        _footerKey = null;
        _offer = null;
    }

    // What the footer shows: the supplies check, the power of an uncrewed
    // vessel in flight, or nothing.
    private void UpdateFooter(in MissionContext context)
    {
        if (context.Host is not { } host)
        {
            SetFooter(FooterKind.None, default);
            return;
        }

        // A supplies reading takes the footer before the probe power line, so a vessel with one
        // never shows the other.
        if (MissionSupplyCheck.Read(in host, in _times) is { } supplies)
        {
            // Short is keyed as 1 or 0 and the mission seconds as 0, so the supplies and probe
            // shapes can share one key type; Kind keeps the two apart.
            var key = new FooterKey(
                FooterKind.Supplies, supplies.Short ? 1 : 0, (byte) supplies.Supply,
                Format.DurationKey(supplies.ShortBySeconds), 0,
                supplies.Zone, supplies.ZoneCount);
            // The text is rebuilt only when the key changes, which also happens when the footer
            // switches kind.
            if (_footerKey != key)
            {
                var lines = MissionText.SupplyLine(supplies);
                _footerText = lines.Text;
                _footerTone = lines.Tone;
                SetFooter(FooterKind.Supplies, key);
            }

            return;
        }

        // Only an uncrewed vessel in flight gets the power line.
        // The probe power line is shown in flight only, for an uncrewed vessel with a power reading.
        if (!host.InEditor && host.Vehicle is { } vehicle && IsUncrewed(vehicle)
            && ProbePower.Read(vehicle) is { State: not ProbeState.None } power)
        {
            // The whole mission time, when it is planned.
            double? missionSeconds = _times.Status == MissionTimesStatus.Planned ? _times.TotalSeconds : null;
            // With no planned mission time long.MaxValue stands for it in the key, so a plan
            // appearing or going rebuilds the line.
            // The remaining time enters through Format.DurationKey, so rebuilds follow that key rather
            // than the raw seconds.
            var key = new FooterKey(FooterKind.Probe, (byte) power.State, (byte) power.Drain,
                Format.DurationKey(power.RemainingSeconds), missionSeconds is { } set ? Format.DurationKey(set) : long.MaxValue,
                0, 0);
            // The text is rebuilt only when the key changes.
            if (_footerKey != key)
            {
                var lines = MissionText.ProbeLine(power, missionSeconds);
                _footerText = lines.Text;
                _footerTone = lines.Tone;
                SetFooter(FooterKind.Probe, key);
            }

            return;
        }

        SetFooter(FooterKind.None, default);
    }

    private void SetFooter(FooterKind kind, FooterKey key)
    {
        _footerKind = kind;
        // A None footer keeps no key, so the next footer of any kind builds its text afresh.
        _footerKey = kind == FooterKind.None ? null : key;
    }

    private void DrawBodyRows(RouteSummary summary, RouteOptions options)
    {
        ImGui.Separator();
        ConsoleWidgets.RegionHeader("MISSION");

        // A matching route shows the positive mission line. If it does not match, the button
        // appears when the goal is on the map; otherwise the note appears.
        if (_context.Goal is { } goal)
        {
            if (IsMissionRoute)
            {
                ConsoleUi.StatusText(MissionLine(goal), StatusTone.Positive);
            }
            else if (_context.GoalOnMap)
            {
                DrawMissionRouteButton();
            }
            else
            {
                ConsoleUi.StatusText(NoteText(goal), StatusTone.Muted);
            }
        }

        if (_interstellar)
        {
            // The checkbox writes straight into options.ShowReturnTrip through the ref.
            // Writes straight into the shared options; OptionsChanged tells the caller, and the
            // next Update reads it into the timing key.
            if (ConsoleUi.CheckboxRow("RETURN TRIP", "DvmMissionReturn", ref options.ShowReturnTrip))
            {
                OptionsChanged = true;
            }
            ConsoleWidgets.ItemTooltip(ReturnTooltip);
        }

        // The one value the route does not drive: a moved stay reruns the
        // times.
        if (!IsMissionRoute && _end != RouteEnd.Flyby)
        {
            DrawStayRow();
        }

        // A cruise below the floor cannot be a stock mission.
        // A NaN cruise compares false, so the note needs an interstellar leg with a cruise.
        if (_interstellar && !_inTransit && _cruiseC < MissionRoutes.MinCruiseSpeedC)
        {
            ConsoleUi.StatusText(SlowCruiseText, StatusTone.Muted);
        }

        DrawRows();
        DrawWriteRow(summary, options);
        DrawHandoffRows(summary, options);
    }

    private void DrawStayRow()
    {
        ConsoleWidgets.BeginRow("STAY AT DESTINATION");
        // Shown in days: 129600 s reads as 1.5 d.
        double days = _staySeconds / SecondsPerDay;
        ImGui.SetNextItemWidth(-1);
        // A step of 0 leaves the field without +/- buttons.
        bool edited = ImGui.InputDouble("##DvmStay", ref days, 0d, 0d, "%.1f d");
        ConsoleWidgets.ItemTooltip(StayTooltip);
        ConsoleWidgets.EndRow();

        // NaN and infinite entries are ignored and a negative one is kept at 0: -3 d stores 0 s.
        if (edited && double.IsFinite(days))
        {
            _staySeconds = Math.Max(0d, days) * SecondsPerDay;
        }
    }

    private void DrawRows()
    {
        foreach (var row in _rows)
        {
            if (row.Kind == MissionRowKind.Readout)
            {
                ConsoleWidgets.Readout(row.Key, row.Value);
            }
            else
            {
                ConsoleUi.StatusText(row.Key, ToneOf(row.Tone));
            }
        }
    }

    private void DrawWriteRow(RouteSummary summary, RouteOptions options)
    {
        // A route already on the mission has nothing left to write.
        if (IsMissionRoute || _context.Host is not { } host)
        {
            return;
        }

        var body = summary.Target.Body;
        var home = MissionReader.HomeBody();

        // A destination the mission cannot take says why instead of offering
        // the write.
        if (MissionWriter.RefusalFor(body, _end, home) is { } refusal)
        {
            ConsoleUi.StatusText(refusal, StatusTone.Muted);
            return;
        }

        if (ConsoleWidgets.Button("SET AS MISSION"))
        {
            // Held until WriteRequestedMission carries it out.
            _writeRequest = (host, MissionRoutes.PlanFor(
                body.Id, home?.Id, _end, options.ShowReturnTrip, _interstellar, _staySeconds, _cruiseC));
        }

        // With no home body read, body == home is false and the plain tooltip shows.
        ConsoleWidgets.ItemTooltip(WriteTooltip(host.InEditor, body == home));
    }

    // The tooltip for where the write happens: in the editor or in flight,
    // and to the home body or not.
    private static string WriteTooltip(bool inEditor, bool isHome)
    {
        // Flight 0, flight to home 1, editor 2, editor to home 3, the order of WriteTooltips.
        return WriteTooltips[(inEditor ? 2 : 0) + (isHome ? 1 : 0)];
    }

    public void DrawFooterLine()
    {
        if (!HasFooterLine)
        {
            return;
        }

        // The font is pushed before the coloured text and popped after it, so the tooltip attaches
        // to that text item.
        ConsoleStyle.PushValueFont();
        switch (_footerTone)
        {
            case MissionTone.Positive:
                ImGui.TextColored(ConsoleStyle.Positive, _footerText);
                break;
            case MissionTone.Pending:
                ImGui.TextColored(ConsoleStyle.Pending, _footerText);
                break;
            case MissionTone.Danger:
                ImGui.TextColored(ConsoleStyle.Danger, _footerText);
                break;
            default:
                // Any tone other than the three listed is drawn muted.
                // Any other tone draws muted, as ToneOf maps it.
                ImGui.TextColored(ConsoleStyle.TextMuted, _footerText);
                break;
        }

        ConsoleStyle.PopFont();
        // Only two kinds reach this line, since None returns above.
        ConsoleWidgets.ItemTooltip(_footerKind == FooterKind.Supplies ? SuppliesTooltip : ProbeTooltip);
    }

    private static StatusTone ToneOf(MissionTone tone) => tone switch
    {
        MissionTone.Positive => StatusTone.Positive,
        MissionTone.Pending => StatusTone.Pending,
        MissionTone.Danger => StatusTone.Danger,
        _ => StatusTone.Muted,
    };

    private enum FooterKind : byte
    {
        None,
        Supplies,
        Probe,
    }

    // Every input the mission times are computed from.
    private readonly record struct TimingKey(
        RouteSummary Summary,
        RouteArrival Arrival,
        bool ReturnTrip,
        double StaySeconds,
        double CruiseSpeedC,
        bool InTransit);

    // What seeds the stay: the vessel's tree and its planned stay.
    private readonly record struct StaySeed(object? Tree, bool HasPlan, double PlanStaySeconds);

    // The footer line in two shapes that share one key: the supplies check
    // and the probe power reading.
    private readonly record struct FooterKey(
        FooterKind Kind,
        int State,
        int Detail,
        long Seconds,
        long MissionSeconds,
        int Zone,
        int ZoneCount);
}
