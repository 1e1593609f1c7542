/*
 * Turns probe power figures and mission goals into display text, and passes a picked destination
 * into the vessel's mission plan. PowerMath.Forecast yields a drain kind and the seconds left,
 * which make up a ProbeReading that MissionText.ProbeLine words. PlannerHandoff.Offer inspects the
 * host's plan and vessel to build a HandoffOffer with refusal texts and the actions allowed. A
 * HandoffRequest then goes through Run, which writes the plan between BeginEdit and EndEdit and
 * opens the planner window only when the write succeeded. Every planner window call is wrapped so
 * its exceptions are logged through WarnOnce and swallowed.
 */
using System;
using System.Globalization;
using DeltaVMap.Core;
using KSA;

namespace DeltaVMap.Mission
{
    /// <summary>
    /// Refusal and ReplaceRefusal hold the text to show, or null when there is no objection.
    /// StartId and HomeId are null when the matching body is unknown.
    /// </summary>
    internal readonly record struct HandoffOffer(string Refusal, string ReplaceRefusal, bool CanReplace, bool CanAddStop, bool FromHere, bool InEditor, string StartId, string HomeId);

    internal readonly record struct HandoffRequest(HandoffAction Action, MissionHost Host, MissionWrite Plan, bool FromHere);

    internal static class PlannerHandoff
    {
        private const string LeavingText = "THE VESSEL IS LEAVING THIS BODY, PLAN FROM HERE ONCE IT IS AROUND THE NEXT ONE";
        private const string NotInOrbitText = "THE VESSEL'S ORBIT DIPS INTO THE AIR OR THE GROUND, PLAN FROM HERE ONCE IT IS IN A STABLE ORBIT OR LANDED";

        /// <summary>
        /// Returns null when the target is acceptable. The type checks run in order and the first
        /// match decides. A star is refused only when it is the top of home's parent chain, so with
        /// no home any star passes. Any target that is not a Vehicle, StellarBody or Celestial gets
        /// the barycenter text.
        /// </summary>
        internal static string RefusalFor(Astronomical target, IParentBody home)
        {
            if (target is Vehicle)
            {
                return "A VESSEL CANNOT BE A MISSION DESTINATION";
            }
            if (target is StellarBody)
            {
                if (home == null || !ReferenceEquals(target, RootOf(home)))
                {
                    return null;
                }
                return "STOCK MISSIONS CANNOT TARGET THE HOME STAR";
            }
            if (target is Celestial celestial)
            {
                if (celestial.Orbit == null)
                {
                    return "STOCK MISSIONS CANNOT TARGET THIS BODY";
                }
                if (!celestial.Orbit.IsBound())
                {
                    return "STOCK MISSIONS CANNOT TARGET A BODY ON AN OPEN ORBIT";
                }
                return null;
            }
            return "STOCK MISSIONS CANNOT TARGET A BARYCENTER, PICK ONE OF ITS STARS";
        }

        /// <summary>
        /// Reduces the bodies to four reference checks for PlannerHandoffRules. A null start counts
        /// as starting from home.
        /// </summary>
        internal static string ReplaceRefusalFor(Astronomical target, RouteEnd end, IParentBody start, VehicleMissionStartSituation situation, IParentBody home)
        {
            return PlannerHandoffRules.ReplaceRefusal(
                home != null && ReferenceEquals(target, home),
                start == null || ReferenceEquals(start, home),
                start != null && ReferenceEquals(target, start),
                situation == VehicleMissionStartSituation.Landed,
                end);
        }

        /// <summary>
        /// Climbs Parent links while the body is an orbiter with a non-null parent. For moon, then
        /// planet, then star, it returns the star.
        /// </summary>
        private static IParentBody RootOf(IParentBody body)
        {
            while (body is IOrbiter { Parent: { } parent })
            {
                body = parent;
            }
            return body;
        }

