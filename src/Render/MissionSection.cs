/*
 * Builds and draws the mission rows of the route panel. Update runs once per cycle with the route
 * summary, options, interstellar leg and mission context. It caches whether the route matches the
 * vessel's mission, what the planner handoff offers, and the probe power line. The draw methods
 * only read those fields. A button press just records a request, which the caller later runs with
 * RunRequestedHandoff or reads through MissionRouteRequested and OptionsChanged. Update clears
 * these, so the caller must read them between a draw and the next Update. Failures are logged once
 * and hide the rows instead of propagating.
 */
using System;
using Brutal.ImGuiApi;
using KSA;
using DeltaVMap.Core;
using DeltaVMap.Mission;
using DeltaVMap.Route;
using Astro = KSA.Astronomical;

namespace DeltaVMap.Render;

// The stock mission planner rows of the route panel.
internal sealed partial class MissionSection
{
    internal const bool ShowProbePower = true;

    internal const bool ShowStockEstimate = true;

    // Relative tolerance within which the route's cruise speed counts as the mission's.
    // The relative difference at which two cruise speeds still match.
    private const double CruiseMatchTolerance = 0.000001;

    /// <summary>
    /// Set by Update; DrawBodyRows reads ShowReturnTrip from it and writes the checkbox back into
    /// it.
    /// </summary>
    private RouteOptions? _options;
    private RouteSummary? _summary;
    private MissionContext _context;
    /// <summary>
    /// True only after UpdateRoute; it gates DrawBody and HasFooterLine, and ClearRoute resets it.
    /// </summary>
    // Whether a route is shown.
    private bool _shown;
    private bool _interstellar;
    private bool _inTransit;
    private RouteEnd _end;
    /// <summary>
    /// Null when the route already is the mission route or there is no host, which leaves only the
    /// planner button.
    /// </summary>
    private HandoffOffer? _offer;

    // The cruise speed of the interstellar leg as a fraction of c.
    /// <summary>
    /// NaN means no interstellar cruise; it stays NaN when no leg is given.
    /// </summary>
    private double _cruiseC = double.NaN;

    // The footer line below the mission rows, rebuilt only when its key changes.
    private FooterKey? _footerKey;
    private string _footerText = "";
    private MissionTone _footerTone;


    /// <summary>
    /// Any change in goal, arrival, low orbit flag or stop position rebuilds the mission line.
    /// </summary>
    // What the mission line above the readout is built from.
    private readonly record struct MissionLineKey(
        MissionRouteGoal Goal,
        RouteArrival Arrival,
        bool LowOrbit,
        int StopNumber,
        int StopCount);

    // The mission row and its note are cached and rebuilt only when their keys change.
    // The line above the readout, rebuilt only when its key changes.
    private MissionLineKey? _missionLineKey;
    private string _missionLine = "";
    /// <summary>
    /// Null forces the next NoteText call to rebuild; Reset sets it back to null.
    /// </summary>
    private (string BodyId, bool Known)? _noteKey;
    private string _noteText = "";

    private const string MissionRouteTooltip =
        "Select the route of this vessel's mission: its next stop, its arrival and its trip.";

    private const string ReturnTooltip =
        "Counts the trip home in the mission time, and plans one when the route goes to the Mission Planner. " +
        "The delta-v of an interstellar route stays one way.";

    private const string ProbeTooltip =
        "A snapshot of the power balance now: the charge stored aboard over the draw minus the supply. " +
        "Sunlight, attitude and the loads switched on change it. Every battery aboard counts.";

    private const string EditedText = "THE PLAN WAS EDITED IN THE MISSION PLANNER, CHANGE IT THERE";

    private const string ReplaceTooltipBase =
        "Write this route as the vessel's quick plan in the stock Mission Planner and open it: " +
        "destination, arrival and trip, and the cruise speed of an interstellar route. It replaces the steps of the plan.";

    private const string AddTooltipBase =
        "Add the body of this route as a stop before the trip home of the vessel's mission plan and open the " +
        "stock Mission Planner. The other steps of the plan stay as they are.";

    private const string EditorTooltip = " It is one undo step.";
    private const string FlightTooltip = " In flight there is no undo.";

    private const string FromHereTooltip = " The plan starts where the vessel is now.";

    private const string LowOrbitTooltip = " The start body of the plan is the stock LOW ORBIT mission.";

    private const string PlannerTooltip = "Open or close the stock Mission Planner of this vessel.";

    /// <summary>
    /// Built once, when the type is first used; WriteTooltipIndex picks one of them per draw.
    /// </summary>
    private static readonly string[] ReplaceTooltips = BuildTooltips(ReplaceTooltipBase);
    private static readonly string[] AddTooltips = BuildTooltips(AddTooltipBase);

