/*
 * Three kinds in one enum; default(MinorKind) is Other, so unset values land there.
 */
namespace DeltaVMap.Model;

internal enum MinorKind { Other, Asteroid, Comet }