        /// <summary>
        /// Either reads the live vessel, when planning from here, or reads the plan's stored start.
        /// A vessel that is leaving or not in a stable orbit yields a refusal before any target
        /// check runs.
        /// </summary>
        internal static HandoffOffer Offer(in MissionHost host, Astronomical target, RouteEnd end)
        {
            VehicleMissionPlan plan = host.Tree.VehicleMission;
            bool hasPlan = plan != null;
            bool edited = plan != null && plan.Edited;
            VehicleMissionStart existing = plan?.Start;
            bool atLaunch = existing == null || existing.Situation == VehicleMissionStartSituation.Launch;
            // The first argument is true in flight, which is the inverse of InEditor.
            bool fromHere = PlannerHandoffRules.StartsFromHere(!host.InEditor, hasPlan, atLaunch, edited);

            IParentBody startBody;
            VehicleMissionStartSituation situation;
            if (fromHere)
            {
                Vehicle vehicle = host.Vehicle;
                if (vehicle == null)
                {
                    // Early refusals leave both actions off and both ids null, but still report
                    // FromHere as true.
                    return new HandoffOffer("NO VESSEL TO PLAN FROM", null, false, false, true, host.InEditor, null, null);
                }
                VehicleMissionFix fix = VehicleMissionStarts.ReadFix(vehicle, Universe.GetElapsedTime());
                VehicleMissionSnapshot snapshot = VehicleMissionStarts.Classify(ref fix);
                string refusal;
                switch (snapshot.Status)
                {
                    case VehicleMissionSnapshotStatus.Leaving:
                        refusal = LeavingText;
                        break;
                    case VehicleMissionSnapshotStatus.NotInOrbit:
                        refusal = NotInOrbitText;
                        break;
                    default:
                        refusal = null;
                        break;
                }
                if (refusal != null)
                {
                    return new HandoffOffer(refusal, null, false, false, true, host.InEditor, null, null);
                }
                startBody = fix.Body;
                situation = snapshot.Situation;
            }
            else
            {
                startBody = MissionReader.StartBody(host.Tree);
                // With no plan or no start, this falls back to the enum's default value.
                situation = (plan?.Start?.Situation).GetValueOrDefault();
            }

            // Home comes from the plan when one exists, and from MissionReader otherwise.
            IParentBody home = plan != null ? VehicleMissionSteps.FindHome(plan) : MissionReader.HomeBody();
            // A plan counts as having content when it has steps, is marked custom, or has a
            // destination set. Only such a plan is offered the add-stop action.
            bool hasContent = plan != null && (plan.Steps.Count > 0 || plan.Custom || plan.Destination != VehicleMissionDestination.None);
            return new HandoffOffer(
                RefusalFor(target, home),
                ReplaceRefusalFor(target, end, startBody, situation, home),
                PlannerHandoffRules.CanReplace(hasPlan, edited),
                PlannerHandoffRules.CanAddStop(hasPlan, hasContent),
                fromHere,
                host.InEditor,
                startBody != null ? startBody.Id : null,
                home != null ? home.Id : null);
        }

        /// <summary>
        /// Returns true only when the plan was written. A toggle always returns false even though
        /// the window changed, and the planner is opened only after a successful write.
        /// </summary>
        internal static bool Run(in HandoffRequest request)
        {
            if (request.Action == HandoffAction.TogglePlanner)
            {
                TogglePlanner();
                return false;
            }
            bool written = Write(in request);
            if (written)
            {
                OpenPlanner();
            }
            return written;
        }

        /// <summary>
        /// A missing plan is replaced by a new one. The vessel fix is read again at the current
        /// time rather than reusing what Offer saw, and the write is dropped unless the status is
        /// Ok. Every check runs before BeginEdit, so early returns need no EndEdit.
        /// </summary>
        internal static bool Write(in HandoffRequest request)
        {
            PartTree tree = request.Host.Tree;
            // Set only after BeginEdit returns, so finally calls EndEdit exactly when an edit was
            // opened.
            bool editing = false;
            try
            {
                VehicleMissionPlan plan = tree.VehicleMission ?? new VehicleMissionPlan();
                IParentBody home = VehicleMissionSteps.FindHome(plan);
                if (home == null)
                {
                    return false;
                }
                VehicleMissionStart start = null;
                if (request.FromHere)
                {
                    Vehicle vehicle = request.Host.Vehicle;
                    if (vehicle == null)
                    {
                        return false;
                    }
                    VehicleMissionFix fix = VehicleMissionStarts.ReadFix(vehicle, Universe.GetElapsedTime());
                    VehicleMissionSnapshot snapshot = VehicleMissionStarts.Classify(ref fix);
                    if (snapshot.Status != VehicleMissionSnapshotStatus.Ok)
                    {
                        return false;
                    }
                    start = VehicleMissionStarts.ToStart(ref fix, snapshot.Situation);
                }
                VehicleMissionPicker.BeginEdit(tree);
                editing = true;
                if (request.Action == HandoffAction.Replace)
                {
                    WriteReplace(plan, home, start, in request);
                }
                else
                {
                    WriteStop(plan, home, start, request.Plan);
                }
                // A newly created plan reaches the tree only here, inside the edit and before
                // EndEdit runs.
                tree.VehicleMission = plan;
                return true;
            }
            catch (Exception ex)
            {
                // The exception becomes a false result, so Run does not open the planner.
                LogHelper.WarnOnce("mission-handoff", $"[DvMap] Mission Planner hand-off ({request.Action}) of '{request.Plan.BodyId}' ({(request.Host.InEditor ? "editor" : "flight")}) failed: {ex}");
                return false;
            }
            finally
            {
                if (editing)
                {
                    VehicleMissionPicker.EndEdit(tree);
                }
            }
        }

