/*
 * Stand-in for the companion creature level and loot mod, not the mod: a plug-in that binds the
 * three entries of its .cfg that LanviTor's global player scaling reads and writes.
 */
using BepInEx;

[BepInPlugin("org.bepinex.plugins.creaturelevelcontrol", "CreatureLevelControl", "1.0.0")]
public class CreatureLevelControl : BaseUnityPlugin
{
    public enum Toggle { Off, On }

    private void Awake()
    {
        Config.Bind("1 - General", "Lock Configuration", Toggle.On,
            "If on, the configuration is locked and can be changed by server admins only.");
        Config.Bind("1 - General", "Minimum player count for multiplayer scaling", 1,
            "Creatures get the multiplayer bonus of at least this many players.");
        Config.Bind("1 - General", "Maximum player count for multiplayer scaling", 10,
            "Creatures get the multiplayer bonus of at most this many players.");
    }
}
