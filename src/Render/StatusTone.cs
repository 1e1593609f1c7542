/*
 * Four tones in one enum; default(StatusTone) is Muted, the value zero.
 */
namespace DeltaVMap.Render;

internal enum StatusTone { Muted, Positive, Pending, Danger }
