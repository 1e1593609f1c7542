/*
 * Reads a mission's step table and works out the next goal to aim at. In that table each Transfer
 * row opens a visit that runs up to the next Transfer, and the rows before the first Transfer
 * describe the start. NextGoal drives the work, calling FindHomeTrip, FindStartArrival and the
 * visit helpers over the same list without changing it, so any row list works. MissionKey bundles
 * a mission's identity for comparison, and MissionWrite carries one mission write. Hash and
 * CountDone give change-detection numbers over the table.
 */
using System;
using System.Collections.Generic;
using KSA;

namespace DeltaVMap.Mission;

/// <summary>Identity of a mission for change detection and banner redraws.</summary>
/// <remarks>
/// The mission's identity for <see cref="MissionRoutes.ShouldApply"/>: its
/// tree, its route inputs, and its Arrived and Completed states.
/// </remarks>
internal readonly record struct MissionKey(
    object Tree,
    MissionGoal Destination,
    string BodyId,
    RouteArrival Arrival,
    bool Return,
    bool Custom,
    bool Arrived,
    bool Completed,
    string ReturnBodyId = "",
    string LowOrbitBodyId = "",
    // A ride's table can change underneath an unchanged mission. Match only the
    // ground truth live life support reports: the count of arrivals done.
    int? StepsHash = null,
    int DoneSteps = 0,
    bool Edited = false);

/// <summary>One mission write, for diffing against what is already stored.</summary>
internal readonly record struct MissionWrite(
    MissionGoal Destination,
    string BodyId,
    RouteArrival Arrival,
    bool Return,
    double? CruiseSpeedC,
    double StaySeconds = 0);

/// <summary>
/// The rides a Mission tab table holds: each current leg with every place it touches, and the step
/// the vessel is performing. Pure data work, so it works from the game's live rows and from a saved
/// mission alike.
/// </summary>
internal static class MissionSteps
{
    /// <summary>
    /// The row of the trip that brings the vessel home, which only counts when the trip ends at the
    /// home body and the way out was made as a trip of its own, so nothing runs past it.
    /// </summary>
    public static int FindHomeTrip(
        IReadOnlyList<MissionStepView> steps, string returnId, string startId)
    {
        // Counts every Transfer and keeps the last one, since only the final trip can be the trip
        // home.
        int trips = 0;
        int last = -1;

        for (int i = 0; i < steps.Count; i++)
        {
            if (steps[i].Kind == MissionStepKind.Transfer)
            {
                trips++;
                last = i;
            }
        }

        if (last < 0 || !string.Equals(steps[last].BodyId, returnId, StringComparison.Ordinal))
        {
            return -1;
        }

        // Example: Flyby Earth, Transfer Mars, Land Mars, Transfer Earth, Land Earth with start
        // and return Earth has two trips, the last at row 3 on Earth, so 3 is returned. Flyby
        // Earth, Transfer Earth, Land Earth has one trip, and it is the way out itself, so -1 is
        // returned.
        return trips <= 1 && string.Equals(startId, returnId, StringComparison.Ordinal) ? -1 : last;
    }

    /// <summary>The next thing to aim at, judged from how far the vessel has come through the mission.</summary>
    public static MissionStepGoal NextGoal(
        IReadOnlyList<MissionStepView> steps, string startId, string returnId)
    {
        // visits is the first Transfer row, or Count when there is none, so rows below it are the
        // start block; startAt is the start body's own arrival in that block, or -1.
        int home = FindHomeTrip(steps, returnId, startId);
        int visits = FindVisitEnd(steps, -1);
        int startAt = FindStartArrival(steps, visits, startId, returnId);
        int total = startAt >= 0 ? 1 : 0;

        // The stop total shown to the player is the start arrival, when there is one, plus every
        // visit except the home trip, which is reported as WayHome rather than as a numbered stop.
        for (int row = visits; row < steps.Count; row = FindVisitEnd(steps, row))
        {
            if (row != home)
            {
                total++;
            }
        }

        int stop = 0;
        MissionStepGoal latest = default;

        if (startAt >= 0)
        {
            stop = 1;
            // A Land start row gives a surface stop and a Flyby a flyby; Return is set when the
            // very first trip is the home trip.
            RouteEnd endAtStart = steps[startAt].Kind == MissionStepKind.Land ? RouteEnd.Surface : RouteEnd.Flyby;
            latest = new MissionStepGoal(
                StepGoalKind.Stop, startId, endAtStart, visits == home, stop, total);

            // An unfinished start arrival is the goal; once it is done the visits below take over,
            // and since stop is already 1 their numbers follow it.
            if (!steps[startAt].Done)
            {
                return latest;
            }
        }
        else if (visits == home || visits == steps.Count)
        {
            // The start body is not in the plan at all, so the arrival at home teaches nothing.
            // What the ride says is that the departure stay is still recorded: aim at a low orbit
            // around the start body, and complete the mission by staying there. A ride that reads
            // empty, like a fresh epoch where nothing is recorded yet, gets no goal, because the
            // old selection is better than nothing there.
            for (int row = 0; row < visits; row++)
            {
                MissionStepView stay = steps[row];

                if (stay.Kind == MissionStepKind.Stay && !stay.Done
                    && string.Equals(stay.BodyId, startId, StringComparison.Ordinal))
                {
                    return new MissionStepGoal(
                        StepGoalKind.LowOrbit, startId, RouteEnd.Orbit,
                        ReturnsAfter(steps, row, home, returnId), 0, total);
                }
            }
        }

        // Returns the first visit that still has an undone arrival row. Example: Flyby Earth done,
        // Transfer Mars done, Orbit Mars open, Transfer Earth, Land Earth, with start and return
        // Earth: home is 3, the visit at row 1 ends at 3, so the result is Stop Mars, Orbit,
        // Return true, stop 2 of 2.
        for (int row = visits; row < steps.Count; row = FindVisitEnd(steps, row))
        {
            int end = FindVisitEnd(steps, row);

            if (row == home)
            {
                if (HasOpenArrival(steps, row, end))
                {
                    // An open home visit aims at an orbit around that body and carries no stop
                    // number.
                    return new MissionStepGoal(StepGoalKind.WayHome, steps[row].BodyId, RouteEnd.Orbit, false, 0, total);
                }

                continue;
            }

            stop++;
            // Return is set when the trip that ends this visit is the home trip.
            latest = new MissionStepGoal(
                StepGoalKind.Stop, steps[row].BodyId, EndOfVisit(steps, row, end), end == home, stop, total);

            if (HasOpenArrival(steps, row, end))
            {
                return latest;
            }
        }

        // Nothing left to aim at: back at home, or a departure stay the game books in place.
        if (steps.Count > 0)
        {
            MissionStepView last = steps[steps.Count - 1];

            // Only a finished landing on the return body as the very last row counts as completed;
            // otherwise the last visit passed is returned, or default when none was reached.
            if (last.Kind == MissionStepKind.Land && last.Done && string.Equals(last.BodyId, returnId, StringComparison.Ordinal))
            {
                return new MissionStepGoal(StepGoalKind.Completed, returnId, RouteEnd.Surface, false, 0, total);
            }
        }

        return latest;
    }

