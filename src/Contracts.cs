using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace BountyBoard;

/// <summary>What a contract asks for. Travels as one byte.</summary>
internal enum Kind : byte { Scan, Heavy, Early, Vault, Collect }

/// <summary>Where a contract stands. Travels as one byte; a new contract is Open.</summary>
internal enum CardState : byte { Open, Paid, Void }

/// <summary>
/// One contract on the board. Progress is tallied from the ship while
/// landed; early-departure cards settle at take-off, and anything still
/// open voids once the ship has left.
/// </summary>
internal sealed class Contract
{
    public Kind Kind;
    public string Target = "";
    public int Need;
    public int Have;
    public int Reward;
    public int Deadline;
    public CardState State;

    public string Title => Kind switch
    {
        Kind.Scan => "SPECIMEN SCAN",
        Kind.Heavy => "HEAVY HAUL",
        Kind.Early => "EARLY DEPARTURE",
        Kind.Vault => "VAULT JOB",
        _ => "COLLECTION ORDER",
    };

    public string Task => Kind switch
    {
        Kind.Scan => $"Scan a {Target} with your scanner.",
        Kind.Heavy => $"Bring {Need} pieces of Heavy Scrap aboard.",
        Kind.Early => $"Take off before {Contracts.Clock(Deadline)} with ${Need} of new scrap aboard.",
        Kind.Vault => "Open the Vault on this moon.",
        _ => $"Bring {Need} {Plural(Target, Need)} aboard.",
    };

    public string Progress => Kind switch
    {
        Kind.Scan => Have > 0 ? "scanned" : "not scanned yet",
        Kind.Vault => Have > 0 ? "open" : "still sealed",
        Kind.Early => $"${Have} / ${Need} aboard",
        _ => $"{Mathf.Min(Have, Need)} / {Need} aboard",
    };

    private static string Plural(string name, int n) =>
        n == 1 || name.EndsWith("s") ? name : name + "s";
}

/// <summary>The pinned board. Host owns it; clients get copies.</summary>
internal sealed class BoardState
{
    public int Rev;
    public int Day;              // the moon's map seed; nonzero once pinned
    public string Moon = "";
    public List<Contract> Cards = [];
    public bool HasSpot;
    public Vector3 Pos;
    public Vector3 Normal;
}

[HarmonyPatch]
internal static class Contracts
{
    internal static BoardState State = new();

    /// <summary>
    /// Items that were on the ship when the day's contracts were pinned.
    /// They don't count toward the contracts. Reset on joining a lobby.
    /// </summary>
    private static readonly HashSet<ulong> Baseline = new();
    private static int _pinnedSeed = int.MinValue;
    private static bool _wasLanded;

    internal static void OnSessionStart()
    {
        // A fresh board, so a previous lobby's contracts don't carry over.
        State = new();
        Baseline.Clear();
        // No real seed equals this, so the first landing after joining always pins.
        _pinnedSeed = int.MinValue;
        _wasLanded = false;
    }

    internal static string Clock(int minutes)
    {
        // Hours wrap at 24, so 1500 minutes shows as 1:00 AM.
        var h = minutes / 60 % 24;
        var m = minutes % 60;
        // Noon and midnight show as 12 rather than 0.
        var display = h % 12 == 0 ? 12 : h % 12;
        return $"{display}:{m:00} {(h < 12 ? "AM" : "PM")}";
    }

    internal static int ClockNow()
    {
        var t = TimeOfDay.Instance;
        // Minutes since midnight, with the day starting at 6:00 AM. With 18 hours, a normalized
        // time of 0.5 gives 540 + 360 = 900, which is 3:00 PM.
        return t == null ? 0 : (int)(t.normalizedTimeOfDay * (60 * t.numberOfHours)) + 360;
    }

    // ------------------------------------------------------------------
    // Host-side flow
    // ------------------------------------------------------------------

