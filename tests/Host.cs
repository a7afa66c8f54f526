/*
 * The host's part for the tests, as one shared fixture: loads the plug-ins once through the
 * chainloader, as BepInEx does, with old rule files in the config folder, then runs sessions and
 * frames. The plug-in's state is static, so the tests run one at a time.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using LanviTor;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Host
{
    public static readonly string ConfigPath = Directory.CreateTempSubdirectory("lanvitor").FullName;
    public static readonly LanviTorPlugin Plugin;
    public static readonly ConfigFile Cllc;
    public static readonly string LoadLog;
    public static readonly string LoadedCfg;
    private static readonly StringWriter Log = new StringWriter();
    private static DateTime _stamp = DateTime.UtcNow;

    static Host()
    {
        Console.SetOut(Log);
        Paths.ConfigPath = ConfigPath;
        File.WriteAllText(Path.Combine(ConfigPath, "renritix.lanvitor.drops.txt"), "# old rules\nWood = 3, 0, 3  # note\n");
        File.WriteAllText(Path.Combine(ConfigPath, "renritix.lanvitor.creatures.txt"), "Boar = health 2\nTroll = size 1.1\n");
        Chainloader.LoadPlugins(typeof(LanviTorPlugin).Assembly, typeof(CreatureLevelControl).Assembly);
        Plugin = (LanviTorPlugin)Chainloader.PluginInfos[LanviTorPlugin.PluginGuid].Instance;
        Cllc = Chainloader.PluginInfos["org.bepinex.plugins.creaturelevelcontrol"].Instance.Config;
        LoadedCfg = File.ReadAllText(Plugin.Config.ConfigFilePath);
        LoadLog = TakeLog();
    }

    /// <summary>
    /// Starts a server session with every setting at its default but the rules given, and runs
    /// the first file check, which applies and broadcasts them.
    /// </summary>
    public static void Server(string drops = "", string creatures = "", string chances = "", bool dedicated = true)
    {
        End();
        Set("General", "Enabled", true);
        Set("General", "Core players", "");
        Set("General", "Max players counted", 10);
        Set("Drop chance", "Enabled", true);
        Set("Creature level and loot control", "Global player scaling", true);
        Set("Drops", "Rules", drops);
        Set("Creatures", "Rules", creatures);
        Set("Drop chance", "Rules", chances);
        Session(true, dedicated);
        Sync();
    }

    /// <summary>
    /// A client session connected to the server, peer 1.
    /// </summary>
    public static void Client()
    {
        End();
        Session(false, false);
        ZNet.instance.RPC_PeerInfo(new ZNetPeer(1L, "", "server"));
    }

    private static void Session(bool server, bool dedicated)
    {
        new GameObject("Game").AddComponent<Game>().m_playerProfile.m_playerName = "Host";
        ZNet net = new GameObject("ZNet").AddComponent<ZNet>();
        net.m_isServer = server;
        net.m_isDedicated = dedicated;
        new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
        new ZRoutedRpc(server ? 1L : 2L);
    }

    /// <summary>
    /// Ends the session as the game does: ZNet is gone for a frame.
    /// </summary>
    public static void End()
    {
        if (ZNet.instance != null) UnityEngine.Object.Destroy(ZNet.instance.gameObject);
        Frame();
    }

    public static void Frame(float seconds = 0.1f)
    {
        Time.unscaledTime += seconds;
        Plugin.gameObject.SendMessage("Update");
    }

    /// <summary>
    /// Passes the file check interval.
    /// </summary>
    public static void Sync() { Frame(16f); }

    public static void Set(string section, string key, object value)
    {
        Plugin.Config[new ConfigDefinition(section, key)].BoxedValue = value;
        Touch();
    }

    /// <summary>
    /// Gives the .cfg a later write time: file times are coarse, and writes a few milliseconds
    /// apart can share one, which the server would take for no change.
    /// </summary>
    public static void Touch()
    {
        _stamp = _stamp.AddSeconds(1);
        File.SetLastWriteTimeUtc(Plugin.Config.ConfigFilePath, _stamp);
    }

    public static string TakeLog()
    {
        string text = Log.ToString();
        Log.GetStringBuilder().Clear();
        return text;
    }

    public static ZNetPeer Join(long uid, string name, string hostName = null)
    {
        var peer = new ZNetPeer(uid, name, hostName ?? "Steam_" + uid);
        ZNet.instance.RPC_PeerInfo(peer);
        return peer;
    }

    /// <summary>
    /// Rules and player count of the last sync the server sent.
    /// </summary>
    public static (string rules, int players) LastSync()
    {
        var call = ZRoutedRpc.instance.m_sent.FindLast(c => c.method == "LanviTor_Sync");
        return ((string)call.parameters[0], (int)call.parameters[1]);
    }

    public static ItemDrop Item(string name, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material, int maxStack = 50)
    {
        var go = new GameObject(name);
        ItemDrop item = go.AddComponent<ItemDrop>();
        item.m_itemData.m_dropPrefab = go;
        item.m_itemData.m_shared.m_itemType = type;
        item.m_itemData.m_shared.m_maxStackSize = maxStack;
        return item;
    }

    /// <summary>
    /// Spawns a networked creature; setup runs before its Awake.
    /// </summary>
    public static Character Creature(string name, float health, Action<Character> setup = null)
    {
        var go = new GameObject(name + "(Clone)");
        go.AddComponent<ZNetView>();
        go.SetActive(false);
        Character c = go.AddComponent<Character>();
        c.m_health = health;
        if (setup != null) setup(c);
        go.SetActive(true);
        return c;
    }
}
