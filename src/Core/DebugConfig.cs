using System;
using System.IO;

namespace DeltaVMap.Core;

/// <summary>
///     Developer toggles, all off by default. They live here so that turning one on is a one-line edit.
/// </summary>
internal static class DebugConfig
{
    /// <summary>Enables performance diagnostics.</summary>
    public static bool Performance = false;

    /// <summary>Write the layouts the assembler produces to DebugConfig.LayoutDumpDir, for offline validation.</summary>
    public static bool ValidationDump = false;

    /// <summary>
    ///     Where ValidationDump writes, overridable per session through DELTAVMAP_LAYOUT_DIR so the captures can go where
    ///     the developer is already pointed instead of back into the checkout.
    /// </summary>
    public static string LayoutDumpDir
    {
        get
        {
            string configured = Environment.GetEnvironmentVariable("DELTAVMAP_LAYOUT_DIR");
            // This is read on every access, so changing the variable mid-session takes effect. An
            // unset or empty value falls back to <temp>/DeltaVMap/layout.
            return configured is { Length: > 0 } ? configured : Path.Combine(Path.GetTempPath(), "DeltaVMap", "layout");
        }
    }

    /// <summary>
    /// A new toggle must be added here too, or callers checking Any will not see it.
    /// </summary>
    public static bool Any => Performance || ValidationDump;
}
