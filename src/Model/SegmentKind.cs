/*
 * Nine kinds in one enum, numbered 0 to 8 in declared order; default(SegmentKind) is Ascent.
 */
namespace DeltaVMap.Model;

internal enum SegmentKind { Ascent, Raise, Land, Capture, Transfer, HubLink, GroupLink, Interstellar, Approach }
