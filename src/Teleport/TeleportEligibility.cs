/*
 * Eligibility requires both the master and per-type switches on.
 */
namespace QuickTeleport.Teleport
{
    public static class TeleportEligibility
    {
        public static bool IsEnabled(bool masterEnabled, bool profileEnabled) =>
            masterEnabled && profileEnabled;
    }
}
