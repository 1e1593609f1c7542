using System;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using DeltaVMap.Render;

namespace DeltaVMap.Ui;

/// <summary>The panel's colours and value font.</summary>
internal static class ConsoleStyle
{
    public static float4 TextMuted = new(0.6f, 0.6f, 0.6f, 1f);
    public static float4 Positive = new(0.4f, 0.9f, 0.5f, 1f);
    public static float4 Pending = new(0.95f, 0.8f, 0.3f, 1f);
    public static float4 Danger = new(1f, 0.35f, 0.3f, 1f);

    public static void PushValueFont() => ImGui.PushFont(ImGui.ValueFont);

    public static void PopFont() => ImGui.PopFont();
}

/// <summary>The panel's widgets, drawn through ImGui.</summary>
internal static class ConsoleWidgets
{
    public static bool Button(ReadOnlySpan<char> label) => ImGui.Button(label.ToString());

    public static void RegionHeader(ReadOnlySpan<char> title) => ImGui.Text(title.ToString());

    /// <summary>A tooltip on the item drawn last, while it is hovered.</summary>
    public static void ItemTooltip(ReadOnlySpan<char> text)
    {
        if (ImGui.IsItemHovered())
        {
            ImGui.SetTooltip(text.ToString());
        }
    }

    /// <summary>A row's label; the row's item follows on the same line up to EndRow.</summary>
    public static void BeginRow(ReadOnlySpan<char> label)
    {
        ImGui.Text(label.ToString());
        ImGui.SameLine();
    }

    public static void EndRow()
    {
    }

    public static void Readout(string key, string value)
    {
        BeginRow(key);
        ImGui.TextColored(ConsoleStyle.TextMuted, value);
        EndRow();
    }
}

internal static class ConsoleUi
{
    public static void StatusText(string text, StatusTone tone) => ImGui.TextColored(tone switch
    {
        StatusTone.Positive => ConsoleStyle.Positive,
        StatusTone.Pending => ConsoleStyle.Pending,
        StatusTone.Danger => ConsoleStyle.Danger,
        _ => ConsoleStyle.TextMuted,
    }, text);

    /// <summary>True when the box was turned this frame; the value is written through the ref.</summary>
    public static bool CheckboxRow(ReadOnlySpan<char> label, ReadOnlySpan<char> id, ref bool value) =>
        ImGui.Checkbox(label.ToString() + "##" + id.ToString(), ref value);
}
