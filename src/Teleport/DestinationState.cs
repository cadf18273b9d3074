/*
 * Summarizes a list of loaded world objects as a count plus two hashes, so callers can tell
 * whether the destination's set of objects changed (membership) separately from whether those
 * objects' data changed (revision). Both hashes ignore list order, and equal hashes do not prove
 * equal sets, since distinct inputs can collide.
 */
using System;
using System.Collections.Generic;

namespace QuickTeleport.Teleport
{
    public readonly struct DestinationState : IEquatable<DestinationState>
    {
        public DestinationState(int objectCount, int identityHash, int revisionHash)
        {
            ObjectCount = objectCount;
            IdentityHash = identityHash;
            RevisionHash = revisionHash;
        }

        public int ObjectCount { get; }
        public int IdentityHash { get; }
        public int RevisionHash { get; }

        /// <summary>
        /// Membership ignores RevisionHash, so objects that only changed data still count as the
        /// same set.
        /// </summary>
        public bool HasSameMembership(DestinationState other)
        {
            return ObjectCount == other.ObjectCount && IdentityHash == other.IdentityHash;
        }

        public bool HasSameRevisions(DestinationState other) => RevisionHash == other.RevisionHash;

        public bool Equals(DestinationState other)
        {
            return ObjectCount == other.ObjectCount &&
                   IdentityHash == other.IdentityHash &&
                   RevisionHash == other.RevisionHash;
        }

        public override bool Equals(object? obj) => obj is DestinationState other && Equals(other);

        /// <summary>
        /// Combines fields with the multiplier 397; arithmetic wraps on overflow in the default
        /// unchecked context.
        /// </summary>
        public override int GetHashCode() =>
            ((ObjectCount * 397) ^ IdentityHash) * 397 ^ RevisionHash;

        public static bool operator ==(DestinationState left, DestinationState right) => left.Equals(right);
        public static bool operator !=(DestinationState left, DestinationState right) => !left.Equals(right);
    }

    internal static class DestinationStateFactory
    {
        public static DestinationState FromObjects(IList<ZDO> objects)
        {
            // Identity is order-insensitive: a position update changes revision,
            // not membership. Rotate each identity before combining so sequential
            // IDs cannot cancel one another by XOR.
            var identity = 0;
            var revision = 0;
            for (var index = 0; index < objects.Count; index++)
            {
                var zdo = objects[index];
                // Example: IDs hashing to 1, 2 and 3 would XOR to 0 unrotated; rotated by 1, 2 and
                // 3 they become 2, 8 and 24, which XOR to 18.
                var uid = zdo.m_uid.GetHashCode();
                var zdoRevision = zdo.DataRevision.GetHashCode();
                identity ^= RotateLeft(uid, uid & 15);
                // Addition commutes, so the revision sum is order-insensitive too; mixing in uid
                // ties each revision to its object.
                revision += (zdoRevision * 397) ^ uid;
            }
            return new DestinationState(objects.Count, identity, revision);
        }

        /// <summary>
        /// Count ranges 0 to 15; at 0 the shift by 32 is masked to 0 by C#, so the result is value
        /// unchanged.
        /// </summary>
        private static int RotateLeft(int value, int count) =>
            (value << count) | (int)((uint)value >> (32 - count));
    }
}
