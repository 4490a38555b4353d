/*
 * Stands in for the game's network (the game can't be had here). One process plays every peer:
 * this peer is also the server. ZNet (dedicated flag, world, connected peers, network time),
 * admin list, peers and their RPC link with its last ping, routed RPCs delivered at once to this peer's
 * handlers, the prefab scene, and net views whose ZDO keeps values per key and an owner.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class World
{
    public string m_name;
}

public class ZNet : MonoBehaviour
{
    private const long Uid = 1L;
    public static ZNet instance;
    public static World World;
    // Set by the host that starts the game as a dedicated server.
    public bool m_dedicated;
    public List<ZNetPeer> m_peers = new();
    // Player ids of the server's admins, filled by whoever runs the server (the game keeps the
    // list in a file beside the world).
    public List<long> m_adminList = new();

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public static long GetUID() => Uid;

    public bool IsDedicated() => m_dedicated;

    public List<ZNetPeer> GetConnectedPeers() => m_peers;

    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(Time.time);
}

public class ZNetPeer
{
    public string m_playerName;
    public ZRpc m_rpc;
}

public class ZRpc
{
    private static float m_timeout = 30f;
    // Connected now; no later ping arrives here.
    private readonly float m_pingTime = Time.time;

    public float GetTimeSinceLastPing() => Time.time - m_pingTime;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new();

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name] = (sender, args) => f(sender, args[0] is T t ? t : (T)Convert.ChangeType(args[0], typeof(T)));

    // Only everybody (0) and this peer, which is also the server, are reachable here.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if ((targetPeerID == 0L || targetPeerID == ZNet.GetUID()) && m_functions.TryGetValue(methodName, out var f))
            f(ZNet.GetUID(), parameters);
    }

    public long GetServerPeerID() => ZNet.GetUID();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO { m_owner = ZNet.GetUID() };

    public bool IsValid() => m_zdo != null;

    public bool IsOwner() => m_zdo.m_owner == ZNet.GetUID();

    public ZDO GetZDO() => m_zdo;
}

public class ZDO
{
    public long m_owner;
    private readonly Dictionary<int, object> m_values = new();

    public float GetFloat(int hash, float defaultValue = 0f) => m_values.TryGetValue(hash, out object v) && v is float f ? f : defaultValue;

    public long GetLong(int hash, long defaultValue = 0L) => m_values.TryGetValue(hash, out object v) && v is long l ? l : defaultValue;

    public void Set(int hash, float value) => m_values[hash] = value;

    public void Set(int hash, long value) => m_values[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetHashCode();
    public static readonly int s_timeOfDeath = "timeOfDeath".GetHashCode();
    public static readonly int s_owner = "owner".GetHashCode();
}
