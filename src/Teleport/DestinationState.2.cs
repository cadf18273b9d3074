using System;

namespace QuickTeleport.Teleport
{
    /// <summary>
    /// Immutable snapshot, equal only when count, identity hash and revision hash all match.
    /// </summary>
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

        public bool HasSameMembership(DestinationState other)
        {
            // Revisions are ignored here, so a revision-only change still reports the same
            // membership. Equal hashes can also collide.
            return ObjectCount == other.ObjectCount && IdentityHash == other.IdentityHash;
        }

        public bool HasSameRevisions(DestinationState other)
        {
            return RevisionHash == other.RevisionHash;
        }

        public bool Equals(DestinationState other)
        {
            return ObjectCount == other.ObjectCount &&
                   IdentityHash == other.IdentityHash &&
                   RevisionHash == other.RevisionHash;
        }

        public override bool Equals(object obj)
        {
            return obj is DestinationState other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Unchecked lets the multiplications wrap on overflow instead of throwing under a
            // checked build.
            unchecked
            {
                var hash = ObjectCount;
                hash = (hash * 397) ^ IdentityHash;
                return (hash * 397) ^ RevisionHash;
            }
        }

        public static bool operator ==(DestinationState left, DestinationState right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(DestinationState left, DestinationState right)
        {
            return !left.Equals(right);
        }
    }
}
