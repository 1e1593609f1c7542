using System;
using KSA;
using DeltaVMap.Core;

namespace DeltaVMap.Mission
{
    internal static partial class ProbePower
    {
        private const double RecomputeIntervalSeconds = 1.0;

        /// <summary>
        /// Negative infinity makes the first read always compute.
        /// </summary>
        private static double _lastComputeTime = double.NegativeInfinity;
        private static PartTree? _tree;
        private static ProbeReading? _reading;

        internal static ProbeReading? Read(Vehicle vehicle)
        {
            try
            {
                PartTree tree = vehicle.Parts;
                bool sameTree = ReferenceEquals(tree, _tree);
                double t = Program.GetPlayerTime();
                // Player time moving backwards also forces a recompute.
                bool timeDue = t - _lastComputeTime >= RecomputeIntervalSeconds || t < _lastComputeTime;
                if (sameTree && !timeDue) return _reading;
                // While the balance is pending, the same tree keeps its last reading, and a new
                // tree gets null rather than another vehicle's reading. The cache fields stay
                // untouched, so the next call retries.
                if (DerivedGate.HasPending(tree, DerivedData.Balance))
                    return sameTree ? _reading : null;
                _tree = tree;
                _lastComputeTime = t;
                return _reading = Compute(tree);
            }
            catch (Exception e)
            {
                _reading = null; // and drop the held solution, so a gone vehicle does not resurface later
                LogHelper.WarnOnce("probe-power", (vehicle.Id, e), v => $"[DvMap] Probe power read of '{v.Item1}' failed: {v.Item2}");
                return null;
            }
        }

        internal static ProbeReading Compute(PartTree tree)
        {
            if (tree.Controls.NumModules == 0) return new ProbeReading(ProbeState.None, DrainKind.NotDraining, 0);
            // Zones must exist before FindZone below.
            tree.EnsureHabitatZones();

            ProbeState worstActive = ProbeState.None;
            bool sawUnswitched = false;
            foreach (Control control in tree.Modules.Get<Control>())
            {
                // A control whose part is in a habitat zone does not count as a probe.
                if (HabitatZone.FindZone(tree, control.Parent) != null) continue;
                PowerConsumer? consumer = FindProbeConsumer(control.Parent);
                // A control with no switchable consumer counts as powered. Its reading reports
                // NotDraining with infinite time.
                if (consumer == null) { worstActive = Max(worstActive, ProbeState.Powered); sawUnswitched = true; continue; }
                // The reading is the greatest ProbeState by enum order across all probe controls.
                worstActive = Max(worstActive, StateOf(consumer));
            }

            // A drain forecast is made only when the result is Powered.
            if (worstActive != ProbeState.Powered) return new ProbeReading(worstActive, DrainKind.NotDraining, 0);

            if (sawUnswitched) return new ProbeReading(worstActive, DrainKind.NotDraining, double.PositiveInfinity);
            var (kind, seconds) = Balance(tree);
            return new ProbeReading(worstActive, kind, seconds);
        }

        internal static void Reset()
        {
            _tree = null;
            _reading = null;
            _lastComputeTime = double.NegativeInfinity;
        }

        private static ProbeState StateOf(PowerConsumer consumer)
        {
            // Cold-soak and storm holds win over the switch mode. Warming up is checked only once
            // the consumer is switched on.
            if (consumer.Hold == PowerHold.ColdSoaked) return ProbeState.Failed;
            if (consumer.Hold == PowerHold.StormDriven) return ProbeState.StormStandby;
            if (consumer.Mode == PowerSwitchMode.Off) return ProbeState.SwitchedOff;
            if (consumer.IsSwitchedOn() == false) return ProbeState.Unpowered;
            if (consumer.Hold == PowerHold.WarmingUp) return ProbeState.Rebooting;
            return ProbeState.Powered;
        }

        private static PowerConsumer? FindProbeConsumer(Part part)
        {
            foreach (PowerConsumer consumer in part.Modules.Get<PowerConsumer>())
                if (consumer.PowerSwitch) return consumer;
            return null;
        }

        private static ProbeState Max(ProbeState a, ProbeState b) => a < b ? b : a;
    }
}
