// Stand-in for Valheim's Hud, which cannot be had here: the loading screen that fades to black while
// the local player teleports, at the rate that GetFadeDuration (which the plugin patches) gives.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public CanvasGroup m_loadingScreen = new CanvasGroup();

    public Hud()
    {
        instance = this;
    }

    /// <summary>
    /// The game's own fade time in seconds.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetFadeDuration(Player player) => 1f;

    /// <summary>
    /// Runs once a frame.
    /// </summary>
    public void UpdateBlackScreen(float dt)
    {
        var player = Player.m_localPlayer;
        var target = player != null && player.m_teleporting ? 1f : 0f;
        var duration = GetFadeDuration(player);
        var step = duration > 0f ? dt / duration : 1f;
        var alpha = m_loadingScreen.alpha;
        m_loadingScreen.alpha = alpha < target ? Math.Min(target, alpha + step) : Math.Max(target, alpha - step);
    }
}
