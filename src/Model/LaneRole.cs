/*
 * Four roles in one enum; an unset LaneRole field or default(LaneRole) reads as None.
 */
namespace DeltaVMap.Model;

internal enum LaneRole
{
    None,

    Plain,

    Revealed,

    StandIn,
}
