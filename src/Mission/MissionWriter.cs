/*
 * Checks whether a body can be a stock mission destination, and writes a chosen plan onto a
 * vehicle's mission. RefusalFor returns null when the target is acceptable and a message
 * otherwise. Write reuses or creates the part tree's mission. In the editor it sets the
 * destination fields directly, between a history sync and a SetMission step; in flight it goes
 * through MissionTransfer.Retarget. Both paths then copy arrival, trip, stay and cruise speed, and
 * any exception is logged and reported as false.
 */
using System;
using Brutal.Localization;
using KSA;
using DeltaVMap.Core;
using DeltaVMap.Model;

namespace DeltaVMap.Mission
{
    internal static class MissionWriter
    {
        internal static string? RefusalFor(Astronomical target, RouteEnd end, IParentBody? home)
        {
            // The home body is checked before its type, so it passes only with a low-orbit end.
            if (home != null && ReferenceEquals(target, home))
            {
                return end == RouteEnd.LowOrbit ? null : "A STOCK MISSION TO THE HOME BODY IS LOW ORBIT ONLY";
            }
            switch (target)
            {
                case Vehicle:
                    return "A VESSEL CANNOT BE A MISSION DESTINATION";
                case StellarBody:
                    // Only the top of the home body's parent chain is refused, so other stars
                    // pass, as does any star when there is no home.
                    return home != null && ReferenceEquals(target, RootOf(home)) ? "STOCK MISSIONS CANNOT TARGET THE HOME STAR" : null;
                case Celestial celestial:
                    if (celestial.Orbit == null) return "STOCK MISSIONS CANNOT TARGET THIS BODY";
                    if (!celestial.Orbit.IsBound()) return "STOCK MISSIONS CANNOT TARGET A BODY ON AN OPEN ORBIT";
                    return null;
                default:
                    return "STOCK MISSIONS CANNOT TARGET A BARYCENTER, PICK ONE OF ITS STARS";
            }
        }

        private static IParentBody RootOf(IParentBody body)
        {
            IParentBody current = body;
            while (current is IOrbiter o && o.Parent is { } parent) current = parent;
            return current;
        }

        internal static bool Write(in MissionHost host, in MissionWrite plan)
        {
            try
            {
                PartTree tree = host.Tree;
                if (host.InEditor)
                {
                    VehicleEditor.SyncHistoryBeforeEditFor(tree);
                    VehicleMissionPlan mission = tree.VehicleMission ?? new VehicleMissionPlan();
                    mission.Destination = plan.Destination == MissionGoal.LowOrbit
                        ? VehicleMissionDestination.LowOrbit : VehicleMissionDestination.Body;
                    mission.BodyId = plan.BodyId;
                    WritePlan(mission, in plan);
                    mission.Custom = false;
                    tree.VehicleMission = mission;
                    VehicleEditor.MarkHistoryStepFor(tree, EditorHistoryAction.SetMission);
                    tree.HasUnsavedChanges = true; // the SetMission step alone will not dirty the vehicle
                }
                else
                {
                    VehicleMissionPlan mission = tree.VehicleMission ?? new VehicleMissionPlan();
                    bool orbitOnly = plan.Destination == MissionGoal.LowOrbit;
                    // Low orbit retargets with an empty body id, and Destination is set after
                    // Retarget so it stays LowOrbit.
                    MissionTransfer.Retarget(mission, orbitOnly ? "" : plan.BodyId);
                    if (orbitOnly) mission.Destination = VehicleMissionDestination.LowOrbit;
                    WritePlan(mission, in plan);
                    tree.VehicleMission = mission;
                }
                return true;
            }
            catch (Exception e)
            {
                LogHelper.WarnOnce("mission-write", $"[DvMap] Mission write of '{plan.BodyId}' ({plan.Destination}, {(host.InEditor ? "editor" : "flight")}) failed: {e}");
                return false;
            }
        }

        private static void WritePlan(VehicleMissionPlan mission, in MissionWrite plan)
        {
            mission.Arrival = MissionReader.ToGame(plan.Arrival);
            mission.Trip = plan.Return ? VehicleMissionTrip.Return : VehicleMissionTrip.OneWay;
            mission.Stay = new UniverseTime(plan.StaySeconds);
            // If the plan has no cruise speed, the mission keeps its existing value.
            if (plan.CruiseSpeedC is double cruise) mission.CruiseSpeedC = cruise;
        }
    }
}