    // One tooltip for each of the eight combinations of editor or flight, starting
    // where the vessel is or not, and a low orbit destination or not.
    private static string[] BuildTooltips(string text)
    {
        string[] tooltips = new string[8];

        for (int i = 0; i < tooltips.Length; i++)
        {
            // The bits mirror WriteTooltipIndex; for example i = 5 means editor, not from here,
            // low orbit, giving the base text, LowOrbitTooltip, then EditorTooltip.
            bool inEditor = (i & 4) != 0;
            bool fromHere = (i & 2) != 0;
            bool lowOrbit = (i & 1) != 0;
            tooltips[i] = text
                        + (fromHere ? FromHereTooltip : "")
                        + (lowOrbit ? LowOrbitTooltip : "")
                        + (inEditor ? EditorTooltip : FlightTooltip);
        }
        return tooltips;
    }

    /// <summary>
    /// Set when the return trip checkbox changes, so the caller can react; each Update and Reset
    /// clears it.
    /// </summary>
    // The return trip box was checked or unchecked.
    public bool OptionsChanged { get; private set; }

    // The MISSION ROUTE button was pressed this frame.
    public bool MissionRouteRequested { get; private set; }
    /// <summary>
    /// The last button pressed in a draw overwrites any earlier request.
    /// </summary>
    private HandoffRequest? _request;

    // A route is shown, and it is the vessel's mission.
    public bool IsMissionRoute { get; private set; }

    // Runs the handoff the last draw requested, once per request.
    public bool RunRequestedHandoff()
    {
        if (_request is not { } request)
        {
            return false;
        }

        // Cleared before running, so a failed or throwing handoff is not repeated on the next
        // call.
        _request = null;
        return PlannerHandoff.Run(in request);
    }

    // An interstellar route only matches the mission when it cruises at the mission's speed.
    // The cruise the edit reads against the mission: it matches with no
    // interstellar route, a leg in transit, no mission, or no cruise on
    // either side.
    private bool CruiseMatches(MissionSnapshot? mission)
    {
        // A route that is not interstellar, a leg already in transit, or no mission snapshot
        // leaves the cruise out of the match.
        if (!_interstellar || _inTransit || mission is not { } snapshot)
        {
            return true;
        }

        // An unknown speed on either side does not block the match.
        if (double.IsNaN(_cruiseC) || double.IsNaN(snapshot.CruiseSpeedC))
        {
            return true;
        }

        // Both speeds are clamped to the same range first, so values beyond a bound compare as the
        // bound: a route at 0.0005 and a mission at 0.001 both become 0.001 and match. The
        // tolerance is relative; at 0.5 c the difference may be up to 0.0000005.
        // Both clamped to the range a mission plans, then compared to a
        // relative tolerance.
        double route = Math.Clamp(_cruiseC, MissionRoutes.MinCruiseSpeedC, MissionRoutes.MaxCruiseSpeedC);
        double missionCruise = Math.Clamp(snapshot.CruiseSpeedC, MissionRoutes.MinCruiseSpeedC, MissionRoutes.MaxCruiseSpeedC);
        // The tolerance scales with the mission's speed: at 0.5 c two cruises match within 5e-7 c.
        return Math.Abs(route - missionCruise) <= CruiseMatchTolerance * missionCruise;
    }

