using System;
using System.Reflection;
using HarmonyLib;
using DeltaVMap.Core;
using DeltaVMap.Model;
using KSA;

namespace DeltaVMap.Mission;

// Everything the game knows about the plan is reachable from PartTree.Mission.
internal readonly record struct MissionHost(PartTree Tree, Vehicle Vehicle, bool InEditor);

internal static class MissionReader
{
   // ReturnedAt has no accessor of its own, so it is read by handle, bound once.
   private static readonly AccessTools.FieldRef<MissionPlan, UniverseTime?> ReturnedAt =
      BindReturnedAt();

   private static AccessTools.FieldRef<MissionPlan, UniverseTime?> BindReturnedAt()
   {
      FieldInfo field = AccessTools.DeclaredField(typeof(MissionPlan), nameof(ReturnedAt));
      // Binding fails soft: a missing, mistyped or static field leaves the handle null, and Read
      // then reports the plan as not returned. The lookup name comes from nameof, so renaming this
      // member changes which field is sought.
      if (field is null || field.FieldType != typeof(UniverseTime?) || field.IsStatic)
         return null;
      return AccessTools.FieldRefAccess<MissionPlan, UniverseTime?>(field);
   }

   internal static MissionHost? ResolveHost()
   {
      var tree = ControlledCraft.ResolveTree(out Vehicle vehicle);
      return tree is null ? null : new(tree, vehicle, vehicle is null);
   }

   // Null when there is nothing to read — a tree with no plan, or a failed read.
   internal static MissionSnapshot? Read(PartTree tree)
   {
      try
      {
         MissionPlan plan = tree.Mission;
         if (plan is null)
            return null;

         bool arrived = plan.ArrivedAt.HasValue;
         // An arrival only counts when the plan's body relates to the home body as Same; with no
         // home body the recorded arrival stands as it is.
         if (arrived)
         {
            var home = Universe.CurrentSystem?.HomeBody;
            if (home is not null)
               arrived = MissionProgress.FindRelation(home, plan.BodyId ?? "")
                         == MissionBodyRelation.Same;
         }

         MissionGoal goal = plan.Destination switch
         {
            MissionDestination.LowOrbit => MissionGoal.LowOrbit,
            MissionDestination.Body => MissionGoal.Body,
            _ => MissionGoal.None,
         };

         // A low-orbit goal always ends in orbit, whatever arrival the plan holds.
         return new MissionSnapshot(goal, plan.BodyId ?? "",
            RouteArrival: goal == MissionGoal.LowOrbit ? RouteArrival.Orbit
                                                       : ToRoute(plan.Arrival),
            plan.Trip == MissionTrip.OneWay, plan.Stay.Seconds(),
            plan.CruiseSpeedC, plan.Custom, arrived,
            ReturnedAt?.Invoke(plan) is not null);
      }
      catch (Exception ex)
      {
         LogHelper.WarnOnce("mission-read-plan", $"[DvMap] Mission read failed: {ex}");
         return null;
      }
   }

   internal static IParentBody HomeBody() => Universe.CurrentSystem?.HomeBody;
   internal static string HomeBodyId() => HomeBody()?.Id;

   /// <summary>
   /// Unknown arrivals map to Orbit here and to OrbitInsertion in ToGame, so the two round-trip.
   /// </summary>
   internal static RouteArrival ToRoute(MissionArrival arrival) => arrival switch
   {
      MissionArrival.Flyby => RouteArrival.Flyby,
      MissionArrival.Land => RouteArrival.Land,
      _ => RouteArrival.Orbit,
   };

   internal static MissionArrival ToGame(RouteArrival arrival) => arrival switch
   {
      RouteArrival.Flyby => MissionArrival.Flyby,
      RouteArrival.Land => MissionArrival.Land,
      _ => MissionArrival.OrbitInsertion,
   };
}
