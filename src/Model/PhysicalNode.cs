/*
 * Holds one body of the physical tree with its parent and child links, ladder, role and minor
 * flag; the derived flags read Role and Parent.
 */
using System.Collections.Generic;
using KSA;

namespace DeltaVMap.Model;

/// <summary>A node of the physical body tree: the body, its parent and children, its ladder,
/// its role and whether it is a minor body.</summary>
internal sealed class PhysicalNode
{
    public required IParentBody Body       { get; init; }
    public required Astronomical Astro     { get; init; }
    /// <summary>
    /// Parent is settable, so IsSystemRoot and IsMoon follow any later reassignment.
    /// </summary>
    public PhysicalNode? Parent            { get; set; }
    public List<PhysicalNode> Children     { get; } = [];
    public required Dv.BodyLadder? Ladder  { get; init; }
    public required BodyRole Role          { get; init; }
    public required bool IsMinor           { get; init; }

    public string Id          => Astro.Id;
    public bool IsStar        => Role == BodyRole.Star;
    /// <summary>
    /// Any role other than Orbiter counts as hub-only, stars included.
    /// </summary>
    public bool IsHubOnly     => Role != BodyRole.Orbiter;
    public bool IsSystemRoot  => Parent == null;

    /// <summary>A moon is an orbiter whose parent is a real body rather than a hub-only node.</summary>
    public bool IsMoon => Role == BodyRole.Orbiter && Parent != null && !Parent.IsHubOnly;
}
