// Stand-in for the game's network objects: a view that gives each scene instance its ZDO, and a
// ZDO that stores values by key and has an owner that can be handed to another peer.
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    private static bool m_forceDisableInit = false;
    public bool m_persistent;
    private ZDO m_zdo;

    private void Awake()
    {
        if (!m_forceDisableInit)
            m_zdo = new ZDO();
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}

public class ZDO
{
    /// <summary>
    /// This peer; a new ZDO is owned by it.
    /// </summary>
    public const long LocalPeer = 1L;

    private readonly Dictionary<string, object> values = new Dictionary<string, object>();
    private long m_owner = LocalPeer;

    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == LocalPeer;

    public int GetInt(string name, int defaultValue = 0) => values.TryGetValue(name, out object value) && value is int number ? number : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => values.TryGetValue(name, out object value) && value is float number ? number : defaultValue;
    public string GetString(string name, string defaultValue = "") => values.TryGetValue(name, out object value) && value is string text ? text : defaultValue;
    public void Set(string name, int value) => values[name] = value;
    public void Set(string name, float value) => values[name] = value;
    public void Set(string name, string value) => values[name] = value;
}
