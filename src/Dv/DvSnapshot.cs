/*
 * Immutable value record holding corrected and raw dv, inert mass in kilograms, and two sequence
 * counts.
 */
using System.Numerics;

namespace DeltaVMap.Dv;

internal readonly record struct DvSnapshot(
    double CorrectedDv,
    double RawDv,
    double SubPartInertMassKg,
    int SequenceCount,
    int AtmosphericSequenceCount);
