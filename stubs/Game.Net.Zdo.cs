// Stand-in for the game's networked object data (ZDO, ZDOMan, ZNetView): every networked object gets a
// ZDO holding its prefab hash and position, kept by the session's ZDOMan, which raises
// m_onZDODestroyed when one is destroyed. ZDOs are not replicated between processes here.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private Vector3 m_position;
    private bool m_valid = true;

    public ZDO(ZDOID id, Vector3 position, int prefab)
    {
        m_uid = id;
        m_position = position;
        m_prefab = prefab;
    }

    public int GetPrefab()
    {
        return m_prefab;
    }

    public Vector3 GetPosition()
    {
        return m_position;
    }

    public bool IsValid()
    {
        return m_valid;
    }

    internal void Invalidate()
    {
        m_valid = false;
    }
}

public partial class ZDOMan
{
    public static ZDOMan instance;

    public Action<ZDO> m_onZDODestroyed;

    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(m_sessionID, m_nextUid++);
        ZDO zdo = new ZDO(id, position, prefabHash);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    /// <summary>Removes the ZDO and tells the m_onZDODestroyed subscribers (ZNetScene.Destroy calls this).</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid))
            return;
        m_onZDODestroyed?.Invoke(zdo);
        zdo.Invalidate();
    }

    public void ShutDown()
    {
        m_objectsByID.Clear();
        if (instance == this)
            instance = null;
    }
}

public partial class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        // A networked object gets its ZDO when it wakes, keyed by the hash of its prefab's name.
        if (ZDOMan.instance != null)
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.IsValid();
    }

    public string GetPrefabName()
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}
