// Stand-ins for Valheim's network and world classes (ZNet, ZNetScene, ZoneSystem, ZDO, ZNetView), which
// cannot be had here: the objects and zones that the example host loads, and what the plugin reads of
// them. Nothing is sent over a network.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public float m_periodicSendTimer;
    public Vector3 m_referencePosition;

    public ZNet()
    {
        instance = this;
    }

    public void SetReferencePosition(Vector3 pos)
    {
        m_referencePosition = pos;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    /// <summary>
    /// Every object loaded in the world.
    /// </summary>
    public readonly List<ZDO> m_objects = new List<ZDO>();
    public readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();

    public ZNetScene()
    {
        instance = this;
    }

    /// <summary>
    /// True when the point's zone is loaded; m_tempCurrentObjects then holds the objects in that zone.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAreaReady(Vector3 point)
    {
        var zone = ZoneSystem.GetZone(point);
        if (!ZoneSystem.instance.IsZoneLoaded(zone))
            return false;

        m_tempCurrentObjects.Clear();
        foreach (var zdo in m_objects)
        {
            if (ZoneSystem.GetZone(zdo.GetPosition()) == zone)
                m_tempCurrentObjects.Add(zdo);
        }
        return true;
    }
}

public class ZoneSystem : MonoBehaviour
{
    private const float ZoneSize = 64f;

    public static ZoneSystem instance;

    public readonly HashSet<Vector2i> m_loadedZones = new HashSet<Vector2i>();

    public ZoneSystem()
    {
        instance = this;
    }

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i((int)Math.Floor(point.x / ZoneSize), (int)Math.Floor(point.z / ZoneSize));

    public bool IsZoneLoaded(Vector2i zone) => m_loadedZones.Contains(zone);
}

public readonly record struct Vector2i(int x, int y);

public readonly record struct ZDOID(long UserID, uint ID);

public class ZDO
{
    public ZDOID m_uid;
    private Vector3 m_position;

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    /// <summary>
    /// Raised by every change of the object's data.
    /// </summary>
    public uint DataRevision { get; private set; }

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        DataRevision++;
    }
}

public class ZNetView : MonoBehaviour
{
    private readonly ZDO m_zdo;

    public ZNetView(ZDO zdo)
    {
        m_zdo = zdo;
    }

    public ZDO GetZDO() => m_zdo;
}
