/*
 * Jobs 6-12: drop amounts, drop tables, drop chance, pickables, creature rules, health refresh
 * and global player scaling, each with the server's rules applied as the server applies them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LanviTor;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

/// <summary>
/// Exercises the drop, pickable, creature and player-scaling patches through the shared Host
/// fixture. Each test starts a server session with its own rule strings, builds items or creatures,
/// and asserts the numbers the patched game methods return. Changed settings take effect only after
/// Host.Sync passes the file check interval. Static game state such as Game.m_enemyDamageRate is
/// set back in a finally, because the fixture and its sessions are shared by the whole run. The
/// last test runs the example app in a separate process against its own config folder.
/// </summary>
public class GameplayTests
{
    [Fact]
    public void ScaleDrops_scales_once_per_nesting_caps_stacks_and_keeps_non_scaled_types()
    {
        // The wildcard doubles Wood and every other item that has no rule of its own, while
        // SwordIron's own triple rule outranks the wildcard.
        Host.Server(drops: "* = 2, 0, 2; SwordIron = 3, 0, 3");
        ItemDrop wood = Host.Item("Wood");
        ItemDrop sword = Host.Item("SwordIron", ItemType.OneHandedWeapon, 1);
        // 10 × 2 = 20.
        Assert.Equal(20, Game.ScaleDrops(wood.gameObject, 10));
        // The three-argument form also doubles only once, so 4 gives 8 rather than 16.
        Assert.Equal(8, Game.ScaleDrops(wood.gameObject, 4, 4));
        // The ItemData overloads give the same results as the GameObject ones.
        Assert.Equal(20, Game.ScaleDrops(wood.m_itemData, 10));
        Assert.Equal(8, Game.ScaleDrops(wood.m_itemData, 4, 4));
        // 40 × 2 = 80 is clamped to Wood's max stack of 50.
        Assert.Equal(50, Game.ScaleDrops(wood.gameObject, 40));
        Assert.Equal(1000, Game.ScaleDrops(sword.gameObject, 4000));
        Assert.Equal(10000, Game.ScaleDrops(sword.m_itemData, 4000, 4000));
        // The trophy stays at 2 even though the wildcard matches it, so this item type is left out
        // of scaling.
        Assert.Equal(2, Game.ScaleDrops(Host.Item("TrophyBoar", ItemType.Trophy, 20).m_itemData, 2));
    }

    [Fact]
    public void GetDropList_adds_or_removes_copies_per_prefab_but_not_dontScale()
    {
        // Wood doubles, Stone would double but is marked dontScale, and Flint halves.
        Host.Server(drops: "Wood = 2, 0, 2; Stone = 2, 0, 2; Flint = 0.5, 0, 0.5");
        var table = new DropTable();
        table.m_drops.Add(new DropTable.DropData { m_item = Host.Item("Wood").gameObject });
        table.m_drops.Add(new DropTable.DropData { m_item = Host.Item("Stone").gameObject, m_dontScale = true });
        // Each of the 10 rolls yields one Wood or one Stone. Stones stay as rolled while each Wood
        // becomes two, so with s stones the list holds s + 2 × (10 − s) items; for example, 3
        // stones give 17.
        var list = table.GetDropList(10);
        int stones = list.Count(g => g.name == "Stone");
        Assert.Equal(2 * (10 - stones), list.Count - stones);
        var flint = new DropTable();
        flint.m_drops.Add(new DropTable.DropData { m_item = Host.Item("Flint").gameObject });
        // Halving the six Flint rolls removes copies, leaving 3.
        Assert.Equal(3, flint.GetDropList(6).Count);
    }

    [Fact]
    public void Drop_chance_is_raised_for_the_roll_and_restored_even_on_a_throw()
    {
        // Both rules triple the chance: 0.34 × 3 = 1.02, so a trophy roll can no longer miss.
        Host.Server(chances: "Trophy* = 3, 0, 3; * = 3, 0, 3");
        var drops = Host.Item("Boar").gameObject.AddComponent<CharacterDrop>();
        var trophy = new CharacterDrop.Drop { m_prefab = Host.Item("TrophyBoar", ItemType.Trophy).gameObject, m_chance = 0.34f };
        var meat = new CharacterDrop.Drop { m_prefab = Host.Item("RawMeat").gameObject, m_chance = 0.34f };
        drops.m_drops.AddRange(new[] { trophy, meat });
        var rolls = Enumerable.Range(0, 30).Select(i => drops.GenerateDropList()).ToList();
        // Every one of the 30 rolls has the trophy. RawMeat is also matched by the wildcard, yet
        // it is missing in at least one roll, so its 0.34 chance is not raised to a sure drop.
        Assert.All(rolls, r => Assert.Contains(trophy.m_prefab, r));
        Assert.Contains(rolls, r => !r.Contains(meat.m_prefab));
        // The raised chance is in force only during the roll, and the prefab's field reads 0.34
        // again afterwards.
        Assert.Equal(0.34f, trophy.m_chance);

        // A null entry makes the roll throw, and the trophy's original chance must still be put
        // back after the throw.
        drops.m_drops.Add(null);
        Assert.Throws<NullReferenceException>(() => drops.GenerateDropList());
        Assert.Equal(0.34f, trophy.m_chance);
        drops.m_drops.Remove(null);

        // With the drop chance section off and synced, the plain 0.34 chance misses the trophy in
        // some of 30 rolls; all 30 hitting has odds of only 0.34^30.
        Host.Set("Drop chance", "Enabled", false);
        Host.Sync();
        Assert.Contains(Enumerable.Range(0, 30), i => !drops.GenerateDropList().Contains(trophy.m_prefab));
    }

    [Fact]
    public void Pickable_stack_is_scaled_and_clamped_to_one_and_max_stack()
    {
        // Wood doubles, and Flint's zero factor would scale any stack to nothing.
        Host.Server(drops: "Wood = 2, 0, 2; Flint = 0, 0, 0");
        var pickable = new UnityEngine.GameObject("Pickable_Wood").AddComponent<PickableItem>();
        pickable.m_itemPrefab = Host.Item("Wood");
        pickable.m_stack = 10;
        Assert.Equal(20, pickable.GetStackSize());
        pickable.m_stack = 30;
        // 30 × 2 = 60 is clamped to the max stack of 50.
        Assert.Equal(50, pickable.GetStackSize());
        pickable.m_itemPrefab = Host.Item("Flint");
        // The zero result is raised to one, so the pickable never yields an empty stack.
        Assert.Equal(1, pickable.GetStackSize());
    }

    [Fact]
    public void Creature_rules_set_health_damage_size_presets_group_health_and_bosses()
    {
        // Wolf's rule holds a negative health, a size that is not a number and a taken with no
        // value. The bosses entry covers any creature flagged as a boss.
        Host.Server(creatures: "Boar = health 2, damage 3, taken 0.5, size 1.5; Troll = preset veryhard; "
            + "Golem = grouphealth off; bosses = health 4; Wolf = health -2, speed 3, size abc, taken");
        // Three joined players push the game's enemy damage scale below 1, and every expected
        // damage below is multiplied by this group factor.
        for (int i = 2; i <= 4; i++) Host.Join(i, "Player" + i);
        float group = Game.instance.GetDifficultyDamageScaleEnemy(default);
        Assert.True(group < 1f);
        Character boar = Host.Creature("Boar", 100f);
        // Health 2 doubles the base of 100, and size 1.5 sets the local scale together with the
        // speeds asserted alongside it.
        Assert.Equal(200f, boar.GetMaxHealth());
        Assert.Equal((1.5f, 15f, 7.5f), (boar.transform.localScale.x, boar.m_speed, boar.m_walkSpeed));

        Character deer = Host.Creature("Deer", 1000f);
        // Damage 3 belongs to the attacker, so a 10 hit from the boar costs the deer 30 × group.
        deer.RPC_Damage(0L, new HitData { m_damage = 10f, m_attacker = boar });
        Assert.Equal(1000f - 30f * group, deer.GetHealth(), 3);
        // Taken 0.5 belongs to the target and halves incoming damage: 10 × 0.5 = 5, times group.
        boar.RPC_Damage(0L, new HitData { m_damage = 10f });
        Assert.Equal(200f - 5f * group, boar.GetHealth(), 3);
        Character golem = Host.Creature("Golem", 100f);
        // With group health off, the golem takes the full 10, so no group factor is applied to it.
        golem.RPC_Damage(0L, new HitData { m_damage = 10f });
        Assert.Equal(90f, golem.GetHealth(), 3);

        Game.m_enemyDamageRate = 1.5f;
        try
        {
            deer.SetHealth(1000f);
            // Under a damage rate of 1.5, the veryhard Troll's hit of 15 lands on the deer as 20 ×
            // group.
            deer.RPC_Damage(0L, new HitData { m_damage = 15f, m_attacker = Host.Creature("Troll", 100f) });
            Assert.Equal(1000f - 20f * group, deer.GetHealth(), 3);
        }
        finally { Game.m_enemyDamageRate = 1f; }

        // 500 × 4 = 2000, even though Eikthyr has no rule of its own.
        Assert.Equal(2000f, Host.Creature("Eikthyr", 500f, c => c.m_boss = true).GetMaxHealth());
        // A player-faction character named Boar keeps its health and scale, so the creature rules
        // skip players.
        Character player = Host.Creature("Boar", 100f, c => c.m_faction = Character.Faction.Players);
        Assert.Equal((100f, 1f), (player.GetMaxHealth(), player.transform.localScale.x));
        Character wolf = Host.Creature("Wolf", 100f);
        // Wolf's invalid values leave its health and size untouched.
        Assert.Equal((100f, 1f), (wolf.GetMaxHealth(), wolf.transform.localScale.x));
    }

    [Fact]
    public void Defeated_boss_recomputes_owned_creatures_keeping_their_health_share()
    {
        Host.Server();
        Character hurt = Host.Creature("Boar", 600f);
        Character tamed = Host.Creature("Boar", 600f, c => c.m_tamed = true);
        Character boss = Host.Creature("Boar", 600f, c => c.m_boss = true);
        Character foreign = Host.Creature("Boar", 600f, c => c.gameObject.GetComponent<ZNetView>().m_isOwner = false);
        // All four creatures start at 300 of 600, and a health rule synced after they spawned
        // leaves them unchanged until a recompute is triggered.
        foreach (Character c in new[] { hurt, tamed, boss, foreign }) c.SetHealth(300f);
        Host.Set("Creatures", "Rules", "Boar = health 1.5");
        Host.Sync();
        Assert.Equal((300f, 600f), (hurt.GetHealth(), hurt.GetMaxHealth()));

        // A defeated_ global key followed by a frame recomputes the owned creature: max health
        // becomes 600 × 1.5 = 900, and its half share of health is kept, giving 450.
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        Host.Frame(2f);
        Assert.Equal((450f, 900f), (hurt.GetHealth(), hurt.GetMaxHealth()));
        // Tamed, boss and not-owned creatures keep their old values.
        foreach (Character c in new[] { tamed, boss, foreign }) Assert.Equal((300f, 600f), (c.GetHealth(), c.GetMaxHealth()));

        // A creature whose saved max and health are set before Awake gets the same scaling, with
        // its share kept.
        Character loaded = Host.Creature("Boar", 600f, c => { c.SetMaxHealth(600f); c.SetHealth(300f); });
        Assert.Equal((450f, 900f), (loaded.GetHealth(), loaded.GetMaxHealth()));
    }

    [Fact]
    public void Global_player_scaling_forces_everyone_online_and_puts_the_counts_back()
    {
        // The text of CLLC's cfg is saved so the test can later check that the plug-in never wrote
        // to it.
        string file = File.ReadAllText(Host.Cllc.ConfigFilePath);
        Host.Server();
        Host.Set("General", "Core players", "Alice, Bob");
        Host.Join(2, "Alice");
        Host.Join(3, "Bob");
        Host.Join(4, "Carol");
        Host.Sync();
        // Alice and Bob are core players, yet CLLC's min and max are both forced to the three
        // players online rather than the core-merged count of 2.
        Assert.Equal("3..3", CllcRange());
        // The forced counts exist only in memory, and the file on disk stays the same.
        Assert.Equal(file, File.ReadAllText(Host.Cllc.ConfigFilePath));

        Host.Set("Creature level and loot control", "Global player scaling", false);
        Host.Sync();
        // Turning the option off puts CLLC's own 1..10 back.
        Assert.Equal("1..10", CllcRange());
        Host.Set("Creature level and loot control", "Global player scaling", true);
        Host.Sync();
        Assert.Equal("3..3", CllcRange());
        UnityEngine.Object.Destroy(Host.Plugin.gameObject);
        // Destroying the plug-in also restores CLLC's counts.
        Assert.Equal("1..10", CllcRange());
    }

    /// <summary>
    /// Runs the example in a process of its own, since the skipped lock is remembered for good.
    /// </summary>
    [Fact]
    public void Global_player_scaling_warns_and_writes_nothing_with_the_lock_off()
    {
        string dir = Directory.CreateTempSubdirectory("lanvitor").FullName;
        // The fresh folder holds a CLLC cfg with the lock off, and the example app is given the
        // folder and two player names.
        File.WriteAllText(Path.Combine(dir, "org.bepinex.plugins.creaturelevelcontrol.cfg"), "[1 - General]\nLock Configuration = Off\n");
        var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), dir, "Alice", "Bob" });
        start.RedirectStandardOutput = true;
        using Process run = Process.Start(start);
        // The output is read to the end before waiting, so a full pipe cannot block the child
        // process.
        string output = run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        Assert.Equal(0, run.ExitCode);
        Assert.Contains("Players online: 2", output);
        // With the lock off, the plug-in warns, prints no scaling line, and CLLC keeps 1..10.
        Assert.Contains("[Warning: LanviTor] Global player scaling needs the configuration lock", output);
        Assert.DoesNotContain("Global player scaling: ", output);
        Assert.Contains("players for scaling 1..10", output);
    }

    /// <summary>
    /// Reads CLLC's minimum and maximum player count entries and returns them as min..max, such as
    /// 3..3.
    /// </summary>
    private static string CllcRange()
    {
        return Host.Cllc[new BepInEx.Configuration.ConfigDefinition("1 - General", "Minimum player count for multiplayer scaling")].BoxedValue + ".."
            + Host.Cllc[new BepInEx.Configuration.ConfigDefinition("1 - General", "Maximum player count for multiplayer scaling")].BoxedValue;
    }
}
