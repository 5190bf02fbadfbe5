// Stand-in for the game's network and core services (global namespace): ZDO stores, network views,
// routed calls, input, localisation and messages. One process is one peer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the UTF-16 code units: the same string gives the same hash in every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The game's own stable string hash is a different function, so the hashes this stub
            // makes do not match those stored by the real game.
            uint hash = 2166136261;
            foreach (char c in str) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_bakeTimer = "bakeTimer".GetStableHashCode();
    public static readonly int s_spawnOre = "spawnOre".GetStableHashCode();
    public static readonly int s_spawnAmount = "spawnAmount".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_cheatedQueued = "cheatedQueued".GetStableHashCode();
}

/// <summary>A networked object's data: values by hash, one store per type, and an owner.</summary>
public class ZDO
{
    private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> _longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> _strings = new Dictionary<int, string>();
    private long _owner;
    public ZDOID m_uid;
    public uint DataRevision { get; private set; }

    public ZDO(ZDOID uid, long owner) { m_uid = uid; _owner = owner; }

    public float GetFloat(int hash, float defaultValue = 0f) => _floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => _ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => _longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => _strings.TryGetValue(hash, out var v) ? v : defaultValue;

    public void Set(int hash, float value) { _floats[hash] = value; DataRevision++; }
    public void Set(int hash, int value, bool okForNotOwner = false) { _ints[hash] = value; DataRevision++; }
    public void Set(int hash, long value) { _longs[hash] = value; DataRevision++; }
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(int hash, string value) { _strings[hash] = value; DataRevision++; }

    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);

    public bool HasOwner() => _owner != 0L;
    public bool IsOwner() => _owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) => _owner = uid;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static readonly long SessionID = 1000L + Environment.ProcessId;
    private uint _nextId;
    /// <summary>ZDOs forced out to other peers, kept for the driver.</summary>
    public readonly List<(long peer, ZDOID id)> m_forcedSends = new List<(long, ZDOID)>();

    public static long GetSessionID() => SessionID;
    public ZDO CreateNewZDO() => new ZDO(new ZDOID(SessionID, ++_nextId), SessionID);
    public void ForceSendZDO(long peerID, ZDOID id) => m_forcedSends.Add((peerID, id));
}

internal static class RpcTable
{
    internal static void Invoke(Dictionary<string, Delegate> table, string method, long sender, object[] args)
    {
        if (!table.TryGetValue(method, out var handler)) return;
        var all = new object[args.Length + 1];
        all[0] = sender;
        args.CopyTo(all, 1);
        handler.DynamicInvoke(all);
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO();
    }

    private void OnDestroy() => m_zdo = null;

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID()); }

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

    /// <summary>Sent to the owner: its handler runs here, with this session as sender.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);
    /// <summary>
    /// targetID is ignored: the handler always runs in this process, whereas the game sends the
    /// call over the network to the target peer, or to every peer for Everybody.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo != null) RpcTable.Invoke(m_functions, method, ZDOMan.GetSessionID(), parameters);
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZNetPeer(long uid) { m_uid = uid; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>True when this process hosts the world; a client has a server peer instead.</summary>
    public bool m_isServer = true;
    public ZNetPeer m_serverPeer;

    private void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsServer() => m_isServer;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_serverPeer;
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    /// <summary>Calls addressed to other peers, kept so the driver can read them and hand them on.</summary>
    public readonly List<(long target, string method, object[] args)> m_sent = new List<(long, string, object[])>();

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZDOMan.GetSessionID();
        if (targetPeerID != self) m_sent.Add((targetPeerID, methodName, parameters));
        if (targetPeerID == self || targetPeerID == Everybody) RpcTable.Invoke(m_functions, methodName, self, parameters);
    }

    /// <summary>A call arriving from another peer: runs this peer's handler.</summary>
    public void Deliver(long sender, string methodName, params object[] parameters) => RpcTable.Invoke(m_functions, methodName, sender, parameters);
}

public class ZInput
{
    private static readonly Dictionary<string, int> Buttons = new Dictionary<string, int>();

    /// <summary>The device: the button or key is down during the next frame.</summary>
    public static void Press(string button) => Buttons[button] = Time.frameCount + 1;
    public static void Press(KeyCode key) => Input.Press(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Buttons.TryGetValue(name, out var f) && f == Time.frameCount;
    /// <summary>
    /// In this stub GetButton is true only in the press frame, the same as GetButtonDown, while the
    /// game's GetButton stays true for as long as the button is held.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => GetButtonDown(name);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => Buttons.TryGetValue(name, out var f) && f + 1 == Time.frameCount;
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
}

public static class Utils
{
    /// <summary>The name before any "(Clone)" or other bracketed suffix.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        var name = gameObject.name;
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }
}

public class Localization
{
    public static Localization instance { get; set; }
    private string m_language = "English";
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;

    /// <summary>Replaces each $token by its translation; unknown tokens keep their word.</summary>
    public string Localize(string text) => text == null ? null :
        Regex.Replace(text, @"\$[A-Za-z0-9_]+", m => m_translations.TryGetValue(m.Value.Substring(1), out var t) ? t : m.Value.Substring(1));
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<(MessageType type, string text)> m_shown = new List<(MessageType, string)>();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text)
    {
        m_shown.Add((type, text));
        System.Console.WriteLine("[Message " + type + "] " + text);
    }
}
