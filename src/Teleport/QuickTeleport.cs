/*
 * Shortens the teleport fade and load wait for the local player by tracking one teleport session
 * and steering the game through Harmony patches. A successful TeleportTo starts a session in
 * TeleportTracker. Each UpdateTeleport call then lets the session's policy set m_teleportTimer and
 * marks the session as Updating. IsAreaReady calls made inside that update then answer according
 * to the arrival-safety mode. Hud.GetFadeDuration reports the profile's fade time during the
 * session, and afterwards while the screen stays dark. Map debug teleports, console commands and
 * routed RPC teleports each open an excluded context for their duration, so distant teleports
 * started inside them are not sped up.
 */
using HarmonyLib;
using QuickTeleport.Teleport;
using System;

namespace QuickTeleport.Teleport
{
    /// <summary>
    /// Pairs the teleporting player with a fresh policy built from the chosen profile.
    /// PositionAnnounced stops the portal arrival position from being pushed more than once.
    /// </summary>
    internal sealed class TeleportSession
    {
        public TeleportSession(Player player, TeleportProfile profile)
        {
            Player = player;
            Policy = new TeleportPolicy(profile);
        }

        public Player Player { get; }
        public TeleportPolicy Policy { get; }
        public bool PositionAnnounced { get; set; }
    }

    internal static class TeleportTracker
    {
        /// <summary>
        /// Only one session exists at a time; Start replaces any earlier one, whichever player it
        /// belonged to.
        /// </summary>
        private static TeleportSession _current;
        /// <summary>
        /// Kept after the session ends, so the fade back in can still use the short duration while
        /// the loading screen is dark.
        /// </summary>
        private static Player _lastFadedPlayer;
        private static float _lastFadeDuration;

        /// <summary>
        /// Set only during one UpdateTeleport call, from its prefix until its postfix or finalizer;
        /// the IsAreaReady patches use it to tell that a session is asking.
        /// </summary>
        public static TeleportSession Updating { get; set; }

        public static TeleportSession CurrentFor(Player player) =>
            _current != null && _current.Player == player ? _current : null;

        public static void Start(Player player, TeleportProfile profile)
        {
            _current = new TeleportSession(player, profile);
            _lastFadedPlayer = player;
            _lastFadeDuration = profile.FadeTime;
        }

        public static void Complete(TeleportSession session)
        {
            // The reference check keeps a stale session from clearing a newer one that replaced
            // it.
            if (ReferenceEquals(_current, session))
            {
                _current = null;
            }
        }

        public static void CancelFor(Player player)
        {
            if (_current != null && _current.Player == player)
            {
                _current = null;
            }

            if (Updating != null && Updating.Player == player)
            {
                Updating = null;
            }
        }

        /// <summary>
        /// Resolution order: an active session's fade time first. Otherwise, for the last faded
        /// player, the remembered duration while the screen is still black. Once the screen clears,
        /// that memory is dropped. For example, after a 0.2 s portal completes, this keeps
        /// returning 0.2 until the loading-screen alpha falls to 0.001 or below, and returns false
        /// from then on.
        /// </summary>
        public static bool TryGetFadeDuration(Player player, bool screenIsStillBlack, out float duration)
        {
            TeleportSession session = CurrentFor(player);
            if (session != null)
            {
                duration = session.Policy.Profile.FadeTime;
                return true;
            }

            if (_lastFadedPlayer == player && screenIsStillBlack)
            {
                duration = _lastFadeDuration;
                return true;
            }

            if (_lastFadedPlayer == player)
            {
                _lastFadedPlayer = null;
            }

            duration = 0;
            return false;
        }
    }
}

