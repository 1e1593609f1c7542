/*
 * Turns the game's vehicle mission on the controlled craft's part tree into a MissionSnapshot for
 * the map, and converts arrival kinds between the game's enum and the route enum. ResolveHost
 * finds the tree. Read builds the snapshot from it, and hands off to WithSteps when the mission
 * has steps and a home body. Start, home and return bodies come from the game's
 * VehicleMissionSteps lookups.
 */
using System;
using System.Collections.Generic;
using DeltaVMap.Core;
using KSA;

namespace DeltaVMap.Mission;

// The game's own mission, read-only. Nothing here writes state or changes
// the game's mission system.
internal readonly record struct MissionHost(PartTree Tree, Vehicle Vehicle, bool InEditor);

internal static class MissionReader
{
    // The tree of the controlled craft. A tree without a vehicle is the
    // editor's. Null when there is no craft, and then there is no mission.
    internal static MissionHost? ResolveHost()
    {
        var tree = ControlledCraft.ResolveTree(out var vehicle);
        return tree == null ? null : new MissionHost(tree, vehicle, vehicle == null);
    }

    /// <summary>
    /// Returns null when the tree has no mission, or when reading it throws; the exception is
    /// logged through WarnOnce under a fixed key and is not rethrown.
    /// </summary>
    // Null when there is nothing to read — a tree with no plan, or a failed read.
    internal static MissionSnapshot? Read(PartTree tree)
    {
        try
        {
            var mission = tree.VehicleMission;
            if (mission == null) return null;

            // Any destination other than LowOrbit or Body maps to None.
            var goal = mission.Destination switch
            {
                VehicleMissionDestination.LowOrbit => MissionGoal.LowOrbit,
                VehicleMissionDestination.Body => MissionGoal.Body,
                _ => MissionGoal.None
            };

            var home = VehicleMissionSteps.FindHome(mission);
            // A LowOrbit goal always uses Orbit as its arrival, whatever the mission's Arrival
            // says. A null BodyId becomes an empty string. The start id is the mission's start
            // body when it is non-empty, else the home id.
            var snapshot = new MissionSnapshot(
                goal,
                mission.BodyId ?? "",
                goal == MissionGoal.LowOrbit ? RouteArrival.Orbit : ToRoute(mission.Arrival),
                mission.Trip == VehicleMissionTrip.Return,
                mission.CruiseSpeedC,
                mission.Custom,
                Arrived: false,
                Returned: mission.ReturnedAt != null,
                ReturnBodyId: VehicleMissionSteps.FindReturn(mission)?.Id,
                LowOrbitBodyId: mission.Start?.Body is { Length: > 0 } body
                    ? body
                    : home?.Id,
                Edited: mission.Edited,
                StaySeconds: mission.Stay.Seconds());

            // The step list is the mission's own path; the goal fields are a
            // fallback for a mission that carries none.
            if (mission.Steps.Count > 0 && home != null)
                return WithSteps(in snapshot, mission, home);

            // Only reached without steps, so a step-based snapshot keeps Arrived false. A recorded
            // arrival counts only when the game rates the home's relation to the target body as
            // Orbit.
            var arrived = mission.ArrivedAt != null;
            if (arrived && home != null)
                arrived = VehicleMissionProgress.FindRelation(home, mission.BodyId ?? "") ==
                          VehicleMissionBodyRelation.Orbit;
            return snapshot with { Arrived = arrived };
        }
        catch (Exception ex)
        {
            LogHelper.WarnOnce("mission-read-plan", $"[DvMap] Mission read failed: {ex}");
            return null;
        }
    }

    // Start and return come out of the game's own resolution.
    private static MissionSnapshot WithSteps(in MissionSnapshot snapshot, VehicleMissionPlan mission, IParentBody home)
    {
        // The shared scratch list is emptied before filling and again in finally, so no views
        // carry over between calls even if reading a step throws.
        _steps.Clear();
        try
        {
            var steps = mission.Steps;
            for (var i = 0; i < steps.Count; i++)
            {
                var step = steps[i];
                _steps.Add(new MissionStepView(step.Kind, step.Body ?? "", step.DoneAt != null));
            }

            // Steps holds what NextGoal derives from the views and the resolved start and return
            // ids; the hash also takes Edited, so an edit alone changes it.
            return snapshot with
            {
                Steps = MissionSteps.NextGoal(_steps, VehicleMissionSteps.FindStartId(mission, home),
                    VehicleMissionSteps.FindReturnId(mission, home)),
                StepsHash = MissionSteps.Hash(_steps, mission.Edited),
                DoneSteps = MissionSteps.CountDone(_steps)
            };
        }
        finally
        {
            _steps.Clear();
        }
    }

    // The current system's home body; null before a world exists.
    internal static IParentBody? HomeBody() => Universe.CurrentSystem?.HomeBody;

    // Where the flight sets off: the mission's start body, else its home.
    // Without a mission, the system's home body. Null when the mission's home
    // does not resolve.
    internal static IParentBody? StartBody(PartTree? tree)
    {
        var mission = tree?.VehicleMission;
        if (mission == null) return HomeBody();
        var home = VehicleMissionSteps.FindHome(mission);
        if (home == null) return null;
        // A start id that does not resolve in the current system falls back to the home body.
        return VehicleMissionSteps.FindInSystem(VehicleMissionSteps.FindStartId(mission, home)) ?? home;
    }

    // Game id of the home body; null before a world exists.
    internal static string? HomeBodyId() => HomeBody()?.Id;

    /// <summary>
    /// Flyby and Land map across; any other arrival, Orbit included, becomes Orbit. ToGame below is
    /// the inverse.
    /// </summary>
    internal static RouteArrival ToRoute(VehicleMissionArrival arrival) => arrival switch
    {
        VehicleMissionArrival.Flyby => RouteArrival.Flyby,
        VehicleMissionArrival.Land => RouteArrival.Land,
        _ => RouteArrival.Orbit
    };

    internal static VehicleMissionArrival ToGame(RouteArrival arrival) => arrival switch
    {
        RouteArrival.Flyby => VehicleMissionArrival.Flyby,
        RouteArrival.Land => VehicleMissionArrival.Land,
        _ => VehicleMissionArrival.Orbit
    };

    // Step scratch; cleared in WithSteps. Not tick state.
    private static readonly List<MissionStepView> _steps = [];
}