    internal static void HostSecond(bool unlocked)
    {
        var sor = StartOfRound.Instance;
        if (sor == null)
            return;
        if (!unlocked)
            return;

        // Checked every second while unlocked, whether landed or not.
        if (Board.HostCheckSpot(State))
            Net.Broadcast();

        // Pin once on landing, for a moon that wasn't pinned yet.
        var landedNow = sor.shipHasLanded && !sor.inShipPhase && !sor.shipIsLeaving;
        // Pins only on the step from not landed to landed. A seed that is already pinned is
        // skipped, so the board isn't rebuilt for the same day.
        if (landedNow && !_wasLanded && sor.randomMapSeed != _pinnedSeed &&
            CanPin(sor.currentLevel))
        {
            Pin(sor.randomMapSeed, sor.currentLevel);
        }
        // Updated after the pin check so the landing step is seen exactly once.
        _wasLanded = landedNow;

        // Progress is counted only while landed and while some card is still open.
        if (landedNow && State.Cards.Any(c => c.State == CardState.Open))
            Count(takingOff: false);
    }

    internal static void HostFrame()
    {
    }

    /// <summary>Contracts only go up on a moon you can play, never company or line-up.</summary>
    private static bool CanPin(SelectableLevel level)
    {
        return level != null && level.planetHasTime && level.spawnEnemiesAndScrap &&
               level.levelID != 3; // 3 == vanilla gordion
    }

    /// <summary>
    /// Pin today's three contracts. Deterministic from the day's map seed.
    /// Types with nothing to build a contract from today drop out and the
    /// rest fill the board.
    /// </summary>
    internal static void Pin(int seed, SelectableLevel level)
    {
        _pinnedSeed = seed;
        // The same map seed always gives the same board, so the shuffle, the picks and the rewards
        // below must draw from this generator in a fixed order. The multiply can wrap around int,
        // which still gives a fixed value per seed.
        var rng = new Random(seed * 7919 + 1301);
        var cards = new List<Contract>();
        var kinds = new List<Kind>();

        if (Plugin.ScanContracts.Value && Enemies(level).Count > 0) kinds.Add(Kind.Scan);
        // Only when the heavy scrap hooks are loaded.
        if (Plugin.HeavyContracts.Value && Hooks.HeavyLoaded) kinds.Add(Kind.Heavy);
        if (Plugin.EarlyContracts.Value) kinds.Add(Kind.Early);
        // Only when today's moon has a vault to open.
        if (Plugin.VaultContracts.Value && Hooks.VaultToday()) kinds.Add(Kind.Vault);
        if (Plugin.CollectContracts.Value && Scrap(level).Count > 0) kinds.Add(Kind.Collect);

        // OrderBy computes each key once, so each kind gets one random draw. Adding kinds in
        // another order above changes every board for a seed.
        foreach (var k in kinds.OrderBy(_ => rng.Next()).ToList())
        {
            // At most three cards; kinds shuffled past the third slot drop out today.
            if (cards.Count >= 3)
                break;
            var c = Make(k, level, rng, cards);
            if (c != null)
                cards.Add(c);
        }
        // Top the board up with more scan and collection contracts.
        for (var tries = 0; cards.Count < 3 && tries < 6; tries++)
        {
            // Only scan and collection cards are used as filler. They can fail once every target
            // is taken, so tries are capped at 6.
            var filler = kinds.Where(k => k is Kind.Scan or Kind.Collect).ToList();
            if (filler.Count == 0)
                break;
            var c = Make(filler[rng.Next(filler.Count)], level, rng, cards);
            if (c != null)
                cards.Add(c);
        }

        // Baseline = what's already aboard now, so only new scrap counts.
        Baseline.Clear();
        foreach (var g in Object.FindObjectsOfType<GrabbableObject>())
        {
            if (g != null && g.isInShipRoom && g.NetworkObject != null)
                Baseline.Add(g.NetworkObjectId);
        }

        State.Day = seed;
        State.Moon = level.PlanetName ?? "";
        State.Cards = cards;
        Plugin.Log.LogInfo(
            $"Bounty Board: pinned {cards.Count} contracts on {State.Moon} (seed {seed}): " +
            string.Join("; ", cards.Select(c => $"{c.Title}: {c.Task} ${c.Reward}")));
        Net.Broadcast();
    }

