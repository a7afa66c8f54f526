/*
 * Jobs 1-5 and 13: load, server rules, player count, client sync, master switch, no state.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LanviTor;
using Xunit;

/// <summary>
/// Drives server and client sessions from start to finish through the Host fixture, covering
/// load-time config, reloads on file change, player counting, the request and sync RPCs, the master
/// switch, and behaviour with no session. Assertions read the rules and player count from the last
/// LanviTor_Sync call recorded on ZRoutedRpc, or infer the count from ScaleDrops under a Wood rule
/// of "1, 1, 10", whose factor equals the player count. Changes to the .cfg show only after
/// Host.Sync moves time past the file check interval.
/// </summary>
public class ServerTests
{
    [Fact]
    public void Load_binds_every_entry_moves_old_rules_and_patches()
    {
        // When the old rules were moved into the cfg, the trailing comment was dropped from the
        // drops line and the creature lines were joined with semicolons.
        foreach (string line in new[] { "[General]", "Enabled = true", "Core players = ", "Max players counted = 10",
            "Files check interval seconds = 15", "[Diagnostics]", "Log every recount = false", "Global player scaling = true",
            "Refresh max health = true", "[Drops]", "Rules = Wood = 3, 0, 3", "Rules = Boar = health 2; Troll = size 1.1", "[Drop chance]" })
            Assert.Contains(line, Host.LoadedCfg);
        // The old rule files are deleted once they are moved.
        Assert.Empty(Directory.GetFiles(Host.ConfigPath, "*.txt"));
        Assert.Contains("[Info   : LanviTor] LanviTor 1.3.0 loaded", Host.LoadLog);

        Host.Server(drops: "Wood = 3, 0, 3");
        // 2 × 3 = 6.
        Assert.Equal(6, Game.ScaleDrops(Host.Item("Wood").gameObject, 2));
    }

    [Fact]
    public void Server_reloads_an_edited_cfg_applies_it_and_broadcasts_once()
    {
        Host.Server();
        ZRoutedRpc.instance.m_sent.Clear();
        Host.TakeLog();
        // With the cfg untouched, a sync interval passes with no reload and no broadcast.
        Host.Sync();
        Assert.DoesNotContain("Config reloaded", Host.TakeLog());
        Assert.Empty(ZRoutedRpc.instance.m_sent);

        string path = Host.Plugin.Config.ConfigFilePath;
        string text = File.ReadAllText(path);
        // Each rule is inserted right after its own section's Rules = key, and then the write time
        // is moved forward.
        text = Regex.Replace(text, @"(\[Drops\][^\[]*Rules = )", "${1}Wood = 2, 0, 2");
        text = Regex.Replace(text, @"(\[Creatures\][^\[]*Rules = )", "${1}Boar = health 2");
        text = Regex.Replace(text, @"(\[Drop chance\][^\[]*Rules = )", "${1}Trophy* = 3");
        File.WriteAllText(path, text);
        Host.Touch();
        // One second is short of the check interval, so nothing is sent yet.
        Host.Frame(1f);
        Assert.Empty(ZRoutedRpc.instance.m_sent);
        Host.Sync();
        Assert.Contains("Config reloaded", Host.TakeLog());
        // A single broadcast to target 0 carries all three sections, joined by the #@creatures and
        // #@chance markers.
        var sent = Assert.Single(ZRoutedRpc.instance.m_sent);
        Assert.Equal(0L, sent.target);
        Assert.Equal("Wood = 2, 0, 2\n#@creatures\nBoar = health 2\n#@chance\nTrophy* = 3", Host.LastSync().rules);
        Assert.Equal(4, Game.ScaleDrops(Host.Item("Wood").gameObject, 2));
        Assert.Equal(200f, Host.Creature("Boar", 100f).GetMaxHealth());
        // A further interval without edits adds no second broadcast.
        Host.Sync();
        Assert.Single(ZRoutedRpc.instance.m_sent);
    }

    [Fact]
    public void Joins_and_leaves_recount_core_counts_as_one_and_max_caps()
    {
        // This rule makes the factor equal to the player count; for example, 3 players give 1 + 1
        // × 2 = 3.
        Host.Server(drops: "Wood = 1, 1, 10");
        ItemDrop wood = Host.Item("Wood");
        Host.Join(2, "Alice", "Steam_111");
        ZNetPeer bob = Host.Join(3, "Bob");
        // A peer added straight to the list, with no peer info call, is not among the three
        // counted on this dedicated server.
        ZNet.instance.GetPeers().Add(new ZNetPeer(9, "Joining", "Steam_9"));
        Host.Join(4, "Carol");
        Host.Frame();
        Assert.Equal(3, Host.LastSync().players);
        Assert.Equal(3, Game.ScaleDrops(wood.gameObject, 1));

        // A max of 2 caps both the factor and the synced count.
        Host.Set("General", "Max players counted", 2);
        Host.Sync();
        Assert.Equal(2, Game.ScaleDrops(wood.gameObject, 1));
        Assert.Equal(2, Host.LastSync().players);

        // Core players are written with mixed case, stray spaces and both separators. With the max
        // still at 2, the count stays 2.
        Host.Set("General", "Core players", " steam_111; BOB ,Dave");
        Host.Sync();
        Assert.Equal(2, Host.LastSync().players);
        Host.Set("General", "Max players counted", 10);
        Host.Set("General", "Core players", "");
        Host.Sync();
        Assert.Equal(3, Host.LastSync().players);
        // Bob leaving drops the count back to 2.
        ZNet.instance.Disconnect(bob);
        Host.Frame();
        Assert.Equal(2, Host.LastSync().players);

        // On a non-dedicated server the host is counted too, so one joiner gives 2.
        Host.Server(dedicated: false);
        Host.Join(2, "Alice");
        Host.Frame();
        Assert.Equal(2, Host.LastSync().players);
    }

    [Fact]
    public void Client_asks_every_5_s_until_the_server_sync_and_applies_it()
    {
        Host.Server(drops: "Wood = 2, 0, 2", creatures: "Boar = health 2", chances: "Trophy* = 3, 0, 3");
        Host.Join(5, "Alice");
        Host.Frame();
        (string rules, int players) = Host.LastSync();
        ZRoutedRpc.instance.m_sent.Clear();
        // A request from peer 5 is answered to peer 5 alone, with the same rules and count as the
        // broadcast.
        ZRoutedRpc.instance.HandleRoutedRPC(5L, "LanviTor_Request");
        var answer = Assert.Single(ZRoutedRpc.instance.m_sent);
        Assert.Equal((5L, "LanviTor_Sync", rules, players), (answer.target, answer.method, answer.parameters[0], answer.parameters[1]));

        Host.Client();
        ItemDrop wood = Host.Item("Wood");
        // Before any sync arrives, the client leaves drops unscaled.
        Host.Frame();
        Host.Frame(4f);
        Assert.Equal(3, Game.ScaleDrops(wood.gameObject, 3));
        // By 5.6 s, two requests have gone to the server.
        Host.Frame(1.5f);
        Assert.Equal(2, ZRoutedRpc.instance.m_sent.Count(c => c.target == 1L && c.method == "LanviTor_Request"));

        // After the sync is applied, Wood 3 becomes 6, Boar becomes 200, and the trophy's chance
        // of 0.34 is raised to 1.02 and always drops.
        ZRoutedRpc.instance.HandleRoutedRPC(1L, "LanviTor_Sync", rules, players);
        Assert.Equal(6, Game.ScaleDrops(wood.gameObject, 3));
        Assert.Equal(200f, Host.Creature("Boar", 100f).GetMaxHealth());
        var drop = Host.Item("TrophyBoar").gameObject.AddComponent<CharacterDrop>();
        drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = drop.gameObject, m_chance = 0.34f });
        Assert.All(Enumerable.Range(0, 30), i => Assert.Single(drop.GenerateDropList()));
        // Once synced, the client sends no further requests.
        Host.Frame(6f);
        Assert.Equal(2, ZRoutedRpc.instance.m_sent.Count);
        // The synced count of 3 is used instead of the client's own max of 1.
        Host.Set("General", "Max players counted", 1);
        ZRoutedRpc.instance.HandleRoutedRPC(1L, "LanviTor_Sync", "Wood = 1, 1, 10", 3);
        Assert.Equal(3, Game.ScaleDrops(wood.gameObject, 1));
        Host.End();
    }

    [Fact]
    public void Master_switch_off_sends_empty_rules_and_changes_nothing()
    {
        Host.Server(drops: "* = 2, 0, 2", creatures: "Boar = health 2");
        // With the switch off, the server syncs empty rules, and both drops and health stay as the
        // game sets them.
        Host.Set("General", "Enabled", false);
        Host.TakeLog();
        Host.Sync();
        Assert.Equal("", Host.LastSync().rules);
        Assert.Contains("Disabled by the master switch", Host.TakeLog());
        Assert.Equal(3, Game.ScaleDrops(Host.Item("Wood").gameObject, 3));
        Assert.Equal(100f, Host.Creature("Boar", 100f).GetMaxHealth());
    }

    [Fact]
    public void Without_server_state_drops_stay_as_rolled()
    {
        Host.Server(drops: "* = 2, 0, 2");
        ItemDrop wood = Host.Item("Wood");
        var table = new DropTable();
        table.m_drops.Add(new DropTable.DropData { m_item = wood.gameObject });
        // While the server runs, the 4 rolls are doubled to 8.
        Assert.Equal(8, table.GetDropList(4).Count);
        // Once End removes ZNet, nothing is scaled.
        Host.End();
        Assert.Equal(3, Game.ScaleDrops(wood.gameObject, 3));
        Assert.Equal(4, table.GetDropList(4).Count);
        // A client that has not yet received a sync also leaves amounts as rolled.
        Host.Client();
        Host.Frame();
        Assert.Equal(3, Game.ScaleDrops(wood.m_itemData, 3, 3));
        Host.End();
    }
}
