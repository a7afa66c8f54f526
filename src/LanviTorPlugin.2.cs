/*
 * Turns configuration text into scaling numbers and applies them to creatures through Harmony
 * patches on Character. RuleSet turns "term=base,perPlayer,max" lines into a clamped multiplier
 * for a given player count. CreatureRules turns per-prefab lines into health, damage, size and
 * preset factors. The patches read those factors through the shared LanviTorPlugin.Creatures
 * instance when a creature awakes, reports its base max health, deals a hit or takes one.
 * HealthRefresh polls the defeated-boss global keys and reruns the game's max-health setup on
 * creatures this peer owns. CllcScaling pins the player-count settings of the creature level and
 * loot mod and restores them later.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LanviTor
{
    // Parsed term->multiplier rules, re-parsed only when the text changes.
    // "term=base,perPlayer,max" - one line per term, "#" starts a comment.
    // Factor = clamp(base + perPlayer*(players-1), 0, max); "*" is the fallback
    // for terms without a line of their own.
    internal sealed class RuleSet
    {
        /// <summary>
        /// Duplicate prefix lines each count, because Parse appends every prefix line instead of
        /// replacing an earlier one.
        /// </summary>
        public int Count { get { return _rules.Count + _prefixes.Count + (_hasWildcard ? 1 : 0); } }

        /// <summary>
        /// Parse is cheap to call repeatedly: identical text returns at once, and any change
        /// rebuilds every table from scratch. Later lines for the same exact term or for "*"
        /// overwrite earlier ones.
        /// </summary>
        public void Parse(string text)
        {
            if (text == _source) return;
            _source = text;
            _rules.Clear();
            _prefixes.Clear();
            _hasWildcard = false;
            if (string.IsNullOrEmpty(text)) return;
            // "\r" from Windows line endings is removed by the Trim after the comment is cut off.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw;
                int hash = line.IndexOf('#');
                if (hash >= 0) line = line.Substring(0, hash);
                line = line.Trim();
                if (line.Length == 0) continue;
                int eq = line.IndexOf('=');
                // A line with no "=", or with "=" as its first character, has no term and is
                // skipped.
                if (eq <= 0) continue;
                string term = line.Substring(0, eq).Trim();
                var rule = new Rule();
                string[] parts = line.Substring(eq + 1).Split(',');
                rule.Base = ParseFloat(parts, 0, 1f);
                rule.PerPlayer = ParseFloat(parts, 1, 0f);
                // By default the cap is the base, or 1 if the base is lower. So "wolf=0.5,0.1" may
                // grow only up to 1.
                rule.Max = ParseFloat(parts, 2, Math.Max(rule.Base, 1f));
                if (term == "*")
                {
                    _wildcard = rule;
                    _hasWildcard = true;
                }
                else if (term.Length > 1 && term.EndsWith("*"))
                    _prefixes.Add(new KeyValuePair<string, Rule>(term.Substring(0, term.Length - 1), rule));
                else
                    _rules[term] = rule;
            }
        }

        /// <summary>
        /// A missing or unparsable field falls back to its default instead of dropping the line.
        /// Parsing uses the invariant culture, so "1.5" reads the same on every system locale.
        /// </summary>
        private static float ParseFloat(string[] parts, int i, float fallback)
        {
            if (i >= parts.Length) return fallback;
            float v;
            return float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        public bool HasOwnRule(string item) { return item != null && _rules.ContainsKey(item); }

        public float Factor(string item, int players, int maxPlayers)
        {
            return Factor(item, players, maxPlayers, true);
        }

        // Most specific prefix wins, then "*", then no change.
        // useWildcard false: only an exact line or a prefix applies.
        public float Factor(string item, int players, int maxPlayers, bool useWildcard)
        {
            Rule r;
            // Exact terms are looked up case-insensitively through the dictionary's comparer.
            if (item == null || !_rules.TryGetValue(item, out r))
            {
                int best = -1;
                r = new Rule();
                if (item != null)
                    foreach (var pair in _prefixes)
                        if (pair.Key.Length > best && item.StartsWith(pair.Key, StringComparison.OrdinalIgnoreCase))
                        {
                            best = pair.Key.Length;
                            r = pair.Value;
                        }
                // Returning 1 leaves the value unchanged when nothing matches or when the fallback
                // is not allowed.
                if (best < 0 && (!useWildcard || !_hasWildcard)) return 1f;
                if (best < 0) r = _wildcard;
            }
            // The player count is clamped to 1..maxPlayers, so the perPlayer step starts counting
            // at the second player.
            int p = Mathf.Clamp(players, 1, maxPlayers);
            float f = r.Base + r.PerPlayer * (p - 1);
            // The upper bound is the larger of Base and Max, so a cap set below the base never
            // lowers the base itself.
            return Mathf.Max(0f, Mathf.Min(f, Mathf.Max(r.Base, r.Max)));
        }

        public string Describe(int players, int maxPlayers)
        {
            var list = new List<string>();
            // "\0none" is used as a name meant to hit no exact line or prefix, so Factor reports
            // the fallback rule's value.
            if (_hasWildcard) list.Add("*=" + Factor("\0none", players, maxPlayers).ToString("0.##", CultureInfo.InvariantCulture));
            foreach (string term in _rules.Keys)
                list.Add(term + "=" + Factor(term, players, maxPlayers).ToString("0.##", CultureInfo.InvariantCulture));
            foreach (var pair in _prefixes)
                list.Add(pair.Key + "*=" + Factor(pair.Key, players, maxPlayers).ToString("0.##", CultureInfo.InvariantCulture));
            // When there are no rules the result is an empty string. Otherwise it is prefixed with
            // ": " so callers can append it to a label.
            return list.Count > 0 ? ": " + string.Join(", ", list.ToArray()) : "";
        }

        private struct Rule { public float Base, PerPlayer, Max; }
        private readonly Dictionary<string, Rule> _rules = new Dictionary<string, Rule>(StringComparer.OrdinalIgnoreCase);
        private readonly List<KeyValuePair<string, Rule>> _prefixes = new List<KeyValuePair<string, Rule>>();
        private string _source;
        private bool _hasWildcard;
        private Rule _wildcard;
    }

    // Per-creature overrides. One line:
    // "Prefab = damage 1.3, taken 0.9, size 1.2, health 1.5" or a preset keyword.
    // Preset rates replace the game's difficulty rates, so those are divided out first.
    internal sealed class CreatureRules
    {
        public int Count { get { return _rules.Count; } }
        /// <summary>
        /// Health, Damage, Taken and Size are plain multipliers that default to 1. The three preset
        /// rates stay at -1 unless a preset is given, and -1 means the game's own difficulty rate
        /// is kept.
        /// </summary>
        internal sealed class Rule
        {
            public bool NoGroupHealth;
            public float EnemyDamage = -1f;  // -1: keep the game's rate
            public float PlayerDamage = -1f;
            public float SpeedSize = -1f;
            public float Health = 1f, Damage = 1f, Taken = 1f, Size = 1f;
        }

        /// <summary>
        /// Each line holds comma-separated "key value" pairs. A later pair overrides an earlier one
        /// on the same line, and a later line for the same prefab replaces the whole rule. A line
        /// with "=" but no valid pairs still stores an all-default rule.
        /// </summary>
        public void Parse(string text)
        {
            if (text == _source) return;
            _source = text;
            _rules.Clear();
            if (string.IsNullOrEmpty(text)) return;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw;
                int hash = line.IndexOf('#');
                if (hash >= 0) line = line.Substring(0, hash);
                line = line.Trim();
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string name = line.Substring(0, eq).Trim();
                var r = new Rule();
                foreach (string part in line.Substring(eq + 1).Split(','))
                {
                    string kv = part.Trim();
                    string[] p = kv.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // A pair needs at least a key and a value. Any words after the second one are
                    // ignored.
                    if (p.Length < 2) continue;
                    string key = p[0].ToLowerInvariant();
                    if (key == "preset")
                    {
                        // An unknown preset name leaves the three rates at -1, so the game's rates
                        // apply.
                        SetPreset(r, p[1].ToLowerInvariant());
                        continue;
                    }
                    if (key == "grouphealth")
                    {
                        // Any value other than "off" leaves group health on.
                        r.NoGroupHealth = p[1].Equals("off", StringComparison.OrdinalIgnoreCase);
                        continue;
                    }
                    float v;
                    // Zero, negative or unparsable numbers are ignored, so that factor stays at 1.
                    // Unknown keys are silently dropped as well.
                    if (!float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v) || v <= 0f) continue;
                    if (key == "health") r.Health = v;
                    else if (key == "damage") r.Damage = v;
                    else if (key == "taken") r.Taken = v;
                    else if (key == "size") r.Size = v;
                }
                _rules[name] = r;
            }
        }

        private static void SetPreset(Rule r, string preset)
        {
            switch (preset)
            {
                case "normal":
                    r.EnemyDamage = 1f; r.PlayerDamage = 1f; r.SpeedSize = 1f;
                    break;
                case "hard":
                    r.EnemyDamage = 1.5f; r.PlayerDamage = 0.85f; r.SpeedSize = 1.1f;
                    break;
                case "veryhard":
                    r.EnemyDamage = 2f; r.PlayerDamage = 0.7f; r.SpeedSize = 1.2f;
                    break;
            }
        }

        public Rule Find(Character c)
        {
            // Players never receive creature rules, and an empty table returns at once without
            // looking up the name.
            if (c == null || _rules.Count == 0 || c.IsPlayer()) return null;
            Rule r;
            if (_rules.TryGetValue(LanviTorPlugin.NameOf(c.gameObject), out r)) return r;
            // The "bosses" line applies only when the prefab has no line of its own. It matches
            // creatures flagged as bosses or in the Boss faction.
            if ((c.IsBoss() || c.GetFaction() == Character.Faction.Boss) && _rules.TryGetValue("bosses", out r)) return r;
            return null;
        }

        // total factor = own factor * preset rate / game rate
        public static float DamageDealt(Rule r)
        {
            float f = r.Damage;
            if (r.EnemyDamage > 0f && Game.m_enemyDamageRate > 0f) f *= r.EnemyDamage / Game.m_enemyDamageRate;
            return f;
        }
        public static float DamageTaken(Rule r)
        {
            float f = r.Taken;
            if (r.PlayerDamage > 0f && Game.m_playerDamageRate > 0f) f *= r.PlayerDamage / Game.m_playerDamageRate;
            return f;
        }
        public static float SizeFactor(Rule r)
        {
            float f = r.Size;
            if (r.SpeedSize > 0f && Game.m_enemySpeedSize > 0f) f *= r.SpeedSize / Game.m_enemySpeedSize;
            return f;
        }

        /// <summary>
        /// Lists the combined factors, including preset and game rates at the time of the call, so
        /// the output changes if the game's difficulty rates change.
        /// </summary>
        public string Describe()
        {
            var list = new List<string>();
            foreach (var kv in _rules)
                list.Add(kv.Key + " (deals x" + DamageDealt(kv.Value).ToString("0.##", CultureInfo.InvariantCulture) +
                    ", takes x" + DamageTaken(kv.Value).ToString("0.##", CultureInfo.InvariantCulture) +
                    ", size x" + SizeFactor(kv.Value).ToString("0.##", CultureInfo.InvariantCulture) +
                    ", health x" + kv.Value.Health.ToString("0.##", CultureInfo.InvariantCulture) +
                    (kv.Value.NoGroupHealth ? ", no group health" : "") + ")");
            return string.Join(", ", list.ToArray());
        }

        private readonly Dictionary<string, Rule> _rules =
            new Dictionary<string, Rule>(StringComparer.OrdinalIgnoreCase);
        private string _source;
    }

    // CreatureRules patches. Health and size are set when the creature spawns.
    internal static class CreaturePatches
    {
        [HarmonyPatch(typeof(Character), "GetMaxHealthBase")]
        private static class MaxHealth
        {
            /// <summary>
            /// Multiplies the value GetMaxHealthBase returned for creatures with a rule. Creatures
            /// without a rule keep the game's value.
            /// </summary>
            private static void Postfix(Character __instance, ref float __result)
            {
                CreatureRules.Rule r = LanviTorPlugin.Creatures.Find(__instance);
                if (r != null) __result *= r.Health;
            }
        }

        // Scales the damage of hits whose attacker has a rule.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class DamageDealt
        {
            /// <summary>
            /// GetAttacker may yield no character, for example for environmental damage. Find then
            /// returns null and the hit is left unchanged.
            /// </summary>
            private static void Prefix(HitData hit)
            {
                if (hit == null) return;
                CreatureRules.Rule r = LanviTorPlugin.Creatures.Find(hit.GetAttacker());
                if (r != null) hit.ApplyModifier(CreatureRules.DamageDealt(r));
            }
        }

        // Scales the damage a creature with a rule receives.
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class DamageTaken
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null) return;
                CreatureRules.Rule r = LanviTorPlugin.Creatures.Find(__instance);
                if (r == null) return;
                hit.ApplyModifier(CreatureRules.DamageTaken(r));
                // Without group health, the difficulty damage scale for the position is divided back out.
                if (r.NoGroupHealth && Game.instance != null)
                {
                    float g = Game.instance.GetDifficultyDamageScaleEnemy(__instance.transform.position);
                    if (g > 0f) hit.ApplyModifier(1f / g);
                }
            }
        }

        // Body size and movement speeds scale together with "size".
        [HarmonyPatch(typeof(Character), "Awake")]
        private static class SizeAndSpeed
        {
            private static void Postfix(Character __instance)
            {
                CreatureRules.Rule r = LanviTorPlugin.Creatures.Find(__instance);
                // Creatures inside interiors keep their size, which keeps enlarged bodies out of
                // confined spaces.
                if (r == null || __instance.InInterior()) return;
                float f = CreatureRules.SizeFactor(r);
                // Scaling multiplies the values Awake left behind. Because Awake runs once per
                // instance, the factor is applied once per spawn.
                if (Mathf.Approximately(f, 1f)) return;
                __instance.transform.localScale *= f;
                __instance.m_speed *= f;
                __instance.m_walkSpeed *= f;
                __instance.m_runSpeed *= f;
                __instance.m_crouchSpeed *= f;
                __instance.m_swimSpeed *= f;
            }
        }
    }

    // Recomputes the max health of creatures owned here whenever the number of
    // defeated bosses changes, keeping the current health share.
    internal static class HealthRefresh
    {
        internal static ConfigEntry<bool> On;
        private static float _next;

        /// <summary>
        /// Cheap to call every frame: work happens at most every 2 seconds of unscaled time.
        /// Turning the feature off, or leaving the world, resets the baseline to -1. The first
        /// count seen afterwards is then only recorded, and no creatures are changed.
        /// </summary>
        internal static void Tick()
        {
            if (On == null || !On.Value || ZoneSystem.instance == null) { _bosses = -1; return; }
            float now = Time.unscaledTime;
            if (now < _next) return;
            _next = now + 2f;
            int n = 0;
            // The count is the number of listed boss keys that are set. Any change, up or down,
            // triggers a recompute.
            foreach (string key in BossKeys)
                if (ZoneSystem.instance.GetGlobalKey(key)) n++;
            if (n == _bosses) return;
            bool first = _bosses < 0;
            _bosses = n;
            if (first) return;
            int changed = 0;
            foreach (Character c in Character.GetAllCharacters())
                if (Refresh(c)) changed++;
            LanviTorPlugin.Log.LogInfo("Bosses defeated: " + n + "; max health recomputed on " +
                changed + " creature(s) owned here");
        }

        internal static bool Refresh(Character c)
        {
            // Bosses, tamed creatures, players and dead creatures are left alone. Reflection
            // failing to find SetupMaxHealth also disables the refresh.
            if (c == null || Setup == null || c.IsPlayer() || c.IsBoss() || c.IsTamed() || c.IsDead()) return false;
            ZNetView nview = NView(c);
            // Only the network owner rewrites health, so other peers never push competing values
            // for the same creature.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return false;
            float old = c.GetMaxHealth();
            float health = c.GetHealth();
            if (old <= 0f) return false;
            // The game's own max-health setup runs again so that the new boss count and any
            // patches above take part in the result.
            Setup.Invoke(c, null);
            float now = c.GetMaxHealth();
            // Changes under half a point count as no change, which keeps rounding noise out of the
            // log and the return value.
            if (Mathf.Abs(now - old) < 0.5f) return false;
            // This keeps the health share. For example, 300 of 600 becomes 450 of 900. The clamp
            // to at least 1 keeps a rescale from killing a nearly dead creature. A creature at
            // full health is not touched here.
            if (health < old) c.SetHealth(Mathf.Clamp(health / old * now, 1f, now));
            if (On.Value && LanviTorPlugin.LogHealth)
                LanviTorPlugin.Log.LogInfo("Max health " + LanviTorPlugin.NameOf(c.gameObject) + ": " +
                    old.ToString("0", CultureInfo.InvariantCulture) + " -> " + now.ToString("0", CultureInfo.InvariantCulture) +
                    " (health " + health.ToString("0", CultureInfo.InvariantCulture) + " -> " +
                    c.GetHealth().ToString("0", CultureInfo.InvariantCulture) + ")");
            return true;
        }

        private static ZNetView NView(Character c)
        {
            return NViewField == null ? null : (ZNetView)NViewField.GetValue(c);
        }

        private static readonly string[] BossKeys = {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking" };
        private static readonly MethodInfo Setup = AccessTools.DeclaredMethod(typeof(Character), "SetupMaxHealth");
        private static readonly FieldInfo NViewField = AccessTools.Field(typeof(Character), "m_nview");
        private static int _bosses = -1;

        // After all other Awake postfixes: also covers damaged creatures loaded
        // into a world whose defeated_* keys predate them.
        [HarmonyPatch(typeof(Character), "Awake")]
        [HarmonyPriority(Priority.Last)]
        private static class OnLoad
        {
            private static void Postfix(Character __instance)
            {
                if (On == null || !On.Value || __instance.IsPlayer()) return;
                ZNetView nview = NView(__instance);
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                if (__instance.GetHealth() >= __instance.GetMaxHealth()) return;
                Refresh(__instance);
            }
        }
    }

    // Global player scaling forces the creature level and loot mod's minimum and
    // maximum player count for multiplayer scaling to one value, through its
    // configuration entries, with saving switched off so the user's file is not
    // rewritten. The original values are kept and put back on restore.
    internal static class CllcScaling
    {
        private const string Guid = "org.bepinex.plugins.creaturelevelcontrol";
        private const string Section = "1 - General";

        private static ConfigEntry<int> _min, _max;
        private static int _origMin, _origMax;
        private static bool _ready, _failed, _applied;
        private const int NoTarget = -1;

        /// <summary>
        /// Outcomes are cached. Success is kept, and any failure is never retried for the rest of
        /// the session. The original minimum and maximum are captured on the first success, before
        /// this class writes anything.
        /// </summary>
        private static bool Init()
        {
            if (_ready) return true;
            if (_failed) return false;
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out info) || info.Instance == null) { _failed = true; return false; }
            ConfigFile cfg = info.Instance.Config;
            ConfigEntryBase locked = null;
            try { locked = cfg[new ConfigDefinition(Section, "Lock Configuration")]; } catch (Exception) { }
            // The companion mod's "Lock Configuration" entry must read "On", otherwise the forced
            // values are not written. A missing entry or a failed lookup counts as not locked.
            if (locked == null || locked.BoxedValue == null || locked.BoxedValue.ToString() != "On")
            {
                LanviTorPlugin.Log.LogWarning("Global player scaling needs the configuration lock of the " +
                    "creature level and loot mod set to On; skipped.");
                _failed = true;
                return false;
            }
            cfg.TryGetEntry(new ConfigDefinition(Section, "Minimum player count for multiplayer scaling"), out _min);
            cfg.TryGetEntry(new ConfigDefinition(Section, "Maximum player count for multiplayer scaling"), out _max);
            if (_min == null || _max == null) { LanviTorPlugin.Log.LogWarning("Global player scaling: settings not found in the creature level and loot mod; skipped."); _failed = true; return false; }
            _origMin = _min.Value; _origMax = _max.Value;
            _ready = true;
            return true;
        }

        // On forces the player count (clamped to 1..25); off puts the original counts back.
        public static void Update(bool on, int players)
        {
            if (!on)
            {
                Restore();
                return;
            }
            // When Init fails, Update returns without writing anything, so the companion mod's
            // settings stay as they are.
            if (!Init()) return;
            int p = Mathf.Clamp(players, 1, 25);
            // Writing happens only when needed: it is skipped if both entries already hold the
            // target. If something else changed them, they are written again.
            if (_applied && _min.Value == p && _max.Value == p) return;
            Set(p, p);
            _last = p;
            _applied = true;
            LanviTorPlugin.Log.LogInfo("Global player scaling: " + p + " player(s) for every creature");
        }

        public static void Restore()
        {
            // Nothing is written unless this class has forced values before, so the user's values
            // are never overwritten with uninitialised originals.
            if (!_ready || !_applied) return;
            Set(_origMin, _origMax);
            _applied = false;
            _last = NoTarget;
        }

        // Setting the values in this order keeps the minimum from exceeding the maximum in between.
        private static void Set(int min, int max)
        {
            ConfigFile cfg = _min.ConfigFile;
            bool save = cfg.SaveOnConfigSet;
            cfg.SaveOnConfigSet = false;     // keeps the user's file from being rewritten
            try
            {
                if (max < _min.Value) { _min.Value = min; _max.Value = max; }
                else                  { _max.Value = max; _min.Value = min; }
            }
            finally { cfg.SaveOnConfigSet = save; }
        }

        private static int _last = NoTarget;
    }
}
