namespace QuickTeleport.Teleport;

/// <summary>
/// Pure policy decisions that do not depend on Unity or BepInEx game state.
/// </summary>
public static class TeleportEligibility
{
    /// <summary>
    /// Both switches are required to enter.
    /// </summary>
    public static bool IsEnabled(bool masterEnabled, bool profileEnabled) => masterEnabled && profileEnabled;
}