    /// <summary>
    /// A vessel counts as uncrewed when no seat has a non-zero kitten hash; a vessel with no seats
    /// counts as uncrewed.
    /// </summary>
    private static bool IsUncrewed(Vehicle vehicle)
    {
        // Any seat with a kitten makes the vessel crewed; a vessel with no seats counts as
        // uncrewed.
        foreach (IVASeat seat in vehicle.Crew)
        {
            if (seat.AssignedKittenHash != KeyHash.Zero)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// When there is no route, this shows the mission route button if the goal lies on the map, the
    /// note otherwise, and the planner button when there is a host.
    /// </summary>
    public void DrawNoRoute()
    {
        try
        {
            if (_context.Goal is { } goal)
            {
                if (_context.GoalOnMap)
                {
                    // The mission block is what a route into the mission comes from,
                    // so its button proposes the route.
                    DrawMissionRouteButton();
                }
                else
                {
                    // No route can reach the destination.
                    ConsoleUi.StatusText(NoteText(in goal), StatusTone.Muted);
                }
            }

            if (_context.Host is not null)
            {
                DrawPlannerButton();
            }
        }
        catch (Exception ex)
        {
            // Isolated like the route: stock readouts and the fly button below
            // keep drawing.
            LogHelper.WarnOnce("mission-panel-draw-none", $"[DvMap] Mission panel draw without a route failed: {ex}");
        }
    }

    public void DrawBody()
    {
        // Nothing is drawn until an Update has shown a non-empty route.
        // Update leaves _summary and _options set whenever _shown is true; the checks cover draws
        // before the first Update.
        if (!_shown || _summary is null || _options is null)
        {
            return;
        }

        try
        {
            DrawBodyRows(_summary, _options);
        }
        catch (Exception ex)
        {
            // Isolated: the fly button below still draws.
            LogHelper.WarnOnce("mission-panel-draw", $"[DvMap] Mission panel draw failed: {ex}");
        }
    }

    // Asks the route panel to mark the route of the mission.
    private void DrawMissionRouteButton()
    {
        if (ConsoleWidgets.Button("MISSION ROUTE".AsSpan()))
        {
            MissionRouteRequested = true;
        }

        ConsoleWidgets.ItemTooltip(MissionRouteTooltip.AsSpan());
    }

    private void DrawHandoffRows(RouteSummary summary, RouteOptions options)
    {
        if (_context.Host is not { } host)
        {
            return;
        }

        if (_offer is { } offer)
        {
            // A general refusal takes precedence. With neither action allowed, the edited plan
            // message shows instead.
            if (offer.Refusal is { } refusal)
            {
                ConsoleUi.StatusText(refusal, StatusTone.Muted);
            }
            else if (!offer.CanReplace && !offer.CanAddStop)
            {
                ConsoleUi.StatusText(EditedText, StatusTone.Muted);
            }
            else
            {
                Astro target = summary.Target.Body;

                if (offer.CanReplace)
                {
                    if (offer.ReplaceRefusal is { } replaceRefusal)
                    {
                        ConsoleUi.StatusText(replaceRefusal, StatusTone.Muted);
                    }
                    else
                    {
                        // The plan is rebuilt on every draw from the offer's start and home, the
                        // route end, the return trip option and the cruise speed.
                        MissionWrite replacePlan = MissionRoutes.PlanFor(target.Id, offer.StartId, offer.HomeId, _end,
                            options.ShowReturnTrip, _interstellar, _cruiseC);
                        int tooltip = WriteTooltipIndex(offer.InEditor, offer.FromHere,
                            replacePlan.Destination == MissionGoal.LowOrbit);
                        if (ConsoleWidgets.Button("REPLACE MISSION".AsSpan()))
                        {
                            _request = new HandoffRequest(HandoffAction.Replace, host, replacePlan, offer.FromHere);
                        }

                        ConsoleWidgets.ItemTooltip(ReplaceTooltips[tooltip].AsSpan());
                    }
                }

                if (offer.CanAddStop)
                {
                    if (ConsoleWidgets.Button("ADD AS STOP".AsSpan()))
                    {
                        _request = new HandoffRequest(HandoffAction.AddStop, host,
                            MissionRoutes.StopFor(target.Id, _end), offer.FromHere);
                    }

                    // The add stop tooltip never uses the low orbit text, so only even indexes of
                    // AddTooltips are picked.
                    ConsoleWidgets.ItemTooltip(
                        AddTooltips[WriteTooltipIndex(offer.InEditor, offer.FromHere, lowOrbit: false)].AsSpan());
                }
            }
        }

        DrawPlannerButton();
    }

    private void DrawPlannerButton()
    {
        if (_context.Host is not { } host)
        {
            return;
        }

        // The button toggles the planner open and closed.
        if (ConsoleWidgets.Button((PlannerHandoff.PlannerOpen()
            ? "CLOSE MISSION PLANNER" : "OPEN MISSION PLANNER").AsSpan()))
        {
            _request = new HandoffRequest(HandoffAction.TogglePlanner, host, default, false);
        }

        ConsoleWidgets.ItemTooltip(PlannerTooltip.AsSpan());
    }

    /// <summary>
    /// For example flight, from here and low orbit gives 0 + 2 + 1 = 3, the BuildTooltips entry
    /// with both extra texts and the flight text.
    /// </summary>
    private static int WriteTooltipIndex(bool inEditor, bool fromHere, bool lowOrbit)
        => (inEditor ? 4 : 0) + (fromHere ? 2 : 0) + (lowOrbit ? 1 : 0);

    // The line above the readout when the route is the vessel's own mission.
    private string MissionLine(in MissionRouteGoal goal)
    {
        MissionStepGoal? step = _context.Mission?.Steps;

        // Without a step, the arrival comes from the mission snapshot. With a step, or with no
        // mission, it comes from the goal's end.
        RouteArrival arrival = step is null && _context.Mission is { } mission
            ? mission.Arrival
            : MissionRoutes.ArrivalOf(goal.End);
        // Low orbit is true for a low orbit step or, without a step, for a low orbit destination.
        bool lowOrbit = step?.Kind == StepGoalKind.LowOrbit
            || (step is null && _context.Mission?.Destination == MissionGoal.LowOrbit);

        // Stop number and count are 0 when the mission has no step goal.
        MissionLineKey key = new(goal, arrival, lowOrbit, step?.StopNumber ?? 0, step?.StopCount ?? 0);
        if (_missionLineKey != key)
        {
            _missionLineKey = key;
            _missionLine = $"THE VESSEL'S MISSION: {MissionText.Summary(in goal, arrival, lowOrbit,
                key.StopNumber, key.StopCount)}";
        }

        return _missionLine;
    }

    private string NoteText(in MissionRouteGoal goal)
    {
        // A null body id keys and shows as an empty name.
        (string BodyId, bool Known) key = (goal.BodyId ?? "", _context.GoalBodyKnown);
        if (_noteKey != key)
        {
            _noteKey = key;
            string body = key.BodyId.ToUpperInvariant();
            // A known body means it is in this system but the map has no route to it; otherwise
            // the body is outside the system.
            _noteText = key.Known
                ? $"THE MAP HAS NO ROUTE TO THE MISSION BODY {body}"
                : $"THE MISSION GOES TO {body}, WHICH IS NOT IN THIS SYSTEM";
        }

        return _noteText;
    }
}
