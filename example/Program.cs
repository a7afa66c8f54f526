/*
 * The start: does the host's part that the game and BepInEx do, and no more. It loads the
 * plug-ins as a dedicated server, lets the named players join, runs frames, has the game roll
 * drops and fight, and prints what comes out. Usage: [config folder] [player ...]. The .cfg stays
 * in the folder: edit its rules and run again.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using LanviTor;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// The LanviTor plug-in's GameObject: Frames sends it Update, and destroying it at the end runs
    /// its OnDestroy.
    /// </summary>
    private static GameObject _plugin;

    private static void Main(string[] args)
    {
        // Set before LoadPlugins, because each plug-in's constructor builds its .cfg path from
        // Paths.ConfigPath.
        Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config");
        string[] players = args.Length > 1 ? args[1..] : new[] { "Alice", "Bob", "Carol" };
        string cfg = Path.Combine(Paths.ConfigPath, LanviTorPlugin.PluginGuid + ".cfg");
        // Written only when missing, so rules edited by hand survive the next run.
        if (!File.Exists(cfg))
        {
            // First run: a few rules to show, which the plug-in keeps in its full .cfg.
            Directory.CreateDirectory(Paths.ConfigPath);
            // The config reader splits each line at its first '=', so the key is Rules and the
            // value is the rest, such as "* = 1.5, 0.25, 2.5; Wood = 1, 0.5, 3".
            File.WriteAllText(cfg, "[Drops]\nRules = * = 1.5, 0.25, 2.5; Wood = 1, 0.5, 3\n[Creatures]\n"
                + "Rules = Boar = health 1.5, size 1.2, taken 0.8; bosses = grouphealth off\n"
                + "[Drop chance]\nRules = Trophy* = 2, 0.5, 4\n");
        }

        // These set their static instance in Awake, which runs at once here, so they exist before
        // any plug-in's Awake.
        new GameObject("Game").AddComponent<Game>();
        new GameObject("ZNet").AddComponent<ZNet>();
        new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
        // Becomes ZRoutedRpc.instance with peer ID 1; calls to target 0 also run here.
        new ZRoutedRpc(1L);
        Chainloader.LoadPlugins(typeof(LanviTorPlugin).Assembly, typeof(CreatureLevelControl).Assembly);
        _plugin = Chainloader.PluginInfos[LanviTorPlugin.PluginGuid].Instance.gameObject;

        for (int i = 0; i < players.Length; i++)
        {
            Console.WriteLine("> " + players[i] + " joins");
            // Peer ID and host name both come from 100 + i, so the first player is peer 100.
            ZNet.instance.RPC_PeerInfo(new ZNetPeer(100 + i, players[i], "Steam_7656" + (100 + i)));
            Frames(1f);
        }
        Frames(3f);
        // Reading the companion's entries directly shows whatever values it holds at that moment,
        // whoever set them.
        ConfigFile cllc = Chainloader.PluginInfos["org.bepinex.plugins.creaturelevelcontrol"].Instance.Config;
        Console.WriteLine("> Creature level and loot mod: players for scaling " + PlayerRange(cllc));

        ItemDrop wood = Item("Wood", ItemDrop.ItemData.ItemType.Material, 50);
        ItemDrop sword = Item("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
        ItemDrop trophy = Item("TrophyBoar", ItemDrop.ItemData.ItemType.Trophy, 20);
        // The game stub's ScaleDrops returns the amount as rolled (2..4 gives 2, 3 or 4), so any
        // other number was changed by a patch.
        Console.WriteLine("> ScaleDrops: Wood 10 -> " + Game.ScaleDrops(wood.gameObject, 10)
            + ", Wood 2..4 -> " + Game.ScaleDrops(wood.gameObject, 2, 4)
            + ", SwordIron 1 -> " + Game.ScaleDrops(sword.m_itemData, 1)
            + ", TrophyBoar 1 -> " + Game.ScaleDrops(trophy.m_itemData, 1));
        var table = new DropTable();
        table.m_drops.Add(new DropTable.DropData { m_item = wood.gameObject });
        table.m_drops.Add(new DropTable.DropData { m_item = sword.gameObject, m_dontScale = true });
        Console.WriteLine("> DropTable of Wood and SwordIron (not scaled), 6 rolled: " + string.Join(", ", table.GetDropList(6).ConvertAll(g => g.name)));
        var pickable = new GameObject("Pickable_Wood").AddComponent<PickableItem>();
        pickable.m_itemPrefab = wood;
        pickable.m_stack = 4;
        Console.WriteLine("> PickableItem of 4 Wood: stack " + pickable.GetStackSize());

        Character boar = Creature("Boar", 100f, false);
        Character boss = Creature("Eikthyr", 500f, true);
        var drops = boar.gameObject.AddComponent<CharacterDrop>();
        // The stub keeps a drop when a roll in [0, 1) is under m_chance; printing it afterwards
        // shows whether it was changed.
        drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy.gameObject, m_chance = 0.1f });
        Console.WriteLine("> Boar drops (TrophyBoar at 10% in the game): " + string.Join(", ", drops.GenerateDropList().ConvertAll(g => g.name))
            + "; chance afterwards " + drops.m_drops[0].m_chance);
        // SetHealth caps at max health, so the boar starts below full while the boss stays full.
        boar.SetHealth(30f);
        foreach (Character c in new[] { boar, boss })
        {
            // The stub scales a creature's hit by 1 / (1 + 0.3 × (peers − 1)); with the three
            // default players 20 becomes 12.5 before any patch.
            c.RPC_Damage(0L, new HitData { m_damage = 20f });
            Console.WriteLine("> " + c.gameObject.name + " hit for 20: health " + c.GetHealth() + " of " + c.GetMaxHealth()
                + ", size " + c.transform.localScale.x + ", speed " + c.m_speed);
        }

        Console.WriteLine("> The first boss is defeated");
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        Frames(3f);
        Console.WriteLine("> " + players[0] + " leaves");
        ZNet.instance.Disconnect(ZNet.instance.GetPeers()[0]);
        Frames(1f);
        // The stub runs OnDestroy at once, so the range printed next already follows the plug-in's
        // shutdown.
        UnityEngine.Object.Destroy(_plugin);
        Console.WriteLine("> Plug-in destroyed. Creature level and loot mod: players for scaling " + PlayerRange(cllc));
    }

    /// <summary>
    /// Runs ten frames a second of game time.
    /// </summary>
    private static void Frames(float seconds)
    {
        for (float t = 0f; t < seconds; t += 0.1f)
        {
            Time.unscaledTime += 0.1f;
            // Only the plug-in's GameObject gets Update; the companion's gets none.
            _plugin.SendMessage("Update");
        }
    }

    private static ItemDrop Item(string name, ItemDrop.ItemData.ItemType type, int maxStack)
    {
        var go = new GameObject(name);
        ItemDrop item = go.AddComponent<ItemDrop>();
        item.m_itemData.m_dropPrefab = go;
        item.m_itemData.m_shared.m_itemType = type;
        item.m_itemData.m_shared.m_maxStackSize = maxStack;
        return item;
    }

    private static Character Creature(string name, float health, bool boss)
    {
        var go = new GameObject(name + "(Clone)");
        go.AddComponent<ZNetView>();
        // Inactive, so Character's Awake waits for SetActive(true) after m_health is set;
        // otherwise max health would come from the default 10.
        go.SetActive(false);
        Character c = go.AddComponent<Character>();
        c.m_health = health;
        c.m_boss = boss;
        go.SetActive(true);
        return c;
    }

    private static string PlayerRange(ConfigFile cfg)
    {
        return cfg[new ConfigDefinition("1 - General", "Minimum player count for multiplayer scaling")].BoxedValue + ".."
            + cfg[new ConfigDefinition("1 - General", "Maximum player count for multiplayer scaling")].BoxedValue;
    }
}
