/*
 * Stand-in for the game's own classes that LanviTor patches or reads, not the game: no world, no
 * real network. Names and m_ fields follow the game's. Each class does the plain work its callers
 * expect, and the host (example/, tests/) builds the scene and delivers the network's messages.
 * Every method that LanviTor patches is kept out of inlining, so its calls reach the patches.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_enemyDamageRate = 1f;
    public static float m_playerDamageRate = 1f;
    public static float m_enemySpeedSize = 1f;
    /// <summary>
    /// The local player's profile; a dedicated server has none of its own.
    /// </summary>
    public PlayerProfile m_playerProfile = new PlayerProfile();
    private List<ItemDrop.ItemData.ItemType> m_nonScaledDropTypes = new List<ItemDrop.ItemData.ItemType> { ItemDrop.ItemData.ItemType.Trophy };

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int ScaleDrops(GameObject drop, int amount)
    {
        return ScaleDrops(drop.GetComponent<ItemDrop>().m_itemData, amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int ScaleDrops(GameObject drop, int min, int max)
    {
        return ScaleDrops(drop.GetComponent<ItemDrop>().m_itemData, min, max);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int ScaleDrops(ItemDrop.ItemData data, int min, int max)
    {
        return ScaleDrops(data, min + (int)(UnityEngine.Random.value * (max - min + 1)));
    }

    /// <summary>
    /// The world's resource rate is 1 here, so the amount stays as rolled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int ScaleDrops(ItemDrop.ItemData data, int amount)
    {
        return amount;
    }

    /// <summary>
    /// Scale of the damage that creatures take: each player beyond the first makes them 30%
    /// tougher. There are no positions here, so every player online counts as near.
    /// </summary>
    public float GetDifficultyDamageScaleEnemy(Vector3 position)
    {
        int players = ZNet.instance == null ? 1 : Math.Max(1, ZNet.instance.GetPeers().Count);
        return 1f / (1f + 0.3f * (players - 1));
    }
}

public class PlayerProfile
{
    public string m_playerName = "";

    public string GetName() { return m_playerName; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public bool m_isDedicated = true;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsServer() { return m_isServer; }
    public bool IsDedicated() { return m_isDedicated; }

    /// <summary>
    /// Every connection, ready or still joining.
    /// </summary>
    public List<ZNetPeer> GetPeers() { return m_peers; }

    /// <summary>
    /// A client's one connection is the server.
    /// </summary>
    public ZNetPeer GetServerPeer() { return m_isServer || m_peers.Count == 0 ? null : m_peers[0]; }

    /// <summary>
    /// Arrives when a peer has joined: the connection becomes a ready player.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZNetPeer peer)
    {
        if (!m_peers.Contains(peer)) m_peers.Add(peer);
        peer.m_ready = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ZSocket m_socket;
    public bool m_ready;

    public ZNetPeer(long uid, string playerName, string hostName)
    {
        m_uid = uid;
        m_playerName = playerName;
        m_socket = new ZSocket(hostName);
    }

    public bool IsReady() { return m_ready; }
}

public class ZSocket
{
    private readonly string m_hostName;

    public ZSocket(string hostName) { m_hostName = hostName; }

    public string GetHostName() { return m_hostName; }
}

/// <summary>
/// Calls by method name between peers. A call to another peer is kept in m_sent for the host to
/// deliver; the host hands a call that arrives to HandleRoutedRPC.
/// </summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public readonly List<(long target, string method, object[] parameters)> m_sent = new List<(long, string, object[])>();
    private readonly long m_id;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    /// <param name="id">This machine's peer ID.</param>
    public ZRoutedRpc(long id)
    {
        m_id = id;
        instance = this;
    }

    public void Register(string name, Action<long> f)
    {
        m_functions[name] = (sender, p) => f(sender);
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions[name] = (sender, p) => f(sender, (T)p[0], (U)p[1]);
    }

    /// <summary>
    /// Target 0 is everybody, this machine included.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != m_id) m_sent.Add((targetPeerID, methodName, parameters));
        if (targetPeerID == 0L || targetPeerID == m_id) HandleRoutedRPC(m_id, methodName, parameters);
    }

    public void HandleRoutedRPC(long sender, string methodName, params object[] parameters)
    {
        Action<long, object[]> f;
        if (m_functions.TryGetValue(methodName, out f)) f(sender, parameters);
    }
}

public class ZNetView : MonoBehaviour
{
    public bool m_isOwner = true;

    /// <summary>
    /// A networked object is valid while there is a session.
    /// </summary>
    public bool IsValid() { return ZNet.instance != null; }
    public bool IsOwner() { return m_isOwner; }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name); }
    public void SetGlobalKey(string name) { m_globalKeys.Add(name); }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, Material, OneHandedWeapon, Trophy }

        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public ItemType m_itemType = ItemType.Material;
        }
    }
}

public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();

    public class DropData
    {
        public GameObject m_item;
        public bool m_dontScale;
    }

    /// <summary>
    /// Rolls amount entries, each one unit of an item picked at random.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList(int amount)
    {
        var list = new List<GameObject>();
        for (int i = 0; i < amount && m_drops.Count > 0; i++)
            list.Add(m_drops[(int)(UnityEngine.Random.value * m_drops.Count)].m_item);
        return list;
    }
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    public class Drop
    {
        public GameObject m_prefab;
        public float m_chance = 1f;
    }

    /// <summary>
    /// Keeps each drop whose roll falls under its chance.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GenerateDropList()
    {
        var list = new List<GameObject>();
        foreach (Drop drop in m_drops)
            if (UnityEngine.Random.value < drop.m_chance) list.Add(drop.m_prefab);
        return list;
    }
}

public class PickableItem : MonoBehaviour
{
    public ItemDrop m_itemPrefab;
    public int m_stack = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetStackSize() { return m_stack; }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, Monsters, Boss }

    private static readonly List<Character> s_characters = new List<Character>();

    /// <summary>
    /// Health of the kind before any scaling; SetupMaxHealth makes the max health from it.
    /// </summary>
    public float m_health = 10f;
    public Faction m_faction = Faction.Monsters;
    public bool m_boss;
    public bool m_tamed;
    public bool m_inInterior;
    public float m_speed = 10f, m_walkSpeed = 5f, m_runSpeed = 10f, m_crouchSpeed = 2f, m_swimSpeed = 2f;
    private ZNetView m_nview;
    private float m_currentHealth;
    private float m_maxHealth;

    /// <summary>
    /// A new creature gets its max health set up here; one loaded with a saved max health (set
    /// before it was activated) keeps it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = gameObject.GetComponent<ZNetView>();
        s_characters.Add(this);
        if (m_maxHealth <= 0f) SetupMaxHealth();
    }

    private void OnDestroy() { s_characters.Remove(this); }

    public static List<Character> GetAllCharacters() { return s_characters; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxHealthBase() { return m_health; }

    private void SetupMaxHealth() { SetMaxHealth(GetMaxHealthBase()); }

    /// <summary>
    /// A creature at full health, or a new one, stays at full health.
    /// </summary>
    public void SetMaxHealth(float health)
    {
        if (m_currentHealth >= m_maxHealth) m_currentHealth = health;
        m_maxHealth = health;
        m_currentHealth = Math.Min(m_currentHealth, health);
    }

    public float GetMaxHealth() { return m_maxHealth; }
    public float GetHealth() { return m_currentHealth; }
    public void SetHealth(float health) { m_currentHealth = Math.Min(health, m_maxHealth); }
    public bool IsDead() { return m_currentHealth <= 0f; }
    public bool IsTamed() { return m_tamed; }
    public bool IsBoss() { return m_boss; }
    public bool IsPlayer() { return m_faction == Faction.Players; }
    public Faction GetFaction() { return m_faction; }
    public bool InInterior() { return m_inInterior; }

    /// <summary>
    /// A hit arriving over the network. Hits on creatures are scaled by the group-health scale.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!IsPlayer() && Game.instance != null) hit.ApplyModifier(Game.instance.GetDifficultyDamageScaleEnemy(transform.position));
        ApplyDamage(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyDamage(HitData hit)
    {
        m_currentHealth = Math.Max(0f, m_currentHealth - hit.m_damage);
    }
}

public class HitData
{
    public float m_damage;
    /// <summary>
    /// The game keeps the attacker's network ID; with no network the stand-in keeps the attacker.
    /// </summary>
    public Character m_attacker;

    public Character GetAttacker() { return m_attacker; }
    public void ApplyModifier(float multiplier) { m_damage *= multiplier; }
}
