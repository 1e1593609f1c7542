/*
 * Two detail levels in one enum; default(NodeDetail) is Full, numeric value zero.
 */
namespace DeltaVMap.Model;

internal enum NodeDetail
{
    Full,
    Core,
}
