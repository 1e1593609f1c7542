/*
 * Prices a planned trip between two bodies against the current craft's own stages and caches the
 * needed and shortfall figures. Get resolves the craft and builds a cache key from the route,
 * tree, editor mode, launch latitude, margin setting, staged revision and vessel start. It then
 * either serves the cached figure or calls BuildPlan and Compute. Compute gathers the plan's
 * pressures, has FillStages turn the craft's sequence performance into stage and rating arrays,
 * and runs the game's delta-v calculation. The buffers are static and reused between calls, so
 * LastStageSet and LastInputs describe only the latest Compute.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Brutal.Numerics;
using DeltaVMap.Core;
using DeltaVMap.Dv;
using KSA;

namespace DeltaVMap.Mission
{
    /// <summary>
    /// The Mission Planner's delta-v figure for the current craft's
    /// own stages: the total a trip needs and the shortfall against
    /// what the stages carry, priced through the game's stock
    /// calculation.
    /// </summary>
    internal static class StockEstimate
    {
        // Least time between recomputes while route and craft stay
        // the same.
        private const double RecomputeIntervalSeconds = 1.0;

        /// <summary>
        /// Pressures the plan's steps need, filled by CollectPressures in Compute and then handed
        /// to the analyzer by FillStages.
        /// </summary>
        private static readonly List<float> _pressures = new(4);

        /// <summary>
        /// The tree the analyzer was built for. A different tree instance rebuilds the analyzer.
        /// </summary>
        private static object _analyzerTree;

        private static SequencePerformanceList _analyzer;

        /// <summary>
        /// Grown when needed and never shrunk, so only the first _stageCount entries belong to the
        /// last Compute.
        /// </summary>
        private static VehicleMissionStage[] _stages = Array.Empty<VehicleMissionStage>();

        private static float[] _ratingPressures = Array.Empty<float>();

        /// <summary>
        /// Ratings are stored stage by stage, with one entry per pressure. With a width of 4, stage
        /// 2 at pressure 1 sits at index 2 × 4 + 1 = 9.
        /// </summary>
        private static VehicleMissionStageRating[] _ratings = Array.Empty<VehicleMissionStageRating>();

        private static int _stageCount;

        /// <summary>
        /// Passed by ref into the stock calculation, so LastInputs returns whatever that
        /// calculation left in it.
        /// </summary>
        private static VehicleMissionDeltaVInputs _inputs;

        /// <summary>
        /// Any field differing, such as a changed margin setting or a new staged revision, counts
        /// as a new key.
        /// </summary>
        private readonly record struct CacheKey(
            EstimateRoute Route,
            object Tree,
            bool InEditor,
            double LaunchLatitude,
            int MarginPercent,
            int Revision,
            VehicleMissionSnapshot VesselStart);

        /// <summary>
        /// One result object, refilled by every Compute.
        /// </summary>
        private static readonly VehicleMissionDeltaVResult _result = new();

        private static CacheKey? _key;

        /// <summary>
        /// A Stopwatch timestamp of the last recompute, used for the interval check.
        /// </summary>
        private static long _computedAt;

        private static StockEstimateFigure? _figure;

        /// <summary>
        /// The stages and pressure ratings the last Compute priced.
        /// </summary>
        internal static VehicleMissionStageSet LastStageSet()
            => new(
                _stages.AsSpan(0, _stageCount),
                _ratingPressures,
                _ratings.AsSpan(0, _stageCount * _ratingPressures.Length));

        /// <summary>
        /// The scaling inputs of the last Compute.
        /// </summary>
        internal static VehicleMissionDeltaVInputs LastInputs => _inputs;

        /// <summary>
        /// The figure for a trip from an origin to a target, priced
        /// through the stock calculation from every stage of the
        /// craft — the editor's tree while editing, the controlled
        /// vessel's otherwise.
        /// </summary>
        internal static StockEstimateFigure? Get(in EstimateRoute route)
        {
            try
            {
                PartTree tree = ControlledCraft.ResolveTree(out Vehicle vehicle);
                // With no craft, the cache is dropped so a later craft cannot be served a stale
                // figure.
                if (tree == null || tree.Count == 0)
                {
                    _key = null;
                    _figure = null;
                    return null;
                }

                VehicleEditor editor = Program.Editor;
                // Outside the editor, or when the origin is not a parent body, the latitude keys
                // as zero.
                double launchLatitude = editor != null
                    && route.Origin is IParentBody home
                        ? editor.FindLaunchLatitude(home).Value()
                        : 0.0;

                // Only a trip started from the vessel reads the
                // vessel's state; every other start keys on the
                // default.
                VehicleMissionSnapshot vesselStart = default;
                if (route.Start == EstimateStart.Vessel && vehicle != null)
                {
                    VehicleMissionFix fix = VehicleMissionStarts.ReadFix(
                        vehicle, Universe.GetElapsedTime());
                    vesselStart = VehicleMissionStarts.Classify(ref fix);
                }
                var key = new CacheKey(
                    route,
                    tree,
                    editor != null,
                    launchLatitude,
                    GameSettings.Current.Simulation
                        .VehicleMissionDeltaVMargin,
                    StagedDv.Revision,
                    vesselStart);

                // An exact match is served however old it is, including a null figure.
                if (_key is CacheKey k && k == key)
                    return _figure;

                // The same route on the same craft recomputes at most
                // once per interval.
                long now = Stopwatch.GetTimestamp();
                // A same-route match needs only the route, tree and editor mode to agree. Within
                // the interval, changes to the margin, revision or vessel state are served the
                // previous figure.
                bool sameRoute = _key is CacheKey last
                    && last.Route == route
                    && last.Tree == tree
                    && last.InEditor == key.InEditor;
                if (sameRoute
                    && Stopwatch.GetElapsedTime(_computedAt, now).TotalSeconds
                        < RecomputeIntervalSeconds)
                    return _figure;

                // In flight the stage data is only read once its
                // derived data has settled.
                if (editor == null
                    && DerivedGate.HasPending(tree, DerivedData.PressuredStages))
                    return sameRoute ? _figure : null;

                // The key and time are stored and the figure cleared before pricing. A route that
                // cannot be priced, or a throw, leaves this key cached with a null figure.
                _key = key;
                _computedAt = now;
                _figure = null;

                VehicleMissionPlan plan = BuildPlan(in route, vehicle);
                // A non-null plan implies both bodies are parent bodies, so the cast of the origin
                // holds. A figure is only kept when both values come out finite.
                if (plan != null
                    && Compute(tree, plan, (IParentBody)route.Origin, _result)
                    && double.IsFinite(_result.Needed)
                    && double.IsFinite(_result.Short))
                {
                    _figure = new StockEstimateFigure(
                        _result.Needed, _result.Short);
                }

                return _figure;
            }
            catch (Exception e)
            {
                LogHelper.WarnOnce(
                    "stock-estimate", e, e => $"[DvMap] Mission Planner estimate failed: {e}");
                _figure = null;
                return null;
            }
        }

        /// <summary>
        /// The game's mission plan for a route, or null where the
        /// route has none: an origin or target that is not a parent
        /// body, a flyby of the origin itself not started from the
        /// vessel, an interstellar trip without a finite cruise speed,
        /// or a vessel start away from the origin or in an unknown
        /// state.
        /// </summary>
        internal static VehicleMissionPlan BuildPlan(
            in EstimateRoute route, Vehicle vehicle)
        {
            if (!(route.Origin is IParentBody origin)
                || !(route.Target is IParentBody target))
            {
                return null;
            }

            // A trip to the origin itself with orbit arrival becomes a same-orbit plan with an
            // empty body id; every other pairing changes orbit toward the target.
            bool same = origin == target;

            // A flyby of the origin itself is only priced from the
            // vessel's own state.
            if (same && route.Arrival == RouteArrival.Flyby &&
                    route.Start != EstimateStart.Vessel)
            {
                return null;
            }

            bool none = same && route.Arrival == RouteArrival.Orbit;

            var plan = new VehicleMissionPlan
            {
                Destination = none
                    ? VehicleMissionDestination.LowOrbit
                    : VehicleMissionDestination.Body,
                BodyId = none ? string.Empty : target.Id,
                Arrival = MissionReader.ToGame(route.Arrival),
                Trip = route.ReturnTrip
                    ? VehicleMissionTrip.Return
                    : VehicleMissionTrip.OneWay,
                Home = origin.Id,
            };

            // Interstellar trips are priced at the route's cruise
            // speed and need a finite one.
            bool interstellar = MissionTiming.IsInterstellar(
                origin, target);
            if (interstellar)
            {
                if (!double.IsFinite(route.CruiseSpeedC))
                    return null;

                plan.CruiseSpeedC = route.CruiseSpeedC;
            }

            // A start other than Orbit or Vessel leaves the plan's Start as it was.
            switch (route.Start)
            {
                case EstimateStart.Orbit:
                    // The route's radius where it has one, a low orbit
                    // over the origin's mean radius otherwise.
                    plan.Start = new VehicleMissionStart
                    {
                        Body = origin.Id,
                        Situation = VehicleMissionStartSituation.Orbit,
                        Periapsis = route.OriginRadius > 0
                            ? route.OriginRadius
                            : origin.MeanRadius
                              + VehicleMissionSteps.LowOrbitAltitude(
                                  origin),
                        Eccentricity = 0,
                    };
                    break;

                case EstimateStart.Vessel:
                    if (vehicle == null)
                        return null;

                    VehicleMissionFix vesselFix =
                        VehicleMissionStarts.ReadFix(
                            vehicle, Universe.GetElapsedTime());
                    // The vessel must currently be at the origin body for its state to serve as
                    // the start.
                    if (vesselFix.Body != origin)
                        return null;

                    VehicleMissionSnapshot start =
                        VehicleMissionStarts.Classify(ref vesselFix);
                    // A flyby of the origin itself is only priced when the vessel is already on a
                    // flyby.
                    if (start.Status != VehicleMissionSnapshotStatus.Ok
                        || (same
                            && route.Arrival == RouteArrival.Flyby
                            && start.Situation
                                != VehicleMissionStartSituation.Flyby))
                    {
                        return null;
                    }

                    plan.Start = VehicleMissionStarts.ToStart(
                        ref vesselFix, start.Situation);
                    break;
            }

            return plan;
        }

        /// <summary>
        /// Prices a plan from the tree's current stages: flight
        /// pressures outside the editor, the editor's launch latitude
        /// inside it, a landed start's own latitude otherwise. True
        /// where every step could be priced.
        /// </summary>
        internal static bool Compute(
            PartTree tree, VehicleMissionPlan plan,
            IParentBody home, VehicleMissionDeltaVResult result)
        {
            // Steps are built and pressures collected here because FillStages reads _pressures, so
            // both must come before it.
            plan.EnsureSteps(home);
            VehicleMissionDeltaV.CollectPressures(
                plan, VehicleMissionSteps.FindInSystem, _pressures);

            VehicleEditor editor = Program.Editor;

            _stageCount = FillStages(tree, flight: editor == null);

            // The editor's latitude comes first. In flight, only a landed start supplies a
            // latitude; any other start uses zero.
            Radians launchLatitude = editor != null
                    ? editor.FindLaunchLatitude(home)
                    : plan.Start is { Situation:
                        VehicleMissionStartSituation.Landed,
                        } start
                      ? start.Latitude
                      : Radians.Zero;

            double scale = VehicleMissionStock.GetMarginScale(
                GameSettings.Current.Simulation.VehicleMissionDeltaVMargin);

            (double3 min, double3 max) = tree.ComputeBoundingBoxAsmb();
            // Only the Y and Z extents of the assembly box feed the frontal area.
            double frontal = StockEstimateMath.FrontalArea(
                min.Y, max.Y, min.Z, max.Z);

            _inputs = new VehicleMissionDeltaVInputs(
                scale, launchLatitude, frontal, plan.CruiseSpeedC);
            VehicleMissionDeltaV.Compute(
                plan, home, VehicleMissionSteps.FindInSystem,
                LastStageSet(), ref _inputs, result);
            // A negative UnknownAt means no step was left unpriced.
            return result.UnknownAt < 0;
        }

        private static int FillStages(PartTree tree, bool flight)
        {
            // The analyzer is kept across calls for the same tree instance and rebuilt only when
            // the tree changes.
            if (!ReferenceEquals(_analyzerTree, tree)
                || _analyzer == null)
            {
                _analyzer = new SequencePerformanceList(tree);
                _analyzerTree = tree;
            }

            // VehicleMissionDeltaV.CollectPressures supplies the width.
            _analyzer.RequestPlannerPressures(
                CollectionsMarshal.AsSpan(_pressures), flight);
            // The analyzer's pressures are read back below, and their length becomes the rating
            // width.
            _analyzer.RecomputePlannerIfPending();

            SequencePlannerResult planner = _analyzer.Planner;
            SequencePerformance[] performances = planner.Sequences;
            ReadOnlySpan<Sequence> sequences = tree.SequenceList.Sequences;
            // Performance and tree sequences are paired by index, and any surplus on either side
            // is dropped.
            int count = Math.Min(performances.Length, sequences.Length);
            float[] pressures = planner.Pressures;
            int width = pressures.Length;
            // The pressure buffer is reallocated only when the width changes, but it is
            // overwritten on every call.
            if (_ratingPressures.Length != width)
                _ratingPressures = new float[width];
            pressures.CopyTo(_ratingPressures, 0);

            if (_stages.Length < count)
                _stages = new VehicleMissionStage[count];
            if (_ratings.Length < count * width)
                _ratings = new VehicleMissionStageRating[count * width];

            SequencePressureRating[] ratings = planner.Ratings;
            for (int i = 0; i < count; i++)
            {
                ref SequencePerformance perf = ref performances[i];
                _stages[i] = new VehicleMissionStage(
                    sequences[i].Number,
                    perf.DeltaV,
                    perf.Thrust,
                    perf.WetMass,
                    StockEstimateMath.ExhaustSpeed(perf.Isp));

                // When the vacuum rating index falls outside the ratings, the vacuum rating stays
                // at its default values.
                int vacuum = StockEstimateMath.VacuumRatingIndex(i, width);
                SequencePressureRating vacuumRating = vacuum < ratings.Length
                    ? ratings[vacuum]
                    : default;

                for (int pressureIndex = 0; pressureIndex < width; pressureIndex++)
                {
                    int index = StockEstimateMath.PressureRatingIndex(
                        i, pressureIndex, width);
                    // A pressure rating missing from the analyzer falls back to the vacuum rating.
                    SequencePressureRating rating = index < ratings.Length
                        ? ratings[index]
                        : vacuumRating;
                    // Thrust and exhaust speed are each stored as a Share of the vacuum value
                    // rather than as the raw figures.
                    _ratings[i * width + pressureIndex] = new VehicleMissionStageRating(
                        StockEstimateMath.Share(
                            rating.Thrust, vacuumRating.Thrust),
                        StockEstimateMath.Share(
                            rating.ExhaustSpeed, vacuumRating.ExhaustSpeed));
                }
            }

            return count;
        }


        /// <summary>
        /// Drops the cached stages, inputs and last figure.
        /// </summary>
        internal static void Reset()
        {
            // The arrays keep their size. A zero stage count makes LastStageSet return no stages
            // or ratings, though the pressure buffer is kept.
            _analyzerTree = null;
            _analyzer = null;
            _pressures.Clear();
            _stageCount = 0;
            _inputs = default;
            _result.Clear();
            _key = null;
            _computedAt = 0;
            _figure = null;
        }
    }
}