        /// <summary>
        /// Overwrites destination, body, arrival and trip, and clears Custom. A vessel start
        /// rebuilds the plan from the vessel through PlanFromHere and skips the quick plan.
        /// </summary>
        private static void WriteReplace(VehicleMissionPlan plan, IParentBody home, VehicleMissionStart start, in HandoffRequest request)
        {
            MissionWrite write = request.Plan;
            plan.Destination = write.Destination == MissionGoal.LowOrbit ? VehicleMissionDestination.LowOrbit : VehicleMissionDestination.Body;
            plan.BodyId = write.BodyId;
            plan.Arrival = MissionReader.ToGame(write.Arrival);
            plan.Trip = write.Return ? VehicleMissionTrip.Return : VehicleMissionTrip.OneWay;
            // A null cruise speed keeps whatever speed the plan already had.
            if (write.CruiseSpeedC is double cruise)
            {
                plan.CruiseSpeedC = cruise;
            }
            plan.Custom = false;
            if (start != null)
            {
                VehicleMissionStarts.PlanFromHere(plan, start, home);
                return;
            }
            // In flight the arrival, departure and return markers are cleared before the quick
            // plan is written. In the editor they are kept.
            if (!request.Host.InEditor)
            {
                plan.ArrivedAt = null;
                plan.LeftAt = null;
                plan.ReturnedAt = null;
            }
            VehicleMissionSteps.WriteQuickPlan(plan, home);
        }

        /// <summary>
        /// PlanFromHere runs before InsertDestination, so the stop is inserted into the plan that
        /// has already been re-based on the vessel.
        /// </summary>
        private static void WriteStop(VehicleMissionPlan plan, IParentBody home, VehicleMissionStart start, MissionWrite write)
        {
            if (start != null)
            {
                VehicleMissionStarts.PlanFromHere(plan, start, home);
            }
            VehicleMissionSteps.InsertDestination(plan, home, write.BodyId, MissionReader.ToGame(write.Arrival), -1);
        }

        /// <summary>
        /// A failed read reports the window as closed.
        /// </summary>
        internal static bool PlannerOpen()
        {
            try
            {
                return VehicleMissionPlannerWindow.IsOpen;
            }
            catch (Exception ex)
            {
                LogHelper.WarnOnce("mission-planner-state", $"[DvMap] Mission Planner state read failed: {ex}");
                return false;
            }
        }

        private static void OpenPlanner()
        {
            try
            {
                VehicleMissionPlannerWindow.Open();
            }
            catch (Exception ex)
            {
                LogHelper.WarnOnce("mission-planner-open", $"[DvMap] Mission Planner open failed: {ex}");
            }
        }

        /// <summary>
        /// An open window goes through Toggle, while a closed one is opened directly with Open.
        /// </summary>
        private static void TogglePlanner()
        {
            try
            {
                if (VehicleMissionPlannerWindow.IsOpen)
                {
                    VehicleMissionPlannerWindow.Toggle();
                }
                else
                {
                    VehicleMissionPlannerWindow.Open();
                }
            }
            catch (Exception ex)
            {
                LogHelper.WarnOnce("mission-planner-toggle", $"[DvMap] Mission Planner toggle failed: {ex}");
            }
        }
    }

    internal static class PowerMath
    {
        /// <summary>
        /// Checks run in order: no battery, then net draw, then charge. Supply that meets or beats
        /// draw therefore reports None even when the charge is zero. With 36000 J, a 15 W draw and
        /// a 5 W supply, the net draw is 10 W and the time left is 3600 seconds.
        /// </summary>
        public static (DrainKind, double) Forecast(bool hasBattery, double chargeJoules, double drawWatts, double supplyWatts)
        {
            if (!hasBattery)
            {
                return (DrainKind.NoBattery, 0d);
            }
            double netDraw = drawWatts - supplyWatts;
            // Surplus supply wins over an empty battery. For example, 3600 J at a net 2 W drains
            // in 1800 s.
            if (netDraw <= 0d)
            {
                return (DrainKind.None, double.PositiveInfinity);
            }
            if (chargeJoules <= 0d)
            {
                return (DrainKind.Empty, 0d);
            }
            return (DrainKind.Draining, chargeJoules / netDraw);
        }
    }
}