namespace QuickTeleport.Patches
{
    [HarmonyPatch(typeof(Hud), nameof(Hud.GetFadeDuration))]
    internal static class HudGetFadeDurationPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player player, ref float __result)
        {
            if (!QuickTeleportPlugin.IsEnabled() || Hud.instance == null || Hud.instance.m_loadingScreen == null)
            {
                return;
            }

            // Any alpha above almost zero counts as still dark, whereas IsScreenBlack below needs
            // the overlay nearly opaque.
            bool screenIsStillBlack = Hud.instance.m_loadingScreen.alpha > 0.001f;
            if (TeleportTracker.TryGetFadeDuration(player, screenIsStillBlack, out float duration))
            {
                __result = duration;
            }
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.DebugTeleport))]
    internal static class MinimapDebugTeleportPatch
    {
        [HarmonyPrefix]
        private static void Prefix(out IDisposable __state)
        {
            __state = ExcludedTeleportContext.BeginMapDebugTeleport();
        }

        /// <summary>
        /// The finalizer disposes the context even if the original method throws, and returns the
        /// exception unchanged so it still propagates.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception Finalizer(IDisposable __state, Exception __exception)
        {
            __state?.Dispose();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.RPC_TeleportTo))]
    internal static class PlayerRpcTeleportToPatch
    {
        [HarmonyPrefix]
        private static void Prefix(out IDisposable __state)
        {
            __state = ExcludedTeleportContext.BeginRoutedTeleport();
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(IDisposable __state, Exception __exception)
        {
            __state?.Dispose();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    internal static class PlayerTeleportToPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance, bool distantTeleport, bool __result)
        {
            // Only successful teleports of the local player start a session. Distant teleports
            // made while an excluded context is open (map debug teleport, console command, routed
            // RPC_TeleportTo) keep their original timing, and the reason is logged.
            if (__result && Player.m_localPlayer == __instance && distantTeleport && ExcludedTeleportContext.IsActive)
            {
                QuickTeleportPlugin.LogExcludedTeleport(ExcludedTeleportContext.ActiveReason);
            }

            // IsProfileEnabled and GetProfile both pick the profile by the distantTeleport flag.
            // The excluded context only blocks distant teleports.
            if (!__result ||
                Player.m_localPlayer != __instance ||
                (distantTeleport && ExcludedTeleportContext.IsActive) ||
                !QuickTeleportPlugin.IsProfileEnabled(distantTeleport))
            {
                return;
            }

            TeleportTracker.Start(__instance, QuickTeleportPlugin.GetProfile(distantTeleport));
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateTeleport")]
    internal static class PlayerUpdateTeleportPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Player __instance, ref float dt)
        {
            // When the plugin is switched off mid-teleport, the session is dropped and the game's
            // own timing runs from this frame on.
            if (!QuickTeleportPlugin.IsEnabled())
            {
                TeleportTracker.CancelFor(__instance);
                return;
            }

            TeleportSession session = TeleportTracker.CurrentFor(__instance);
            if (session == null || !__instance.m_teleporting)
            {
                return;
            }

            try
            {
                TeleportTracker.Updating = session;
                // The policy becomes the only source of the timer: it gets the real delta and
                // whether the screen is fully black, and returns the new timer value. dt is then
                // zeroed so the original method does not add its own time on top.
                __instance.m_teleportTimer = session.Policy.Advance(dt, IsScreenBlack());
                dt = 0;
            }
            catch (Exception ex)
            {
                // Cancelling also clears Updating, so the original method runs with the game's
                // timing and unpatched area checks for this frame.
                TeleportTracker.CancelFor(__instance);
                QuickTeleportPlugin.LogPatchError("teleport timing", ex);
            }
        }

        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            // Updating is cleared before any check, so a later IsAreaReady call outside this
            // update is not treated as part of the session.
            TeleportSession session = TeleportTracker.Updating;
            TeleportTracker.Updating = null;
            if (session == null || session.Player != __instance)
            {
                return;
            }

            try
            {
                // The move is recorded once, on the first update after the policy requests it;
                // from then on the IsAreaReady patches stop forcing a not-ready answer.
                if (session.Policy.MoveRequested && !session.Policy.PlayerMoved)
                {
                    session.Policy.MarkPlayerMoved();
                    if (session.Policy.Profile.IsPortal)
                    {
                        AnnouncePortalArrival(__instance, session);
                    }
                }

                // A cleared m_teleporting after the original update means the teleport has ended,
                // so the session is logged and released.
                if (!__instance.m_teleporting)
                {
                    QuickTeleportPlugin.LogCompletion(session);
                    TeleportTracker.Complete(session);
                }
            }
            catch (Exception ex)
            {
                TeleportTracker.CancelFor(__instance);
                QuickTeleportPlugin.LogPatchError("arrival update", ex);
            }
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception)
        {
            // Runs even when the original throws, so Updating never carries over into unrelated
            // IsAreaReady calls.
            TeleportTracker.Updating = null;
            return __exception;
        }

        private static bool IsScreenBlack()
        {
            // With no HUD or loading screen there is no fade to wait for, so the screen is treated
            // as black and the policy is not held back.
            if (Hud.instance == null || Hud.instance.m_loadingScreen == null)
            {
                return true;
            }

            return Hud.instance.m_loadingScreen.alpha >= 0.999f;
        }

        private static void AnnouncePortalArrival(Player player, TeleportSession session)
        {
            if (session.PositionAnnounced)
            {
                return;
            }

            // Without a network object or network instance the announcement is skipped.
            // PositionAnnounced stays false, but this method is only called on the update that
            // records the move.
            ZDO zdo = player.m_nview?.GetZDO();
            ZNet net = ZNet.instance;
            if (zdo == null || net == null)
            {
                return;
            }

            // The current position is written both to the player's network object and as the
            // network reference position, and the send timer is set to 2 before the session is
            // marked as announced.
            UnityEngine.Vector3 position = player.transform.position;
            zdo.SetPosition(position);
            net.SetReferencePosition(position);
            net.m_periodicSendTimer = 2f;
            session.PositionAnnounced = true;
        }
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.TryRunCommand))]
    internal static class TerminalTryRunCommandPatch
    {
        [HarmonyPrefix]
        private static void Prefix(string __0, out IDisposable __state)
        {
            // The raw command text is handed to the context, which decides what it applies to.
            __state = ExcludedTeleportContext.BeginConsoleCommand(__0);
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(IDisposable __state, Exception __exception)
        {
            __state?.Dispose();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.IsAreaReady))]
    internal static class ZNetSceneIsAreaReadyPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ZNetScene __instance, UnityEngine.Vector3 point, ref bool __result)
        {
            // Only area checks made during a tracked UpdateTeleport are intercepted; all others
            // run unchanged.
            TeleportSession session = TeleportTracker.Updating;
            if (session == null || !QuickTeleportPlugin.IsEnabled())
            {
                return true;
            }

            // Until the move is recorded, the area is reported as not ready, so the teleport
            // cannot finish before the player has been moved.
            if (!session.Policy.PlayerMoved)
            {
                __result = false;
                return false;
            }

            var safety = session.Policy.Profile.ArrivalSafety;
            // TerrainOnly counts the area as ready once the zone containing the point is loaded,
            // skipping the original check. With no zone system it stays not ready.
            if (safety == ArrivalSafety.TerrainOnly)
            {
                if (ZoneSystem.instance == null)
                {
                    __result = false;
                    return false;
                }

                var zone = ZoneSystem.GetZone(point);
                __result = ZoneSystem.instance.IsZoneLoaded(zone);
                return false;
            }

            // Immediate reports ready at once. FullWorld falls through to the original check.
            if (safety == ArrivalSafety.Immediate)
            {
                __result = true;
                return false;
            }

            return true;
        }

        [HarmonyPostfix]
        private static void Postfix(ZNetScene __instance, ref bool __result)
        {
            TeleportSession session = TeleportTracker.Updating;
            if (session == null || !session.Policy.PlayerMoved || !QuickTeleportPlugin.IsEnabled())
            {
                return;
            }

            DestinationState? state = null;
            // Harmony runs this postfix even when the prefix skipped the original, so the policy
            // has the final say in every mode. A destination state is built from the scene's
            // current objects only under FullWorld and only when the original check succeeded;
            // otherwise the policy gets null.
            if (__result && session.Policy.Profile.ArrivalSafety == ArrivalSafety.FullWorld)
            {
                state = DestinationStateFactory.FromObjects(__instance.m_tempCurrentObjects);
            }

            __result = session.Policy.CanComplete(__result, state);
        }
    }
}