    /// <summary>
    /// The place the vessel started from, taken from the ride so a launch that changed partway
    /// keeps the way out: a surface start's first row is its own land, a departure's is a flyby.
    /// </summary>
    private static int FindStartArrival(
        IReadOnlyList<MissionStepView> steps, int firstTransfer, string startId, string returnId)
    {
        for (int row = 0; row < firstTransfer; row++)
        {
            MissionStepView view = steps[row];

            // The first Land or Flyby on the start body before any Transfer wins; Orbit and Stay
            // rows are not start arrivals.
            if ((view.Kind == MissionStepKind.Land || view.Kind == MissionStepKind.Flyby)
                && string.Equals(view.BodyId, startId, StringComparison.Ordinal))
            {
                // A land that is both the start and the way home with nothing travelled is the
                // nowhere-to-go mission: its ride holds no trip for another trip to target.
                if (view.Kind == MissionStepKind.Land
                    && firstTransfer == steps.Count
                    && row == steps.Count - 1
                    && string.Equals(view.BodyId, returnId, StringComparison.Ordinal))
                {
                    return -1;
                }

                return row;
            }
        }

        return -1;
    }

    /// <summary>The game's own change detector over the ride, to spot a changed epoch.</summary>
    public static int Hash(IReadOnlyList<MissionStepView> steps, bool edited)
    {
        // Mixes the row count, the edited flag and each row's kind and body but not Done, so
        // finishing rows leaves the hash unchanged; System.HashCode is seeded per process, so
        // values only compare within one run.
        var h = new HashCode();
        h.Add(steps.Count);
        h.Add(edited);

        for (int i = 0; i < steps.Count; i++)
        {
            h.Add(steps[i].Kind);
            h.Add(steps[i].BodyId, StringComparer.Ordinal);
        }

        return h.ToHashCode();
    }

    public static int CountDone(IReadOnlyList<MissionStepView> steps)
    {
        int done = 0;

        for (int i = 0; i < steps.Count; i++)
        {
            if (steps[i].Done)
            {
                done++;
            }
        }

        return done;
    }

    private static int FindVisitEnd(IReadOnlyList<MissionStepView> steps, int row)
    {
        // Scans from the row after the given one, so -1 finds the first Transfer and a Transfer
        // row finds the next one; the result is Count when none follows.
        int next = row + 1;

        while (next < steps.Count && steps[next].Kind != MissionStepKind.Transfer)
        {
            next++;
        }

        return next;
    }

    private static bool HasOpenArrival(IReadOnlyList<MissionStepView> steps, int from, int to)
    {
        for (int i = from; i < to; i++)
        {
            MissionStepView view = steps[i];

            // Only undone arrival kinds keep a visit open; an undone Transfer or Stay does not.
            if (!view.Done && (view.Kind == MissionStepKind.Land || view.Kind == MissionStepKind.AtmoEntry
                || view.Kind == MissionStepKind.Orbit || view.Kind == MissionStepKind.Flyby))
            {
                return true;
            }
        }

        return false;
    }

    private static RouteEnd EndOfVisit(IReadOnlyList<MissionStepView> steps, int transfer, int end)
    {
        bool flyby = false;

        // Any Land makes the visit end on the surface, even after a flyby; without one, a Flyby
        // gives a flyby, and a visit of orbits or stays reads as Orbit.
        for (int i = transfer + 1; i < end; i++)
        {
            if (steps[i].Kind == MissionStepKind.Land)
            {
                return RouteEnd.Surface;
            }

            flyby |= steps[i].Kind == MissionStepKind.Flyby;
        }

        return flyby ? RouteEnd.Flyby : RouteEnd.Orbit;
    }

    private static bool ReturnsAfter(IReadOnlyList<MissionStepView> steps, int index, int homeTrip, string returnId)
    {
        // Whichever comes first after the stay decides: the next Transfer means a return only if
        // it is the home trip, and the next Land only if it is on the return body; with neither,
        // false.
        for (int i = index + 1; i < steps.Count; i++)
        {
            if (steps[i].Kind == MissionStepKind.Transfer)
            {
                return i == homeTrip;
            }

            if (steps[i].Kind == MissionStepKind.Land)
            {
                return string.Equals(steps[i].BodyId, returnId, StringComparison.Ordinal);
            }
        }

        return false;
    }
}
