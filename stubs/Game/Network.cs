// Stand-in for the game's network objects (ZNet peers, ZNetView, ZDO): not the game. One process
// holds every peer: an RPC sent to a connected peer runs the handler registered under its name
// right away, with ZNet.GetUID() reading that peer while it runs. RPCs to a peer that is not
// connected are dropped.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

public static class ZNet
{
    private static readonly HashSet<long> Peers = new HashSet<long>();
    private static long s_uid, s_lastPeer;

    public static long GetUID() => s_uid;

    public static long Connect()
    {
        Peers.Add(++s_lastPeer);
        return s_lastPeer;
    }

    public static void Disconnect(long uid) => Peers.Remove(uid);
    public static bool IsConnected(long uid) => Peers.Contains(uid);

    /// <summary>Runs code as the given peer.</summary>
    public static void Run(long uid, Action action)
    {
        long previous = s_uid;
        s_uid = uid;
        try { action(); }
        finally { s_uid = previous; }
    }

    internal static void Reset()
    {
        Peers.Clear();
        s_lastPeer = 0;
        s_uid = Connect();
    }
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    private static uint s_lastId;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private long m_owner;
    public ZDOID m_uid;

    public ZDO(long owner)
    {
        m_owner = owner;
        m_uid = new ZDOID { UserID = owner, ID = ++s_lastId };
    }

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public int GetInt(string name, int defaultValue = 0) => m_values.TryGetValue(name, out object value) && value is int result ? result : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => m_values.TryGetValue(name, out object value) && value is bool result ? result : defaultValue;
    public string GetString(string name, string defaultValue = "") => m_values.TryGetValue(name, out object value) && value is string result ? result : defaultValue;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, bool value) => m_values[name] = value;
    public void Set(string name, string value) => m_values[name] = value;
}

public class ZNetView : MonoBehaviour
{
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    private ZDO m_zdo;

    /// <summary>A new object's ZDO is owned by the peer that made it.</summary>
    private void Awake() => m_zdo = new ZDO(ZNet.GetUID());
    private void OnDestroy() => m_zdo = null;

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZNet.GetUID();
    public void ClaimOwnership() => m_zdo.SetOwner(ZNet.GetUID());

    public void Register<T>(string name, Action<long, T> function) => m_functions[name] = function;
    public void Register<T1, T2>(string name, Action<long, T1, T2> function) => m_functions[name] = function;
    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> function) => m_functions[name] = function;
    public void Unregister(string name) => m_functions.Remove(name);

    /// <summary>Runs, as the target peer, the handler registered under the name; the sender is this peer.</summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (!ZNet.IsConnected(target) || !m_functions.TryGetValue(method, out Delegate function)) return;
        var arguments = new object[parameters.Length + 1];
        arguments[0] = ZNet.GetUID();
        parameters.CopyTo(arguments, 1);
        ZNet.Run(target, () =>
        {
            try { function.DynamicInvoke(arguments); }
            catch (TargetInvocationException exception) { ExceptionDispatchInfo.Capture(exception.InnerException).Throw(); }
        });
    }
}
