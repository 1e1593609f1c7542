/*
 * Reports whether a vehicle's probe controls have power and, when they do, how its power stores
 * are balancing, keeping one cached reading for the last part tree seen. Read decides whether that
 * reading can be served and otherwise calls Compute. Compute skips controls inside habitat zones
 * and folds the rest into one state through StateOf and Max before asking Balance for the drain.
 * The cache fields are shared by all callers, and Reset clears them.
 */
using System;
using DeltaVMap.Core;
using KSA;

namespace DeltaVMap.Mission
{
    internal static partial class ProbePower
    {
        // The tree is rescanned at most once a second; between
        // recomputes the cached reading is served as is.
        private const double RecomputeIntervalSeconds = 1.0;

        /// <summary>
        /// The tree the cached reading belongs to. A different tree always forces a recompute,
        /// whatever the time.
        /// </summary>
        private static PartTree _tree;

        private static ProbeReading? _reading;

        /// <summary>
        /// Negative infinity makes the first read always compute.
        /// </summary>
        private static double _lastComputeTime = double.NegativeInfinity;

        internal static ProbeReading? Read(Vehicle vehicle)
        {
            try
            {
                PartTree tree = vehicle.Parts;
                bool sameTree = ReferenceEquals(tree, _tree);
                double now = Program.GetPlayerTime();
                // Player time moving backwards also forces a recompute.
                bool stale = now - _lastComputeTime >= RecomputeIntervalSeconds
                    // a clock that ran backward also counts as stale
                    || now < _lastComputeTime;
                if (sameTree && !stale)
                    return _reading;
                // While module data is pending, a new tree yields null rather than the previous
                // tree's reading. The cache fields are left as they are, so the next call tries
                // again.
                if (DerivedGate.HasPending(tree, DerivedData.Modules))
                    return sameTree ? _reading : null;
                // The tree and time are stored before Compute runs. If Compute throws, the catch
                // clears only the reading, so the same tree is served null until a second has
                // passed.
                _tree = tree;
                _lastComputeTime = now;
                _reading = Compute(tree);
                return _reading;
            }
            catch (Exception e)
            {
                _reading = null;
                LogHelper.WarnOnce(
                    "probe-power", (vehicle.Id, e), s =>
                        $"[DvMap] Probe power read of '{s.Id}' failed: {s.e}");
                return null;
            }
        }

        internal static ProbeReading Compute(PartTree tree)
        {
            // A tree with no control modules reads as having no probe.
            if (tree.Controls.NumModules == 0)
                return new ProbeReading(
                    ProbeState.None, DrainKind.NotDraining, 0.0);

            // Zones are prepared before the loop looks each control's part up in them.
            // Zones must exist before FindZone below.
            tree.EnsureHabitatZones();

            ProbeState state = ProbeState.None;
            // Set when any counted control sits on a part with no switchable consumer.
            bool costless = false;
            foreach (Control control in tree.Modules.Get<Control>())
            {
                // Controls inside a habitat zone are not counted here.
                // A control whose part is in a habitat zone does not count as a probe.
                if (HabitatZone.FindZone(tree, control.Parent) != null)
                    continue;

                PowerConsumer consumer = FindProbeConsumer(control.Parent);
                if (consumer == null)
                {
                    // Nothing switchable draws on this part: it reads
                    // powered with nothing to balance.
                    // A control with no switchable consumer counts as powered. Its reading reports
                    // NotDraining with infinite time.
                    state = Max(state, ProbeState.Powered);
                    costless = true;
                }
                else
                {
                    // With several controls, Max keeps whichever state has the greater ProbeState
                    // value.
                    // The reading is the greatest ProbeState by enum order across all probe controls.
                    state = Max(state, StateOf(consumer));
                }
            }

            // A drain forecast is made only when the result is Powered.
            // A drain and fill time are only worked out for a combined Powered state; every other
            // state reports zero.
            if (state != ProbeState.Powered)
                return new ProbeReading(state, DrainKind.NotDraining, 0.0);

            // A costless control reports an infinite fill time, and Balance is never called.
            if (costless)
                return new ProbeReading(
                    state, DrainKind.NotDraining, double.PositiveInfinity);

            (DrainKind drain, double fillSeconds) = Balance(tree);
            return new ProbeReading(state, drain, fillSeconds);
        }

        internal static void Reset()
        {
            _tree = null;
            _reading = null;
            _lastComputeTime = double.NegativeInfinity;
        }

        /// <summary>
        /// Holds are checked in a fixed order. Failed wins over a storm hold, and both win over the
        /// switch mode, so a failed consumer that is switched off still reads Failed.
        /// </summary>
        private static ProbeState StateOf(PowerConsumer consumer)
        {
            // A failed or storm-held consumer reads so whatever its
            // switch says.
            if (consumer.Hold == PowerHold.Failed)
                return ProbeState.Failed;
            if (consumer.Hold == PowerHold.StormFailure)
                return ProbeState.StormStandby;

            if (consumer.Mode == PowerSwitchMode.Off)
                return ProbeState.SwitchedOff;

            if (!consumer.IsSwitchedOn())
                return ProbeState.Unpowered;

            // A boot hold only shows once the consumer is switched on.
            if (consumer.Hold == PowerHold.Boot)
                return ProbeState.Rebooting;

            return ProbeState.Powered;
        }

        /// <summary>
        /// Returns the first consumer with a power switch. A part whose consumers all lack a switch
        /// counts as having none.
        /// </summary>
        private static PowerConsumer FindProbeConsumer(Part part)
        {
            foreach (PowerConsumer consumer in part.Modules.Get<PowerConsumer>())
                if (consumer.PowerSwitch)
                    return consumer;
            return null;
        }

        /// <summary>
        /// Sums the charge of every battery aboard, the draw of the consumers switched on and the
        /// supply, and hands them to PowerMath.Forecast.
        /// </summary>
        private static (DrainKind, double) Balance(PartTree tree)
        {
            bool hasBattery = false;
            double charge = 0.0, draw = 0.0, supply = 0.0;
            foreach (Battery battery in tree.Modules.Get<Battery>())
            {
                hasBattery = true;
                charge += battery.Charge;
            }
            foreach (PowerConsumer consumer in tree.Modules.Get<PowerConsumer>())
                if (consumer.IsSwitchedOn())
                    draw += consumer.Watts;
            foreach (PowerSupply source in tree.Modules.Get<PowerSupply>())
                supply += source.Watts;
            return PowerMath.Forecast(hasBattery, charge, draw, supply);
        }

        private static ProbeState Max(ProbeState a, ProbeState b)
            => a < b ? b : a;
    }
}
