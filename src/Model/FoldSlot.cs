/*
 * Five slots in one enum; default(FoldSlot) is Hidden, since it holds value zero.
 */
namespace DeltaVMap.Model;

internal enum FoldSlot
{
    Hidden,

    Lane,

    Group,

    InnerGroup,

    OuterGroup,
}
