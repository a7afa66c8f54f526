/*
 * Scales item drop amounts, pickable stack sizes and creature drop chances by a per-player factor,
 * and the server is the only source of the rules. On the server, Update checks the config file on
 * an interval and rebuilds one text payload holding drop, creature and chance rules, split by two
 * marker lines. It recounts players after the join and leave patches raise a flag, and broadcasts
 * payload and count over a routed RPC whenever either changes; clients ask for it every few
 * seconds until the first sync arrives. Apply parses the payload into three rule sets and sets
 * _haveServerState, which the drop patches check before changing anything. Until then, a machine
 * leaves the game's drop values alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LanviTor
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class LanviTorPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "renritix.lanvitor";
        public const string PluginName = "LanviTor";
        public const string PluginVersion = "1.3.0";
        /// <summary>
        /// Carries the rules text and the counted players from the server to clients.
        /// </summary>
        private const string SyncRpc = "LanviTor_Sync";
        /// <summary>
        /// Sent by a client that has no rules yet; the server answers only that client.
        /// </summary>
        private const string RequestRpc = "LanviTor_Request";
        private const float RequestRetrySeconds = 5f;
        /// <summary>
        /// Legacy rule files: Awake moves their rules into the .cfg entries and deletes the files.
        /// </summary>
        private const string OldDropsFile = PluginGuid + ".drops.txt";
        private const string OldCreaturesFile = PluginGuid + ".creatures.txt";

        /// <summary>
        /// The payload is laid out as drop rules, this marker, creature rules, ChanceMarker, then
        /// chance rules. Apply looks for ChanceMarker only after this marker, so that order must
        /// hold.
        /// </summary>
        internal const string CreaturesMarker = "#@creatures";
        internal const string ChanceMarker = "#@chance";

        internal static ManualLogSource Log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<string> _corePlayers;
        private static ConfigEntry<int> _maxPlayers;
        private static ConfigEntry<float> _interval;
        private static ConfigEntry<bool> _logChanges;
        private static ConfigEntry<bool> _logJoins;
        private static ConfigEntry<bool> _cllcScaling;
        private static ConfigEntry<bool> _logHealth;
        internal static bool LogHealth => _logHealth != null && _logHealth.Value;
        /// <summary>
        /// Set only by Apply and cleared when ZNet goes away. Without it, FactorFor and ChanceFor
        /// return 1 and the drop patches return early, so the game's own values stay.
        /// </summary>
        private static bool _haveServerState;
        private static ConfigEntry<string> _dropRules;
        private static ConfigEntry<string> _creatureRules;
        private static ConfigEntry<bool> _chanceEnabled;
        private static ConfigEntry<string> _chanceRules;
        private static readonly RuleSet Drops = new RuleSet();
        private static readonly RuleSet Chances = new RuleSet();
        internal static readonly CreatureRules Creatures = new CreatureRules();
        /// <summary>
        /// Player count used by the factors. The server takes it from its own count; clients take
        /// it from the sync message.
        /// </summary>
        private static int _activePlayers = 1;
        /// <summary>
        /// Everyone online, ignoring the core group; passed to CllcScaling.Update.
        /// </summary>
        private static int _allPlayers = 1;
        /// <summary>
        /// Starts true so the first server Update counts players before it broadcasts.
        /// </summary>
        private static bool _recount = true;
        private DateTime _configStamp;
        private float _nextFileCheck;
        private float _nextRequest;
        /// <summary>
        /// -1 never equals a real count (at least 1), so the first server pass after a session
        /// starts always broadcasts.
        /// </summary>
        private static int _lastBroadcastPlayers = -1;
        /// <summary>
        /// Compared by reference in Update. _payload is only reassigned when its text changes, and
        /// the disabled case always uses the same interned "" literal.
        /// </summary>
        private static string _lastBroadcastRules;
        private static bool _rpcRegistered;
        private static int _countedPlayers = 1;
        /// <summary>
        /// Case-insensitive, so IDs and character names match regardless of letter case.
        /// </summary>
        private static readonly HashSet<string> _core = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The config text the core set was last built from; CoreSet rebuilds only when the entry's
        /// text differs.
        /// </summary>
        private static string _coreSource;
        private string _payload = "";
        /// <summary>
        /// Read by reflection. If the field isn't found this is null and IsNonScaled always answers
        /// false.
        /// </summary>
        private static readonly FieldInfo NonScaledTypes = AccessTools.Field(typeof(Game), "m_nonScaledDropTypes");

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static class PlayerJoined
        {
            /// <summary>
            /// Only flags a recount; the count itself happens in the next server Update.
            /// </summary>
            private static void Postfix(ZNet __instance)
            {
                if (__instance.IsServer()) _recount = true;
            }
        }

        [HarmonyPatch(typeof(ZNet), "Disconnect", new Type[] { typeof(ZNetPeer) })]
        private static class PlayerLeft
        {
            private static void Postfix(ZNet __instance)
            {
                if (__instance.IsServer()) _recount = true;
            }
        }

        /// <summary>
        /// Per-thread nesting depth of ScaleDrops calls. When one overload runs inside another,
        /// only the outermost call scales, so the factor isn't applied twice.
        /// </summary>
        [ThreadStatic]
        private static int _scaleDepth;

        /// <summary>
        /// True only for the call that raised the depth from 0, i.e. the outermost one.
        /// </summary>
        private static bool EnterScale()
        {
            return _scaleDepth++ == 0;
        }

        /// <summary>
        /// The decrement is clamped at 0 so depth can't go negative. Only the outer call rescales.
        /// Example: result 3, factor 1.5 gives 4 or 5. That is then capped by StackCap, so with max
        /// stack 50 the cap is 50, and a non-stackable item gets the overload's cap (1000 or
        /// 10000).
        /// </summary>
        private static void LeaveScale(bool outer, ItemDrop.ItemData data, string name, int cap, ref int result)
        {
            _scaleDepth = Math.Max(0, _scaleDepth - 1);
            if (!outer || !_haveServerState) return;
            if (IsNonScaled(data)) return;
            result = Math.Min(Scale(result, FactorFor(name)), StackCap(data, cap));
        }

        [HarmonyPatch(typeof(Game), "ScaleDrops", new Type[] { typeof(GameObject), typeof(int) })]
        private static class ScaleDropsObjectAmount
        {
            // __state hands the outermost flag from Prefix to Postfix of the same call.
            private static void Prefix(out bool __state) { __state = EnterScale(); }
            private static void Postfix(GameObject drop, bool __state, ref int __result)
            {
                LeaveScale(__state, DataOf(drop), NameOf(drop), 1000, ref __result);
            }
        }

        /// <summary>
        /// Same as the single-amount overload, but the cap used for non-stackable items is 10000
        /// instead of 1000.
        /// </summary>
        [HarmonyPatch(typeof(Game), "ScaleDrops", new Type[] { typeof(GameObject), typeof(int), typeof(int) })]
        private static class ScaleDropsObjectRange
        {
            private static void Prefix(out bool __state) { __state = EnterScale(); }
            private static void Postfix(GameObject drop, bool __state, ref int __result)
            {
                LeaveScale(__state, DataOf(drop), NameOf(drop), 10000, ref __result);
            }
        }

        [HarmonyPatch(typeof(Game), "ScaleDrops", new Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
        private static class ScaleDropsAmount
        {
            private static void Prefix(out bool __state) { __state = EnterScale(); }
            private static void Postfix(ItemDrop.ItemData data, bool __state, ref int __result)
            {
                LeaveScale(__state, data, NameOf(data), 1000, ref __result);
            }
        }

        [HarmonyPatch(typeof(Game), "ScaleDrops", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int) })]
        private static class ScaleDropsRange
        {
            private static void Prefix(out bool __state) { __state = EnterScale(); }
            private static void Postfix(ItemDrop.ItemData data, bool __state, ref int __result)
            {
                LeaveScale(__state, data, NameOf(data), 10000, ref __result);
            }
        }

        /// <summary>
        /// Works on the finished list, which holds one entry per dropped unit of a prefab. It adds
        /// or removes copies so each prefab's count matches its scaled amount.
        /// </summary>
        [HarmonyPatch(typeof(DropTable), "GetDropList", new Type[] { typeof(int) })]
        private static class DropTableList
        {
            private static void Postfix(DropTable __instance, List<GameObject> __result)
            {
                if (__result == null || __result.Count == 0 || !_haveServerState) return;

                // Items the table marks m_dontScale keep the count the game rolled.
                var dontScale = new HashSet<GameObject>();
                if (__instance != null && __instance.m_drops != null)
                {
                    foreach (DropTable.DropData d in __instance.m_drops)
                        if (d.m_dontScale && d.m_item != null) dontScale.Add(d.m_item);
                }

                // Counts copies per prefab; null entries are skipped and never touched.
                var counts = new Dictionary<GameObject, int>();
                foreach (GameObject go in __result)
                {
                    if (go == null) continue;
                    int n;
                    counts.TryGetValue(go, out n);
                    counts[go] = n + 1;
                }

                foreach (KeyValuePair<GameObject, int> kv in counts)
                {
                    string name = NameOf(kv.Key);
                    if (dontScale.Contains(kv.Key) || IsNonScaled(DataOf(kv.Key))) continue;
                    float factor = FactorFor(name);
                    if (Mathf.Approximately(factor, 1f)) continue;
                    // Example: 3 copies at factor 1.5 gives 4 or 5, so 1 or 2 copies are appended.
                    // At factor 0.5 it gives 1 or 2, and List.Remove drops the first matching
                    // copies. Scale keeps at least 1 for any positive factor, so a prefab that
                    // dropped never disappears entirely. Only __result is changed, never counts,
                    // so the loop over counts stays valid.
                    int wanted = Scale(kv.Value, factor);
                    int delta = wanted - kv.Value;
                    for (int i = 0; i < delta; i++) __result.Add(kv.Key);
                    for (int i = 0; i < -delta; i++) __result.Remove(kv.Key);
                }
            }
        }

        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        private static class CreatureDropChance
        {
            /// <summary>
            /// Multiplies each drop's chance on the shared drop definitions just for this call and
            /// records the original values in __state. Finalizer puts them back afterwards.
            /// Example: chance 0.5 with factor 3 becomes Clamp01(1.5) = 1.
            /// </summary>
            private static void Prefix(CharacterDrop __instance, out List<KeyValuePair<CharacterDrop.Drop, float>> __state)
            {
                __state = null;
                try
                {
                    if (__instance == null || __instance.m_drops == null) return;
                    foreach (CharacterDrop.Drop drop in __instance.m_drops)
                    {
                        if (drop == null || drop.m_prefab == null) continue;
                        float factor = ChanceFor(drop.m_prefab.name);
                        if (Mathf.Approximately(factor, 1f)) continue;
                        // Created only when a chance actually changes; a null state means nothing
                        // to restore.
                        if (__state == null) __state = new List<KeyValuePair<CharacterDrop.Drop, float>>();
                        __state.Add(new KeyValuePair<CharacterDrop.Drop, float>(drop, drop.m_chance));
                        drop.m_chance = Mathf.Clamp01(drop.m_chance * factor);
                    }
                }
                catch (Exception e)
                {
                    // Undoes any chances already changed before the failure, so the original runs
                    // on unmodified values.
                    Log.LogWarning("Drop chance skipped: " + e.Message);
                    Restore(__state);
                    __state = null;
                }
            }

            /// <summary>
            /// Harmony runs this after the original even when it throws. The chances are restored
            /// in both cases, and the exception is returned unchanged so it still propagates.
            /// </summary>
            private static Exception Finalizer(Exception __exception, List<KeyValuePair<CharacterDrop.Drop, float>> __state)
            {
                Restore(__state);
                return __exception;
            }

            private static void Restore(List<KeyValuePair<CharacterDrop.Drop, float>> saved)
            {
                if (saved == null) return;
                foreach (KeyValuePair<CharacterDrop.Drop, float> item in saved)
                    item.Key.m_chance = item.Value;
            }
        }

        [HarmonyPatch(typeof(PickableItem), "GetStackSize")]
        private static class PickableItemStack
        {
            /// <summary>
            /// The result is always clamped to between 1 and the item's max stack, even when the
            /// factor is 1.
            /// </summary>
            private static void Postfix(PickableItem __instance, ref int __result)
            {
                if (__instance == null || __instance.m_itemPrefab == null) return;
                string name = NameOf(__instance.m_itemPrefab.gameObject);
                if (IsNonScaled(__instance.m_itemPrefab.m_itemData)) return;
                int factored = Scale(__result, FactorFor(name));
                ItemDrop.ItemData data = __instance.m_itemPrefab.m_itemData;
                // When the item data is missing, max is the factored value itself, so the clamp
                // can only raise the result to 1.
                int max = data != null && data.m_shared != null ? Math.Max(1, data.m_shared.m_maxStackSize) : factored;
                __result = Mathf.Clamp(factored, 1, max);
            }
        }

        /// <summary>
        /// Binding must come before ImportOldFiles, which writes into the bound entries. The stamp
        /// is taken after the import, so any file write that the import causes is part of the
        /// baseline rather than a later change. Patching comes last.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            _enabled = Config.Bind("General", "Enabled", true,
                "Master switch, read on the server: false turns every multiplier off for everybody within a few seconds, without a restart. The clients' own value is ignored.");
            _corePlayers = Config.Bind("General", "Core players", "",
                "Optional core group: Steam IDs or character names, separated by commas. Empty: every player online counts. Filled: the core group together counts as the first player and each player outside it counts as one more, so the rules' base is the core group's value and 'per extra player' is added for each outsider.");
            _maxPlayers = Config.Bind("General", "Max players counted", 10,
                "Players beyond this number do not raise the multipliers further.");
            _interval = Config.Bind("General", "Files check interval seconds", 15f,
                "How often the server looks for changes in this file (rules included). The player count is followed separately and costs nothing.");
            _logChanges = Config.Bind("Diagnostics", "Log changes", true,
                "Write a log line when the player count or the rules change.");
            _logJoins = Config.Bind("Diagnostics", "Log every recount", false,
                "Write a log line each time a player joins or leaves and the server recounts.");
            _cllcScaling = Config.Bind("Creature level and loot control", "Global player scaling", true,
                "Server only. When the creature level and loot mod is installed with its configuration lock on, set its minimum and maximum player count for multiplayer scaling to every player online, so its per-player health and damage increase applies to all creatures everywhere. Counts everyone (the core group does not apply here). Its original values come back when off.");
            // Writes the bound entry into HealthRefresh.On.
            HealthRefresh.On = Config.Bind("Creatures", "Refresh max health", true,
                "Recompute a creature's max health (keeping the same fraction of health left) when it loads hurt and, for loaded creatures, when the number of bosses defeated changes. Without it, health factors that depend on progression stay on creatures that already spawned. Applies on each machine.");
            _logHealth = Config.Bind("Diagnostics", "Log health refresh", false,
                "Write a log line for every creature whose max health is recomputed.");
            _dropRules = Config.Bind("Drops", "Rules", "",
                "Server only. Drop rules separated by ';', each 'Item = base, per extra player, max' (item prefab name, as in the spawn console command). Multiplier = min(max, base + per extra player * (players online - 1)), on top of the world Resources modifier and of other mods. '*' applies to every item without a rule of its own. Items the game never scales (trophies and such) and stack limits stay as in the game. Example: * = 1.5, 0.25, 2.5; CopperOre = 1.5, 0.5, 99");
            _creatureRules = Config.Bind("Creatures", "Rules", "",
                "Server only. Creature rules separated by ';', each 'Creature = setting value, setting value'. Settings: preset normal|hard|veryhard (fights as on that combat difficulty: damage dealt and taken, size and speed), health x, damage x, taken x, size x (extra multipliers), grouphealth off (no extra toughness from the number of players nearby). A rule named 'bosses' applies to every boss without one of its own. Example: gd_king = preset veryhard, health 1.4; bosses = grouphealth off");
            _chanceEnabled = Config.Bind("Drop chance", "Enabled", true,
                "Server only. Switch for the drop chance rules below: false turns them off for everybody within a few seconds, without a restart, leaving every drop chance as in the game. The other rules keep working.");
            _chanceRules = Config.Bind("Drop chance", "Rules", "",
                "Server only. Creature drop chance rules separated by ';', each 'Item = base, per extra player, max', the same format as the drop rules but multiplying the chance that a creature drops the item (never above 100%), not the amount. A name ending in '*' matches every item starting with it. The game's own handling stays: stars still raise the chance and low chances keep the game's bad luck protection. Example: TrophyDraugrElite = 3, 0, 3; Trophy* = 1.5, 0, 1.5");
            ImportOldFiles();
            _configStamp = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
            new Harmony(PluginGuid).PatchAll(typeof(LanviTorPlugin).Assembly);
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded");
        }

        /// <summary>
        /// Without server state the factor is 1. Otherwise Drops computes it for the player count
        /// from the server, which the server has already capped at its max players.
        /// </summary>
        internal static float FactorFor(string itemName)
        {
            if (!_haveServerState) return 1f;
            return Drops.Factor(itemName, _activePlayers, int.MaxValue);
        }

        /// <summary>
        /// Also 1 when the chance rule set is empty, so the chance patch skips every drop without a
        /// lookup.
        /// </summary>
        internal static float ChanceFor(string itemName)
        {
            if (!_haveServerState || Chances.Count == 0) return 1f;
            return Chances.Factor(itemName, _activePlayers, int.MaxValue, false);
        }

        /// <summary>
        /// Prefers the drop prefab's name, which drop rules are written against, and falls back to
        /// the shared item name.
        /// </summary>
        internal static string NameOf(ItemDrop.ItemData data)
        {
            if (data == null) return null;
            if (data.m_dropPrefab != null) return data.m_dropPrefab.name;
            return data.m_shared == null ? null : data.m_shared.m_name;
        }

        /// <summary>
        /// Unity names instantiated objects with a "(Clone)" suffix. Cutting at it turns
        /// "Wood(Clone)" into "Wood", so spawned objects match rules written with prefab names.
        /// </summary>
        internal static string NameOf(GameObject go)
        {
            if (go == null) return null;
            string n = go.name;
            int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
            return i < 0 ? n : n.Substring(0, i).Trim();
        }

        /// <summary>
        /// Rounds randomly so the average equals amount × factor. For 3 × 1.5 = 4.5, it gives 4
        /// plus one more with probability 0.5. For 1 × 0.3, the floor is 0, but the Max keeps the
        /// result at 1 for any positive factor. Amounts of 0 or less are returned unchanged, and a
        /// factor of 0 or less can give 0.
        /// </summary>
        internal static int Scale(int amount, float factor)
        {
            if (amount <= 0 || Mathf.Approximately(factor, 1f)) return amount;
            float exact = amount * factor;
            int whole = Mathf.FloorToInt(exact);
            if (UnityEngine.Random.value < exact - whole) whole++;
            return Math.Max(factor > 0f ? 1 : 0, whole);
        }

        private void Update()
        {
            ZNet net = ZNet.instance;
            // No network means no session: state is reset so the next session requests or recounts
            // afresh and registers its RPCs again.
            if (net == null)
            {
                _haveServerState = false;
                _rpcRegistered = false;
                _lastBroadcastPlayers = -1;
                _recount = true;
                return;
            }

            HealthRefresh.Tick();
            EnsureRpc();
            float now = Time.unscaledTime;

            if (!net.IsServer())
            {
                // A client keeps asking every RequestRetrySeconds until the first sync sets
                // _haveServerState.
                if (!_haveServerState && now >= _nextRequest && ZRoutedRpc.instance != null && net.GetServerPeer() != null)
                {
                    _nextRequest = now + RequestRetrySeconds;
                    ZRoutedRpc.instance.InvokeRoutedRPC(net.GetServerPeer().m_uid, RequestRpc);
                }
                return;
            }

            if (now >= _nextFileCheck)
            {
                // The interval is held to at least 1 second. While no recount is pending,
                // CllcScaling is refreshed here; a pending recount refreshes it below instead.
                _nextFileCheck = now + Mathf.Max(1f, _interval.Value);
                ReloadConfigIfChanged();
                RebuildPayload();
                if (!_recount) CllcScaling.Update(_cllcScaling.Value, _allPlayers);
            }
            else if (!_recount)
            {
                // Between file checks, and with no recount pending, nothing can have changed, so
                // the broadcast check is skipped.
                return;
            }

            if (_recount)
            {
                // The flag is cleared before counting, so a join reported during the count
                // triggers another recount.
                _recount = false;
                _countedPlayers = CountPlayers(net);
                CllcScaling.Update(_cllcScaling.Value, _allPlayers);
                if (_logJoins.Value)
                    Logger.LogInfo("Join/leave reported by the server, recount: " + net.GetPeers().Count + " connection(s), " + _countedPlayers + " player(s) counted");
            }
            // Capped here at the server's max players, so the clients apply the same count.
            int players = Math.Min(_countedPlayers, Math.Max(1, _maxPlayers.Value));
            // The master switch sends an empty rules string, which both the server and the clients
            // parse through Apply.
            string rules = _enabled.Value ? _payload : "";
            if (players == _lastBroadcastPlayers && ReferenceEquals(rules, _lastBroadcastRules))
                return;
            // The server applies the payload itself too, so its own patches use the same rules and
            // count as the clients.
            Apply(rules, players);
            if (!_enabled.Value)
                Logger.LogInfo("Disabled by the master switch: all multipliers at 1 for everybody");
            else if (_logChanges.Value)
                Logger.LogInfo("Players online: " + _countedPlayers + " (" + Drops.Count + " drop rules)"
                    + Drops.Describe(players, _maxPlayers.Value)
                    + (Creatures.Count > 0 ? " | creatures: " + Creatures.Describe() : "")
                    + (!_chanceEnabled.Value ? " | drop chance rules off"
                        : Chances.Count > 0 ? " | drop chance" + Chances.Describe(players, _maxPlayers.Value) : ""));
            // Target 0 goes to everybody, while OnRequest answers one sender with the same pair.
            Send(0L, rules, players);
            _lastBroadcastPlayers = players;
            _lastBroadcastRules = rules;
        }

        /// <summary>
        /// On a non-dedicated host, the local player is counted as well and matched by profile name
        /// only, since it has no socket ID. Example with a core group: 3 core members and 2 others
        /// online give 1 + 2 = 3. With an empty core the result is 5, and _allPlayers is 5 in both
        /// cases. With no core member online, 2 others still give 1 + 2 = 3.
        /// </summary>
        private static int CountPlayers(ZNet net)
        {
            HashSet<string> core = CoreSet();
            int total = 0;
            int outside = 0;

            if (!net.IsDedicated())
            {
                total = 1;
                string host = Game.instance != null && Game.instance.GetPlayerProfile() != null
                    ? Game.instance.GetPlayerProfile().GetName() : null;
                if (!IsCore(core, null, host)) outside = 1;
            }
            foreach (ZNetPeer peer in net.GetPeers())
            {
                // Connections that haven't finished joining are ignored.
                if (peer == null || !peer.IsReady()) continue;
                total++;
                string socketId = peer.m_socket != null ? peer.m_socket.GetHostName() : null;
                bool inside = IsCore(core, socketId, peer.m_playerName);
                if (!inside) outside++;
                if (_logJoins.Value)
                    Log.LogInfo("  online: " + peer.m_playerName + " (" + socketId + ")" + (core.Count == 0 ? "" : inside ? " core" : " outside the core"));
            }
            _allPlayers = Math.Max(1, total);
            return core.Count == 0 ? Math.Max(1, total) : 1 + outside;
        }

        private static HashSet<string> CoreSet()
        {
            // A "Steam_" prefix is stripped so an entry with or without it matches the same socket
            // ID. Commas, semicolons and newlines all separate entries.
            string src = _corePlayers.Value ?? "";
            if (src == _coreSource) return _core;
            _coreSource = src;
            _core.Clear();
            foreach (string raw in src.Split(new char[] { ',', ';', '\n' }))
            {
                string name = raw.Trim();
                if (name.StartsWith("Steam_", StringComparison.OrdinalIgnoreCase)) name = name.Substring(6);
                if (name.Length > 0) _core.Add(name);
            }
            return _core;
        }

        private static bool IsCore(HashSet<string> core, string id, string name)
        {
            if (core.Count == 0) return false;
            // The ID is stripped of "Steam_" the same way CoreSet strips its entries. A match on
            // either the ID or the trimmed name makes the player core.
            if (!string.IsNullOrEmpty(id))
            {
                if (id.StartsWith("Steam_", StringComparison.OrdinalIgnoreCase)) id = id.Substring(6);
                if (core.Contains(id)) return true;
            }
            return !string.IsNullOrEmpty(name) && core.Contains(name.Trim());
        }

        /// <summary>
        /// Splits at the first creatures marker and then looks for the chance marker inside the
        /// creature part only. A chance marker placed before the creatures marker therefore ends up
        /// in the drop text. Both searches ignore case. _haveServerState is set only after all
        /// three sets are parsed.
        /// </summary>
        private static void Apply(string rules, int players)
        {
            string body = rules ?? "";
            string creatures = "";
            string chances = "";
            int at = body.IndexOf(CreaturesMarker, StringComparison.OrdinalIgnoreCase);
            if (at >= 0)
            {
                creatures = body.Substring(at + CreaturesMarker.Length);
                body = body.Substring(0, at);
            }
            at = creatures.IndexOf(ChanceMarker, StringComparison.OrdinalIgnoreCase);
            if (at >= 0)
            {
                chances = creatures.Substring(at + ChanceMarker.Length);
                creatures = creatures.Substring(0, at);
            }
            Drops.Parse(body);
            Creatures.Parse(creatures);
            Chances.Parse(chances);
            _activePlayers = players;
            _haveServerState = true;
        }

        private static void EnsureRpc()
        {
            // Registered once per routed RPC instance; Update clears the flag when the session
            // ends.
            if (_rpcRegistered || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<string, int>(SyncRpc, OnSync);
            ZRoutedRpc.instance.Register(RequestRpc, OnRequest);
            _rpcRegistered = true;
        }

        private static void Send(long target, string rules, int players)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(target, SyncRpc, rules ?? "", players);
        }

        /// <summary>
        /// Answers only after the server has applied rules. It sends the last broadcast pair to the
        /// sender alone, so a late client gets the current state without waiting for a change.
        /// </summary>
        private static void OnRequest(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !_haveServerState) return;
            Send(sender, _lastBroadcastRules, _activePlayers);
        }

        private static void OnSync(long sender, string rules, int players)
        {
            // The server ignores syncs, including its own broadcast, which it has already applied.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            bool first = !_haveServerState;
            // The player count is held to at least 1 whatever arrives.
            Apply(rules ?? "", Math.Max(1, players));
            if (first && _logChanges.Value)
                Log.LogInfo("Rules received from server: " + Drops.Count + " rules, " + players + " players");
        }

        private void RebuildPayload()
        {
            // Semicolons become newlines, so each rule sits on its own line. When the chance
            // switch is off, the chance section is sent empty, while drop and creature rules still
            // go out.
            string text = Lines(_dropRules.Value) + "\n" + CreaturesMarker + "\n" + Lines(_creatureRules.Value)
                + "\n" + ChanceMarker + "\n" + (_chanceEnabled.Value ? Lines(_chanceRules.Value) : "");
            // Reassigning only on a real change keeps the reference check in Update from
            // rebroadcasting the same text.
            if (text != _payload) _payload = text;
        }

        private static string Lines(string rules)
        {
            return (rules ?? "").Replace(';', '\n');
        }

        private void ImportOldFiles()
        {
            // A drops file holding exactly "* = 1, 0, 1" is not copied over.
            ImportOldFile(OldDropsFile, _dropRules, "* = 1, 0, 1");
            ImportOldFile(OldCreaturesFile, _creatureRules, null);
        }

        /// <summary>
        /// Text after '#' on a line is dropped, and a line is kept only if '=' appears after its
        /// first character. Kept lines are joined with "; ". They fill the entry only when it is
        /// empty. The file is deleted whenever it was read, whether or not its rules were copied.
        /// If anything fails, the warning is logged and the file stays.
        /// </summary>
        private void ImportOldFile(string fileName, ConfigEntry<string> entry, string defaultRules)
        {
            string path = Path.Combine(Paths.ConfigPath, fileName);
            try
            {
                if (!File.Exists(path)) return;
                List<string> rules = new List<string>();
                foreach (string raw in File.ReadAllText(path).Split('\n'))
                {
                    string line = raw;
                    int mark = line.IndexOf('#');
                    if (mark >= 0) line = line.Substring(0, mark);
                    line = line.Trim();
                    if (line.IndexOf('=') > 0) rules.Add(line);
                }
                string found = string.Join("; ", rules.ToArray());
                if (string.IsNullOrEmpty(entry.Value) && found.Length > 0 && found != defaultRules)
                {
                    entry.Value = found;
                    Logger.LogInfo("Rules moved from " + fileName + " into the .cfg: " + found);
                }
                File.Delete(path);
                Logger.LogInfo("Old file removed: " + fileName);
            }
            catch (Exception e)
            {
                Logger.LogWarning("Could not move " + fileName + ": " + e.Message);
            }
        }

        private void OnDestroy()
        {
            // CllcScaling.Restore is called when the plugin object is destroyed.
            CllcScaling.Restore();
        }

        private void ReloadConfigIfChanged()
        {
            // The file's write time is compared with the last one seen, so an unchanged file costs
            // no reload.
            try
            {
                DateTime stamp = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
                if (stamp == _configStamp) return;
                _configStamp = stamp;
                Config.Reload();
                // A reload can change the core players or the max count, so players are recounted
                // and a broadcast is considered on the same pass.
                _recount = true;
                Logger.LogInfo("Config reloaded");
            }
            catch (Exception e)
            {
                Logger.LogWarning("Config reload failed: " + e.Message);
            }
        }

        /// <summary>
        /// No item data means no cap. Items with a max stack of 1 or less use the caller's cap
        /// (1000 or 10000); stackable items are capped at their max stack.
        /// </summary>
        private static int StackCap(ItemDrop.ItemData data, int capWhenSingle)
        {
            if (data == null || data.m_shared == null) return int.MaxValue;
            return data.m_shared.m_maxStackSize <= 1 ? capWhenSingle : data.m_shared.m_maxStackSize;
        }

        /// <summary>
        /// The list read from the current Game instance is cached and read again only when that
        /// instance changes.
        /// </summary>
        private static Game _nonScaledOwner;
        private static IList _nonScaledList;

        /// <summary>
        /// Items whose type the game keeps in its non-scaled list are left at the game's amount.
        /// </summary>
        private static bool IsNonScaled(ItemDrop.ItemData data)
        {
            if (data == null || data.m_shared == null || Game.instance == null || NonScaledTypes == null) return false;
            if (!ReferenceEquals(_nonScaledOwner, Game.instance))
            {
                _nonScaledOwner = Game.instance;
                _nonScaledList = NonScaledTypes.GetValue(Game.instance) as IList;
            }
            return _nonScaledList != null && _nonScaledList.Contains(data.m_shared.m_itemType);
        }

        private static ItemDrop.ItemData DataOf(GameObject go)
        {
            ItemDrop item = go != null ? go.GetComponent<ItemDrop>() : null;
            return item != null ? item.m_itemData : null;
        }
    }
}
