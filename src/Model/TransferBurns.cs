/*
 * Turns a transfer edge into displayed leg costs: ladders for both bodies come from the callback,
 * each raw burn is Oberth-corrected when its ladder has a positive low-orbit radius, and an
 * intercept at an orbit-capable body with an SOI loses its escape share. Raw edge values are
 * returned alongside the shown burns.
 */
using System;
using System.Linq;
using DeltaVMap.Dv;
using KSA;

namespace DeltaVMap.Model;

/// <summary>Builds the leg costs of a transfer edge for display. The edge's raw depart and arrive
/// values are passed through unchanged; the shown burns are Oberth-corrected where a ladder with a
/// low orbit is available.</summary>
internal static class TransferBurns
{
    public static TransferLegs ComputeLegs(
        Edge edge, Func<string, Dv.BodyLadder?> ladderFor)
    {
        var t = edge.Transfer!.Value;          // caller guards non-null
        var fb = edge.From.Body;
        bool departHub = edge.From.Kind == StateKind.Hub;
        // A hub departure is costed at the From state's parent body, falling back to the From body
        // when there is no parent.
        Astronomical departBody = departHub ? edge.From.Parent?.Body ?? edge.From.Body : edge.From.Body;
        var tb = edge.To.Body;
        // Arriving at the same body, matched by reference or Id, leaves the arrival burn raw.
        bool arriveHub = ReferenceEquals(tb, fb) || tb.Id == fb.Id;

        var dLadder = ladderFor(departBody.Id);
        var aLadder = ladderFor(tb.Id);

        // Oberth-correct the departure burn only when leaving from a hub.
        double depart = departHub ? OberthOrRaw(dLadder, t.DepartDv) : t.DepartDv;

        // Arrival: Oberth-corrected unless arriving at the departure body itself. For an intercept
        // at a body that can hold an orbit and has an SOI, the escape share is removed from the burn.
        double arrive = arriveHub ? t.ArriveDv : OberthOrRaw(aLadder, t.ArriveDv);
        double escape = 0;
        bool captured = false;
        double arriveBurn = arrive;

        if (!arriveHub && edge.To.Kind == StateKind.Intercept && aLadder is { CanHoldOrbit: true })
        {
            var ap = aLadder;
            if (ap.SoiRadius is { } r)
            {
                escape = DeltaVCalculator.EscapeToSoi(ap.Mu, ap.LowOrbitRadius, r);
                // Clamped at zero: arrive 1500 with escape 400 gives 1100, while escape 1600 gives
                // 0.
                arriveBurn = Math.Max(0.0, arrive - escape);
                captured = true;
            }
        }

        return new TransferLegs(
            Depart: depart,
            DepartAt: departBody,
            DepartFromSurface: !departHub,
            Arrive: arriveBurn,
            ToBody: tb,
            ToHub: arriveHub,
            TargetCaptured: captured,
            DepartDv: t.DepartDv,
            ArriveDv: t.ArriveDv,
            TransferTimeSeconds: t.TransferTimeSeconds,
            IsApproximate: t.IsApproximate);
    }

    /// <summary>
    /// A null ladder or a low-orbit radius of zero or less returns vInf unchanged.
    /// </summary>
    private static double OberthOrRaw(Dv.BodyLadder? ladder, double vInf) =>
        ladder is { LowOrbitRadius: > 0 } ? DeltaVCalculator.OberthBurn(ladder.Mu, ladder.LowOrbitRadius, vInf) : vInf;
}
