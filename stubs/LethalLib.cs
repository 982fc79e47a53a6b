// Stand-in for LethalLib (plug-in evaisa.lethallib): ship upgrades registered into the store.
// A registered upgrade joins the unlockables list when a round starts, and the terminal gets its
// keyword under BUY and INFO. Not LethalLib: a plain replacement.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace LethalLib
{
    [BepInPlugin("evaisa.lethallib", "LethalLib", "0.16.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake()
        {
            var h = new Harmony("evaisa.lethallib");
            h.Patch(AccessTools.Method(typeof(StartOfRound), "Awake"), postfix: new HarmonyMethod(typeof(Modules.Unlockables), nameof(Modules.Unlockables.AddToRound)));
            h.Patch(AccessTools.Method(typeof(Terminal), "Awake"), postfix: new HarmonyMethod(typeof(Modules.Unlockables), nameof(Modules.Unlockables.AddToTerminal)));
        }
    }
}

namespace LethalLib.Modules
{
    public enum StoreType { None, ShipUpgrade, Decor }

    public static class Unlockables
    {
        sealed class Entry { public UnlockableItem Item; public TerminalNode Info, Confirm, Order; public int Price; }
        static readonly List<Entry> Registered = new List<Entry>();

        public static void RegisterUnlockable(UnlockableItem unlockable, StoreType storeType = StoreType.None, TerminalNode buyNode1 = null,
            TerminalNode buyNode2 = null, TerminalNode itemInfo = null, int price = -1)
        {
            // This stub drops the store type, so every registered entry is offered under BUY in
            // the same way. LethalLib itself uses the type to tell ship upgrades from decor.
            Registered.Add(new Entry { Item = unlockable, Confirm = buyNode1, Order = buyNode2, Info = itemInfo, Price = price });
        }

        public static void UpdateUnlockablePrice(UnlockableItem shipUnlockable, int price)
        {
            var e = Registered.FirstOrDefault(x => x.Item == shipUnlockable);
            if (e == null) return;
            e.Price = price;
            SetTexts(e);
        }

        static void SetTexts(Entry e)
        {
            if (e.Confirm == null) return;
            e.Confirm.displayText = $"You have requested to order the {e.Item.unlockableName}.\nTotal cost of item: ${e.Price}.\n\nPlease CONFIRM or DENY.\n\n";
            e.Order.itemCost = e.Price;
        }

        // A new round's ship starts without the upgrade.
        internal static void AddToRound(StartOfRound __instance)
        {
            foreach (var e in Registered)
            {
                e.Item.hasBeenUnlockedByPlayer = false;
                if (!__instance.unlockablesList.unlockables.Contains(e.Item)) __instance.unlockablesList.unlockables.Add(e.Item);
            }
        }

        internal static void AddToTerminal(Terminal __instance)
        {
            var words = __instance.terminalNodes.allKeywords.ToList();
            TerminalKeyword Word(string w) => words.First(k => k.word == w);
            foreach (var e in Registered)
            {
                var key = ScriptableObject.CreateInstance<TerminalKeyword>();
                key.word = e.Item.unlockableName.ToLowerInvariant().Replace(' ', '-');
                e.Order = e.Order ?? ScriptableObject.CreateInstance<TerminalNode>();
                e.Order.buyUnlockable = true;
                e.Order.shipUnlockableID = StartOfRound.Instance.unlockablesList.unlockables.IndexOf(e.Item);
                e.Order.displayText = $"Ordered the {e.Item.unlockableName}! Your new balance is [playerCredits].\n\n";
                var deny = ScriptableObject.CreateInstance<TerminalNode>();
                deny.displayText = "Cancelled order.\n\n";
                e.Confirm = e.Confirm ?? ScriptableObject.CreateInstance<TerminalNode>();
                e.Confirm.isConfirmationNode = true;
                e.Confirm.terminalOptions = new[] { new CompatibleNoun { noun = Word("confirm"), result = e.Order }, new CompatibleNoun { noun = Word("deny"), result = deny } };
                SetTexts(e);
                Add(Word("buy"), key, e.Confirm);
                if (e.Info != null) Add(Word("info"), key, e.Info);
                words.Add(key);
            }
            __instance.terminalNodes.allKeywords = words.ToArray();
        }

        static void Add(TerminalKeyword verb, TerminalKeyword noun, TerminalNode result)
            => verb.compatibleNouns = verb.compatibleNouns.Append(new CompatibleNoun { noun = noun, result = result }).ToArray();
    }
}
