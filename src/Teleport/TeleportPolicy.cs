using System;

namespace QuickTeleport.Teleport;

/// <summary>
/// Coordinates Quick Teleport's transition with Valheim's native teleport state.
/// The policy records only readiness observations.
/// </summary>
public sealed class TeleportPolicy
{
    public const float PortalVanillaWindow = 8f;
    private const float PortalMoveTimer = PortalVanillaWindow + 0.001f;
    private const float DungeonMoveTimer = 2f + 0.001f;
    private const float TimingEpsilon = 0.0001f;

    private bool _readyObserved;
    private float _readySince;
    private bool _destinationObserved;
    private DestinationState _lastDestinationState;
    private float _stableSince;

    public TeleportPolicy(TeleportProfile profile) => Profile = profile;

    public TeleportProfile Profile { get; }

    public float Elapsed { get; private set; }
    public float FirstReadyAt { get; private set; } = -1f;
    public bool MoveRequested { get; private set; }
    public bool PlayerMoved { get; private set; }
    public bool UsedVanillaFallback { get; private set; }
    public int DestinationMembershipChanges { get; private set; }
    public int DestinationRevisionChanges { get; private set; }
    public int ReadinessLosses { get; private set; }
    public float ReadySince => _readySince;
    public float StableSince => _stableSince;

    /// <summary>
    /// The move is requested after the first observation of a black screen.
    /// The returned value is the amount by which the transition timer may advance this frame.
    /// </summary>
    public float Advance(float deltaTime, bool screenIsBlack)
    {
        Elapsed += Math.Max(0f, deltaTime);

        if (!MoveRequested && screenIsBlack)
            MoveRequested = true;
        if (!MoveRequested)
            return 0f;

        // Portals use the native window; dungeons use the shorter delay.
        return Profile.IsPortal ? PortalMoveTimer : DungeonMoveTimer;
    }

    /// <summary>
    /// The player can be placed while the received frame is still black.
    /// </summary>
    public void MarkPlayerMoved() => PlayerMoved = true;

    public bool CanComplete(bool vanillaReady, DestinationState? destinationState)
    {
        if (!PlayerMoved)
            return false;

        if (Profile.ArrivalSafety == ArrivalSafety.Immediate)
            return true;

        if (!vanillaReady)
        {
            ResetReadiness();
            return false;
        }

        if (!_readyObserved)
        {
            _readyObserved = true;
            _readySince = Elapsed;
            _stableSince = Elapsed;
            if (FirstReadyAt < 0f) FirstReadyAt = Elapsed;
        }

        // Never withhold a normal arrival beyond the native portal window.
        if (Profile.IsPortal && Elapsed >= PortalVanillaWindow)
        {
            UsedVanillaFallback = true;
            return true;
        }

        if (Profile.ArrivalSafety == ArrivalSafety.FullWorld)
        {
            // A single empty ZNetScene snapshot can precede the destination's remote objects
            // by a few frames. The destination set must therefore remain the same for the
            // configured grace period before arrival can be revealed.
            if (!destinationState.HasValue)
                return false;

            if (!_destinationObserved)
            {
                _destinationObserved = true;
                _lastDestinationState = destinationState.Value;
                _stableSince = Elapsed;
            }
            else
            {
                var current = destinationState.Value;
                if (!_lastDestinationState.HasSameMembership(current))
                {
                    DestinationMembershipChanges++;
                    _stableSince = Elapsed;
                }
                if (!_lastDestinationState.HasSameRevisions(current))
                    DestinationRevisionChanges++;
                _lastDestinationState = current;
            }

            return HasWaitedSince(_stableSince);
        }

        // TerrainOnly intentionally has no remote-object stability period.
        return HasWaitedSince(_readySince);
    }

    public void ResetReadiness()
    {
        if (_readyObserved) ReadinessLosses++;
        _readyObserved = false;
        _destinationObserved = false;
        _readySince = 0f;
        _stableSince = 0f;
    }

    private bool HasWaitedSince(float since) => Elapsed - since >= Profile.LoadSafetyDelay - TimingEpsilon;
}