    private static Contract Make(Kind k, SelectableLevel level, Random rng, List<Contract> taken)
    {
        switch (k)
        {
            case Kind.Scan:
                // One contract per creature, no matter how many cards the board has.
                var enemies = Enemies(level).Where(e => taken.All(t => t.Kind != Kind.Scan || t.Target != e.Key)).ToList();
                if (enemies.Count == 0)
                    return null;
                var pick = Weighted(enemies, rng);
                // Rarity is measured against the most common creature. With weights 10 and 40,
                // picking the 10 gives 0.75, so t falls between 0.3125 and 0.5875. The commonest
                // still gets 0.05 to 0.25.
                var commonest = enemies.Max(p => p.Value);
                // Rare things pay most. Even the commonest one is worth doing.
                var rarity = 1f - Mathf.Clamp01((float)pick.Value / commonest);
                return new Contract
                {
                    Kind = k,
                    Target = pick.Key,
                    Need = 1,
                    Reward = Reward(rng, 0.05f + 0.35f * rarity, 0.25f + 0.45f * rarity),
                };

            case Kind.Heavy:
                return new Contract { Kind = k, Need = Plugin.HeavyCount.Value, Reward = Reward(rng, 0.75f, 1f) };

            case Kind.Early:
                // Earlier deadlines and bigger hauls pay more.
                var h0 = Mathf.Min(Plugin.EarlyHourMin.Value, Plugin.EarlyHourMax.Value);
                var h1 = Mathf.Max(Plugin.EarlyHourMin.Value, Plugin.EarlyHourMax.Value);
                // The upper bound is exclusive, so the +1 lets the last hour be drawn.
                var deadlineHour = rng.Next(h0, h1 + 1);
                var v0 = Mathf.Min(Plugin.EarlyValueMin.Value, Plugin.EarlyValueMax.Value);
                var v1 = Mathf.Max(Plugin.EarlyValueMin.Value, Plugin.EarlyValueMax.Value);
                // Steps of 10.
                var value = Mathf.RoundToInt(Mathf.Lerp(v0, v1, (float)rng.NextDouble()) / 10f) * 10;
                // Half comes from how early the deadline is and half from how large the value is.
                // Max(1, ...) avoids dividing by zero when the min and max settings match.
                var hard = 0.5f * (1f - (float)(deadlineHour - h0) / Mathf.Max(1, h1 - h0)) +
                           0.5f * ((float)(value - v0) / Mathf.Max(1, v1 - v0));
                return new Contract
                {
                    Kind = k,
                    Need = value,
                    Deadline = deadlineHour * 60,
                    Reward = Reward(rng, 0.25f + 0.4f * hard, 0.35f + 0.5f * hard),
                };

            case Kind.Vault:
                return new Contract { Kind = k, Need = 1, Reward = Reward(rng, 0.65f, 1f) };

            default:
                var items = Scrap(level).Where(p => taken.All(t => t.Kind != Kind.Collect || t.Target != p.Key)).ToList();
                if (items.Count == 0)
                    return null;
                var item = Weighted(items, rng);
                var lo = Mathf.Min(Plugin.CollectMin.Value, Plugin.CollectMax.Value);
                var hi = Mathf.Max(Plugin.CollectMin.Value, Plugin.CollectMax.Value);
                // This is 1 for the most common scrap. With bounds 2 and 6 and a weight of 20 out
                // of 40, it gives 0.5, so the card needs 4, and collectHard = 0.5 × 0.6 + 0.5 ×
                // 0.4 = 0.5.
                var commonness = Mathf.Clamp01((float)item.Value / items.Max(p => p.Value));
                // Commoner scrap asks for more pieces.
                var need = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(lo, hi, commonness)), lo, hi);
                var collectHard = (1f - commonness) * 0.6f + (float)(need - lo) / Mathf.Max(1, hi - lo) * 0.4f;
                return new Contract
                {
                    Kind = k,
                    Target = item.Key,
                    Need = need,
                    Reward = Reward(rng, 0.15f + 0.4f * collectHard, 0.3f + 0.5f * collectHard),
                };
        }
    }

    /// <summary>
    /// Rolls a point between lo and hi (0..1) and places it within the
    /// configured reward bounds, rounded to fives.
    /// </summary>
    private static int Reward(Random rng, float lo, float hi)
    {
        var t = lo + (float)rng.NextDouble() * (hi - lo);
        // The settings may be entered in either order; min and max put them right.
        var floor = Mathf.Min(Plugin.RewardMin.Value, Plugin.RewardMax.Value);
        var ceil = Mathf.Max(Plugin.RewardMin.Value, Plugin.RewardMax.Value);
        // With reward bounds 100 and 500, t = 0.31 gives 224, which rounds to 225.
        return Mathf.RoundToInt(Mathf.Lerp(floor, ceil, t) / 5f) * 5;
    }

    private static KeyValuePair<string, int> Weighted(List<KeyValuePair<string, int>> pool, Random rng)
    {
        // Weights are floored at 1, so a zero weight can still be picked. The pool must not be
        // empty; both callers return before this when it is.
        var total = pool.Sum(p => Mathf.Max(1, p.Value));
        var roll = rng.Next(total);
        foreach (var p in pool)
        {
            roll -= Mathf.Max(1, p.Value);
            if (roll < 0)
                return p;
        }
        // The roll is below the total, so the loop returns before this line.
        return pool[^1];
    }

    /// <summary>Everything this moon can spawn, summed by rarity across all three lists it can use.</summary>
    private static List<KeyValuePair<string, int>> Enemies(SelectableLevel level)
    {
        var counts = new Dictionary<string, int>();
        foreach (var list in new[] { level.Enemies, level.OutsideEnemies, level.DaytimeEnemies })
        {
            if (list == null)
                continue;
            foreach (var e in list)
            {
                var et = e?.enemyType;
                // Only creatures that carry a scan node can be scanned.
                if (et == null || e.rarity <= 0 || string.IsNullOrEmpty(et.enemyName) ||
                    et.enemyPrefab == null || et.enemyPrefab.GetComponentInChildren<ScanNodeProperties>(true) == null)
                {
                    continue;
                }
                // A creature found in more than one list adds up its weights.
                counts[et.enemyName] = (counts.TryGetValue(et.enemyName, out var n) ? n : 0) + e.rarity;
            }
        }
        // Dictionary order isn't fixed, so the ordinal sort keeps weighted picks the same for a
        // given seed.
        return counts.OrderBy(p => p.Key, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Scrap this moon can spawn, summed by spawn rarity. Heavy items are
    /// left out.
    /// </summary>
    private static List<KeyValuePair<string, int>> Scrap(SelectableLevel level)
    {
        var counts = new Dictionary<string, int>();
        if (level.spawnableScrap != null)
        {
            foreach (var s in level.spawnableScrap)
            {
                var item = s?.spawnableItem;
                if (item == null || s.rarity <= 0 || !item.isScrap || string.IsNullOrEmpty(item.itemName) || Hooks.IsHeavyItem(item))
                    continue;
                counts[item.itemName] = (counts.TryGetValue(item.itemName, out var n) ? n : 0) + s.rarity;
            }
        }
        return counts.OrderBy(p => p.Key, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Tallies the ship and settles contracts. Taking off settles the
    /// early-departure contracts.
    /// </summary>
    internal static void Count(bool takingOff)
    {
        var changed = false;
        var heavy = 0;
        var scrap = 0;
        var counts = new Dictionary<string, int>();

        foreach (var g in Object.FindObjectsOfType<GrabbableObject>())
        {
            if (g == null || !g.isInShipRoom || g.itemProperties == null || g.deactivated)
                continue;
            // Anything aboard when the board was pinned is ignored; only scrap brought aboard
            // later counts.
            if (g.NetworkObject != null && Baseline.Contains(g.NetworkObjectId))
                continue;

            if (Hooks.IsHeavy(g))
                heavy++;
            if (g.itemProperties.isScrap)
            {
                scrap += g.scrapValue;
                var name = g.itemProperties.itemName ?? "";
                counts[name] = (counts.TryGetValue(name, out var n) ? n : 0) + 1;
            }
        }

        var clock = ClockNow();
        var vault = Hooks.VaultOpen();
        var ship = StartOfRound.Instance;

        foreach (var c in State.Cards)
        {
            if (c.State != CardState.Open)
                continue;
            var before = c.Have;
            switch (c.Kind)
            {
                case Kind.Heavy:
                    c.Have = heavy;
                    if (heavy >= c.Need)
                        changed |= Settle(c, CardState.Paid);
                    break;
                case Kind.Collect:
                    c.Have = counts.TryGetValue(c.Target, out var have) ? have : 0;
                    if (c.Have >= c.Need)
                        changed |= Settle(c, CardState.Paid);
                    break;
                case Kind.Vault:
                    c.Have = vault ? 1 : 0;
                    if (vault)
                        changed |= Settle(c, CardState.Paid);
                    break;
                case Kind.Early:
                    c.Have = scrap;
                    if (takingOff)
                    {
                        // A take-off forced by the automatic leave never pays, even before the
                        // deadline.
                        var inTime = clock < c.Deadline && ship != null && !ship.shipLeftAutomatically;
                        changed |= Settle(c, inTime && scrap >= c.Need ? CardState.Paid : CardState.Void);
                    }
                    else if (clock >= c.Deadline)
                    {
                        changed |= Settle(c, CardState.Void);
                    }
                    break;
            }
            if (c.Have != before)
                Plugin.Debug($"{c.Title}: {c.Progress}");
            // A change in progress alone is also broadcast, so clients' tallies stay current.
            changed |= c.Have != before;
        }

        if (changed)
            Net.Broadcast();
    }

    internal static void Scanned(string enemy)
    {
        var sor = StartOfRound.Instance;
        // Scanning in orbit doesn't count; the contract says "on this moon".
        if (sor == null || (!sor.shipHasLanded && !sor.shipIsLeaving))
            return;

        var c = State.Cards.FirstOrDefault(x => x.Kind == Kind.Scan && x.State == CardState.Open && x.Target == enemy);
        if (c == null)
            return;

        c.Have = 1;
        Settle(c, CardState.Paid);
        Net.Broadcast();
    }

    /// <summary>
    /// Only an open card can change, so the per-second tally, take-off and ship-left calls pay a
    /// contract at most once.
    /// </summary>
    private static bool Settle(Contract c, CardState to)
    {
        if (c.State != CardState.Open)
            return false;

        c.State = to;
        if (to == CardState.Paid)
        {
            var t = Object.FindObjectOfType<Terminal>();
            if (t != null)
            {
                // Credits are held between 0 and 10,000,000 and then sent to every client.
                t.groupCredits = Mathf.Clamp(t.groupCredits + c.Reward, 0, 10_000_000);
                t.SyncGroupCreditsClientRpc(t.groupCredits, t.numberOfItemsInDropship);
            }
        }
        Plugin.Log.LogInfo($"Bounty Board: {c.Title} {(to == CardState.Paid ? $"PAID ${c.Reward}" : "VOID")} ({c.Progress}).");
        return true;
    }

    /// <summary>
    /// Debug hook: on the host, pays contract i (zero-based) as if it had
    /// been met.
    /// </summary>
    internal static string DebugPay(int i)
    {
        if (!Net.IsHost)
            return null;
        if (i < 0 || i >= State.Cards.Count)
            return "no contract there; pin some first";
        var c = State.Cards[i];
        if (c.State != CardState.Open)
            return $"contract {i + 1} is already {c.State.ToString().ToUpperInvariant()}";
        Settle(c, CardState.Paid);
        Net.Broadcast();
        return $"contract {i + 1} paid ${c.Reward}";
    }

    /// <summary>
    /// Debug hook: on the host, pins fresh contracts for the current moon,
    /// using the day's seed when landed and a random one otherwise.
    /// </summary>
    internal static string DebugPin()
    {
        var sor = StartOfRound.Instance;
        if (!Net.IsHost || sor == null || sor.currentLevel == null)
            return null;
        // The random seed is never 0, so Day stays nonzero and the terminal shows the board.
        var seed = sor.shipHasLanded ? sor.randomMapSeed : UnityEngine.Random.Range(1, 100_000_000);
        Pin(seed, sor.currentLevel);
        return $"pinned {State.Cards.Count} contracts for {State.Moon}";
    }

    internal static string TerminalText()
    {
        var b = State;
        var s = new System.Text.StringBuilder("BOUNTY BOARD\n\n");
        if (!Store.Unlocked)
            return s.Append("The Bounty Board isn't aboard. Type INFO BOUNTY.\n\n").ToString();
        // Day stays 0 until something is pinned.
        if (b.Day == 0 || b.Cards.Count == 0)
            return s.Append("No contracts pinned. They go up when you land on a moon.\n\n").ToString();

        s.Append("Contracts for " + b.Moon + ":\n\n");
        for (var i = 0; i < b.Cards.Count; i++)
        {
            var c = b.Cards[i];
            var status = c.State == CardState.Paid ? "PAID" : c.State == CardState.Void ? "VOID" : c.Progress;
            s.Append($"* {c.Title}  ${c.Reward}\n  {c.Task}\n  [{status}]\n\n");
        }
        return s.ToString();
    }

    // Settle at take-off. Host-only; counts ship scrap at that instant.
    [HarmonyPatch(typeof(StartOfRound), "ShipLeave"), HarmonyPostfix]
    private static void OnShipLeave()
    {
        if (!Net.IsHost || State.Cards.Count == 0)
            return;
        // Runs before ShipHasLeft, so contracts met at take-off are paid before the rest are
        // voided.
        try { Count(true); }
        catch (Exception e) { Plugin.Log.LogWarning($"Bounty Board: take-off count: {e.Message}"); }
    }

    [HarmonyPatch(typeof(StartOfRound), "ShipHasLeft"), HarmonyPostfix]
    private static void OnShipHasLeft()
    {
        if (!Net.IsHost || State.Cards.Count == 0)
            return;
        var changed = false;
        // Paid cards are left alone because Settle ignores anything that isn't open.
        foreach (var c in State.Cards)
            changed |= Settle(c, CardState.Void);
        if (changed)
            Net.Broadcast();
    }

    // CONTRACTS in the terminal shows the board, on a cleared screen.
    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence"), HarmonyPostfix]
    private static void OnParsePlayerSentence(Terminal __instance, ref TerminalNode __result)
    {
        var text = __instance.screenText.text;
        var typed = text.Substring(text.Length - Mathf.Min(__instance.textAdded, text.Length)).Trim();
        if (!typed.Equals("contracts", StringComparison.OrdinalIgnoreCase))
            return;
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.displayText = TerminalText();
        node.clearPreviousText = true;
        __result = node;
    }

    // Runs for every scan node the HUD shows; creature nodes that match an
    // open scan contract settle it on the host.
    [HarmonyPatch(typeof(HUDManager), "AssignNodeToUIElement"), HarmonyPostfix]
    private static void OnScanNode(ScanNodeProperties node)
    {
        try
        {
            if (node == null || node.nodeType != 1 || !Net.Online)
                return;
            var enemy = node.GetComponentInParent<EnemyAI>();
            var name = enemy?.enemyType?.enemyName;
            if (string.IsNullOrEmpty(name))
                return;
            // Only for a contract on the board.
            if (!State.Cards.Any(c => c.Kind == Kind.Scan && c.State == CardState.Open && c.Target == name))
                return;
            if (Net.IsHost)
                Scanned(name);
            else
                Net.SendScan(name);
        }
        catch (Exception e)
        {
            Plugin.Debug($"scan hook: {e.Message}");
        }
    }
}
