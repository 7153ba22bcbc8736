// Stand-in for the game's player character (Player): the local player stands at a position the host moves
// it to, tells ZNet its reference position every frame, hovers the nearest object within reach, and loads
// the profile's map data into the map when it becomes the local player (the map explores around it each
// frame, see Minimap). No movement physics, inventory or skills.
using UnityEngine;

public partial class Player : Character
{
    public static Player m_localPlayer;

    /// <summary>How far from the player an object can be hovered (and so picked or inspected).</summary>
    public float m_maxInteractDistance = 5f;

    private GameObject m_hovering;

    private void OnDestroy()
    {
        if (m_localPlayer == this)
            m_localPlayer = null;
    }

    private void Update()
    {
        if (m_localPlayer != this)
            return;
        ZNet.instance?.SetReferencePosition(transform.position);
        UpdateHover();
    }

    /// <summary>Makes this the player the machine plays, with the profile's saved map for this world.</summary>
    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        m_name = GetPlayerName();
        byte[] mapData = Game.instance != null ? Game.instance.GetPlayerProfile().GetMapData() : null;
        if (mapData != null && Minimap.instance != null)
            Minimap.instance.SetMapData(mapData);
    }

    public long GetPlayerID()
    {
        return Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
    }

    public string GetPlayerName()
    {
        return Game.instance != null ? Game.instance.GetPlayerProfile().GetName() : "";
    }

    /// <summary>Moves the player to a place in the world at once.</summary>
    public void TeleportTo(Vector3 pos)
    {
        transform.position = pos;
    }

    public GameObject GetHoverObject()
    {
        return m_hovering;
    }

    /// <summary>The nearest collider within reach that is not the player's own.</summary>
    private void UpdateHover()
    {
        m_hovering = null;
        float best = float.MaxValue;
        foreach (Collider collider in Physics.OverlapSphere(transform.position, m_maxInteractDistance))
        {
            if (collider.transform.root == transform.root)
                continue;
            float distance = (collider.transform.position - transform.position).sqrMagnitude;
            if (distance < best)
            {
                best = distance;
                m_hovering = collider.gameObject;
            }
        }
    }
}
