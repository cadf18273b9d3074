using System;

namespace QuickTeleport.Teleport;

/// <summary>
/// Select how conservative Quick Teleport's arrival reveal should be.
/// FullWorld is recommended and waits for the destination's remote objects.
/// TerrainOnly is a faster, less safe alternative; Immediate is the fastest
/// and least safe option.
/// </summary>
public enum ArrivalSafety
{
    FullWorld,
    TerrainOnly,
    Immediate
}

/// <summary>
/// Immutable transition settings. They are selected when a transition starts so a
/// mid-transition configuration change cannot alter the session being exited.
/// </summary>
public readonly struct TeleportProfile
{
    public TeleportProfile(bool usePortalProfile, float fadeTime, float loadSafetyDelay, ArrivalSafety arrivalSafety)
    {
        IsPortal = usePortalProfile;
        FadeTime = Math.Max(0f, fadeTime);
        LoadSafetyDelay = Math.Max(0f, loadSafetyDelay);
        ArrivalSafety = arrivalSafety;
    }

    public bool IsPortal { get; }
    public float FadeTime { get; }
    public float LoadSafetyDelay { get; }
    public ArrivalSafety ArrivalSafety { get; }
}
