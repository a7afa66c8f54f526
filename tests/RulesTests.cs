/*
 * The rules the jobs rest on: RuleSet's matching and caps, and Scale's rounding.
 */
using System.Collections.Generic;
using LanviTor;
using Xunit;

/// <summary>
/// Tests RuleSet parsing and lookup, and LanviTorPlugin.Scale, directly without a session.
/// </summary>
public class RulesTests
{
    [Fact]
    public void RuleSet_takes_exact_then_longest_prefix_then_wildcard_within_caps()
    {
        var rules = new RuleSet();
        rules.Parse("Wood = 2 # note\n* = 1.5, 0.5, 2\nTrophy* = 3\nTrophyDeer* = 4, 0, 4\nGrow = 1, 0.5\nWolf = 0.5, 0.1\n"
            + "Cap = 3, 1, 2\nBad = x, y, z\n= 5\nno rule\r");
        // Of the ten lines, only "= 5" and "no rule" are dropped, leaving 8.
        Assert.Equal(8, rules.Count);
        Assert.Equal(2f, rules.Factor("wood", 5, 10));
        Assert.Equal(4f, rules.Factor("TrophyDeerElite", 1, 10));
        Assert.Equal(3f, rules.Factor("trophyboar", 1, 10));
        Assert.Equal(1.5f, rules.Factor("Stone", 1, 10));
        // At three players, 1.5 + 0.5 × 2 = 2.5 is capped at 2.
        Assert.Equal(2f, rules.Factor("Stone", 3, 10));
        Assert.Equal(1f, rules.Factor("Stone", 3, 10, false));
        Assert.Equal(1.5f, rules.Factor("Stone", 3, 1));
        Assert.Equal(1f, rules.Factor("Grow", 9, 10));
        // 0.5 + 0.1 × (2 − 1) = 0.6.
        Assert.Equal(0.6f, rules.Factor("Wolf", 2, 10), 5);
        Assert.Equal(3f, rules.Factor("Cap", 5, 10));
        // Bad still counts as a rule and yields 1, where the wildcard would have given 2 at five
        // players.
        Assert.Equal(1f, rules.Factor("Bad", 5, 10));
    }

    [Fact]
    public void Scale_rounds_randomly_between_floor_and_ceiling_and_keeps_at_least_one()
    {
        var seen = new HashSet<int>();
        // 3 × 1.5 = 4.5 rounds down or up at random, and 200 draws make both results near-certain.
        for (int i = 0; i < 200; i++) seen.Add(LanviTorPlugin.Scale(3, 1.5f));
        Assert.Equal(new HashSet<int> { 4, 5 }, seen);
        // A result of 0.3 is raised to one, while a zero factor or a negative input passes through
        // unchanged.
        Assert.Equal(1, LanviTorPlugin.Scale(1, 0.3f));
        Assert.Equal(0, LanviTorPlugin.Scale(5, 0f));
        Assert.Equal(-2, LanviTorPlugin.Scale(-2, 3f));
    }
}
