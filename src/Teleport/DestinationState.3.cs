using System;
using System.Collections.Generic;

namespace QuickTeleport.Teleport;

/// <summary>
/// A compact snapshot of the destination's remote objects. It identifies late membership,
/// object creation, and object removal without storing world contents.
/// </summary>
public readonly struct DestinationState : IEquatable<DestinationState>
{
    public DestinationState(int count, int membershipHash, int revisionHash)
    {
        Count = count;
        MembershipHash = membershipHash;
        RevisionHash = revisionHash;
    }

    public int Count { get; }

    /// <summary>Order-insensitive remote-object identity.</summary>
    public int MembershipHash { get; }

    /// <summary>Order-insensitive summary of the objects' data revisions.</summary>
    public int RevisionHash { get; }

    public bool HasSameMembership(DestinationState other) =>
        Count == other.Count && MembershipHash == other.MembershipHash;

    /// <summary>Revision remains diagnostic information, not a readiness requirement.</summary>
    public bool HasSameRevisions(DestinationState other) =>
        HasSameMembership(other) && RevisionHash == other.RevisionHash;

    public bool Equals(DestinationState other) =>
        Count == other.Count &&
        MembershipHash == other.MembershipHash &&
        RevisionHash == other.RevisionHash;
}

/// <summary>
/// Creates a destination snapshot from the objects supplied by ZNetScene.
/// </summary>
internal static class DestinationStateFactory
{
    public static DestinationState FromObjects(IList<ZDO> objects)
    {
        int membership = 0;
        int revision = 0;

        for (int i = 0; i < objects.Count; i++)
        {
            var zdo = objects[i];
            int uid = zdo.m_uid.GetHashCode();
            int rev = zdo.DataRevision.GetHashCode();

            // XOR is independent of scene order. RotateLeft prevents complementary cancellation.
            membership ^= RotateLeft(uid, uid & 15);
            revision += (rev * 397) ^ uid;
        }

        return new DestinationState(objects.Count, membership, revision);
    }

    private static int RotateLeft(int value, int count) => (value << count) | (int)((uint)value >> (32 - count));
}
