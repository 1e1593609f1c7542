// Stand-in for the game's maths types (Brutal.Numerics): only what the mod calls.
namespace Brutal.Numerics
{

public struct float4(float x, float y, float z, float w)
{
    public float X = x, Y = y, Z = z, W = w;
}

public readonly record struct double3(double X, double Y, double Z);

public readonly record struct Radians(double Radian)
{
    public static Radians Zero => new(0d);
    public double Value() => Radian;
}
}

// Stand-in for the game's text tables (Brutal.Localization): the mod names the namespace only,
// which holds a type so that it exists.
namespace Brutal.Localization
{
    internal static class Loc
    {
    }
}
