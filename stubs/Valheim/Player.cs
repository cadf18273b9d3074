// Stand-in for Valheim's Player, which cannot be had here: only the teleport members that the plugin
// patches or reads and that the example host calls. The patched methods are not inlined, so that the
// plugin's Harmony patches reach every caller.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : MonoBehaviour
{
    // The game's time from the start of a teleport until the player is moved.
    private const float DistantMoveTime = 8f;
    private const float MoveTime = 2f;

    public static Player m_localPlayer;

    public ZNetView m_nview;
    public bool m_teleporting;
    public float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;
    private bool m_distantTeleport;
    private bool m_teleportMoved;

    /// <summary>
    /// Refused (false) while a teleport is under way.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting)
            return false;

        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        m_distantTeleport = distantTeleport;
        m_teleportMoved = false;
        return true;
    }

    /// <summary>
    /// Places the player once the timer passes the move time, then ends the teleport in the frame
    /// when the destination area is ready.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
            return;

        m_teleportTimer += dt;
        if (!m_teleportMoved && m_teleportTimer > (m_distantTeleport ? DistantMoveTime : MoveTime))
        {
            transform.position = m_teleportTargetPos;
            m_teleportMoved = true;
        }

        if (m_teleportMoved && ZNetScene.instance.IsAreaReady(m_teleportTargetPos))
            m_teleporting = false;
    }

    /// <summary>
    /// The teleport that another peer routes to this player.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_TeleportTo(long sender, Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        TeleportTo(pos, rot, distantTeleport);
    }
}
