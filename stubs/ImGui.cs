// Stand-in for the game's ImGui binding (Brutal.ImGuiApi): it draws nothing, it records what is
// drawn each frame, and a caller presses a button or sets a field by its label for the next frame.
using Brutal.Numerics;

namespace Brutal.ImGuiApi;

public static class ImGui
{
    public static readonly object ValueFont = new();

    /// <summary>What the last frame drew, one entry an item: "TEXT", "[BUTTON]", "[x] BOX", "LABEL: value".</summary>
    public static readonly List<string> Lines = [];
    public static readonly List<string> Tooltips = [];
    private static readonly HashSet<string> _pressed = [];
    private static readonly Dictionary<string, double> _inputs = [];
    private static readonly HashSet<string> _queued = [];
    private static readonly Dictionary<string, double> _queuedInputs = [];

    /// <summary>Presses the button or box with this label on the next frame.</summary>
    public static void Press(string label) => _queued.Add(label);

    /// <summary>Types a value into the input with this label (its ## id) on the next frame.</summary>
    public static void SetInput(string label, double value) => _queuedInputs[label] = value;

    public static void NewFrame()
    {
        Lines.Clear();
        Tooltips.Clear();
        _pressed.Clear();
        _pressed.UnionWith(_queued);
        _queued.Clear();
        _inputs.Clear();
        foreach (var input in _queuedInputs) _inputs[input.Key] = input.Value;
        _queuedInputs.Clear();
    }

    private static string Shown(string label) => label.Split("##")[0];

    public static void Separator() => Lines.Add("----");
    public static void Text(string text) => Lines.Add(text);
    public static void TextWrapped(string text) => Lines.Add(text);
    public static void TextColored(float4 colour, string text) => Lines.Add(text);
    public static void TextColored(ref float4 colour, string text) => Lines.Add(text);
    public static void SameLine() { }
    public static void SetNextItemWidth(float width) { }
    public static void PushFont(object font) { }
    public static void PopFont() { }
    public static bool IsItemHovered() => true;
    public static void SetTooltip(string text) => Tooltips.Add(text);

    public static bool Button(string label)
    {
        Lines.Add("[" + Shown(label) + "]");
        return _pressed.Remove(Shown(label));
    }

    public static bool Checkbox(string label, ref bool value)
    {
        bool pressed = _pressed.Remove(Shown(label));
        if (pressed) value = !value;
        Lines.Add((value ? "[x] " : "[ ] ") + Shown(label));
        return pressed;
    }

    public static bool InputDouble(string label, ref double value, double step, double stepFast, string format)
    {
        bool edited = _inputs.Remove(label, out double typed);
        if (edited) value = typed;
        Lines[^1] += " " + value.ToString("0.0##", System.Globalization.CultureInfo.InvariantCulture);
        return edited;
    }
}
