/*
 * Turns a launch body, a destination and a route choice into leg durations in seconds through the
 * game's MissionTiming. It returns MissionTimes.Unknown whenever a check fails, the leg status is
 * not usable, any leg is saturated or anything throws. Interstellar pairs need a cruise speed,
 * while other pairs need a launch body that is not hub-only. Both bodies must have bound orbits
 * all the way up their parent chains.
 */
using System;
using KSA;
using DeltaVMap.Core;
using DeltaVMap.Model;

namespace DeltaVMap.Mission
{
    internal readonly record struct MissionTimes(MissionTimesStatus Status,
        double OutSeconds, double StaySeconds, double BackSeconds,
        double ReturnWaitSeconds, double RequestedStaySeconds, bool Interstellar)
    {
        /// <summary>
        /// ReturnWaitSeconds is not part of the total, so out 100, stay 50, back 100 and wait 30
        /// give 250.
        /// </summary>
        public double TotalSeconds => OutSeconds + StaySeconds + BackSeconds;
        public static MissionTimes Unknown => new(MissionTimesStatus.Unknown, 0, 0, 0, 0, 0, false);
    }

    internal static class MissionTimingBridge
    {
        internal static MissionTimes Compute(Astronomical launch, Astronomical destination,
            RouteArrival arrival, bool returnTrip, double staySeconds, double cruiseSpeedC)
        {
            try
            {
                if (launch is not IParentBody l || destination is not IParentBody d) return MissionTimes.Unknown;
                bool interstellar = MissionTiming.IsInterstellar(l, d);
                if (!interstellar && SystemGraph.IsHubOnlyBody(launch)) return MissionTimes.Unknown;
                if (!ChainIsBound(l) || !ChainIsBound(d)) return MissionTimes.Unknown;

                VehicleMissionArrival game = MissionReader.ToGame(arrival);
                VehicleMissionTrip trip = returnTrip ? VehicleMissionTrip.Return : VehicleMissionTrip.OneWay;
                MissionLegs legs;
                if (interstellar)
                {
                    // Only the interstellar path reads cruiseSpeedC, so NaN refuses it here but is
                    // ignored otherwise.
                    if (double.IsNaN(cruiseSpeedC)) return MissionTimes.Unknown;
                    legs = MissionTiming.ComputeInterstellarLegs(l, d, game, trip, staySeconds, cruiseSpeedC);
                }
                else
                    legs = MissionTiming.ComputeLegs(l, d, game, trip, staySeconds);

                MissionTimesStatus status = legs.Status switch
                {
                    MissionLegsStatus.OK => MissionTimesStatus.Planned,
                    MissionLegsStatus.DoesNotReturnToParent => MissionTimesStatus.FlybyReturnUnavailable,
                    _ => MissionTimesStatus.Unknown
                };
                if (status == MissionTimesStatus.Unknown) return MissionTimes.Unknown;
                // A saturated leg yields Unknown rather than a number.
                if (legs.Out.IsSaturated() || legs.Stay.IsSaturated()
                    || legs.Back.IsSaturated() || legs.ReturnWait.IsSaturated()) return MissionTimes.Unknown;

                // RequestedStaySeconds keeps the stay that was asked for, or 0 on a flyby,
                // alongside the computed Stay leg.
                return new MissionTimes(status, legs.Out.Seconds(), legs.Stay.Seconds(), legs.Back.Seconds(), legs.ReturnWait.Seconds(),
                    arrival == RouteArrival.Flyby ? 0 : staySeconds, interstellar);
            }
            catch (Exception e)
            {
                LogHelper.WarnOnce("mission-timing", $"[DvMap] Mission timing failed: {e}");
                return MissionTimes.Unknown;
            }
        }

        private static bool ChainIsBound(IParentBody body)
        {
            IParentBody? current = body;
            // Climbs through parents while the body is an orbiter. The first non-orbiter ends the
            // walk as bound, and any null or unbound orbit on the way fails it.
            while (current is IOrbiter o)
            {
                if (o.Orbit == null || !o.Orbit.IsBound()) return false;
                current = o.Parent;
            }
            return true;
        }
    }
}
