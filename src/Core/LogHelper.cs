using System;
using System.Collections.Generic;

namespace DeltaVMap.Core;

/// <summary>Warnings that log once per key, so a failure repeating every frame makes one entry.</summary>
internal static class LogHelper
{
    private static readonly HashSet<string> _warned = [];

    internal static void WarnOnce(string key, string text)
    {
        if (_warned.Add(key))
        {
            Console.Error.WriteLine(text);
        }
    }

    /// <summary>The text is built only the first time the key is seen.</summary>
    internal static void WarnOnce<TState>(string key, TState state, Func<TState, string> text)
    {
        if (_warned.Add(key))
        {
            Console.Error.WriteLine(text(state));
        }
    }
}
