// Stand-ins for the other mods the plug-in talks to, each only the members it calls or reflects
// on: Mod Menu (its rows and buttons), Heavy Scrap (HeavyCargo), Vault (today's safe), NewShip
// (the hull) and DawnLib (its upgrade save, which fails for upgrades it doesn't know). Not those
// mods: plain replacements.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ModMenu
{
    [BepInPlugin("zenlebex.lethalcompany.modmenu", "Mod Menu", "0.3.6")]
    public class ModMenuPlugin : BaseUnityPlugin { }

    public static class MenuApi
    {
        public sealed class Row
        {
            public string Tab, Label, Tooltip;
            public Func<string> Action, EnabledWhen;
            public ConfigEntryBase Entry;
            public bool Restricted, Tuning;
        }

        public static readonly List<Row> Rows = new List<Row>();
        static bool _tuning;

        public static void Button(string tab, string label, Func<string> action, Func<string> enabledWhen = null, string tooltip = null)
            => Rows.Add(new Row { Tab = tab, Label = label, Action = action, EnabledWhen = enabledWhen, Tooltip = tooltip, Tuning = _tuning });

        public static void Button(string tab, string label, Func<string> action, bool restricted, bool confirm, Func<string> enabledWhen, string tooltip = null)
            => Rows.Add(new Row { Tab = tab, Label = label, Action = action, EnabledWhen = enabledWhen, Tooltip = tooltip, Restricted = restricted, Tuning = _tuning });

        public static void Setting(string tab, ConfigEntryBase entry, string label, bool restricted = false, string tooltip = null)
            => Rows.Add(new Row { Tab = tab, Label = label, Entry = entry, Restricted = restricted, Tooltip = tooltip, Tuning = _tuning });

        // Rows registered inside go on the tuning page.
        public static void Tuning(Action register)
        {
            _tuning = true;
            try { register(); } finally { _tuning = false; }
        }

        // Pressing a button: its reason when it is disabled, else what it returns.
        public static string Press(string label)
        {
            var r = Rows.FirstOrDefault(x => x.Action != null && x.Label == label);
            if (r == null) return "no such button";
            var why = r.EnabledWhen?.Invoke();
            return why != null ? "disabled: " + why : r.Action() ?? "";
        }

        // Setting a row sets its entry; a restricted row only on the host.
        public static string Set(string label, string value)
        {
            var r = Rows.FirstOrDefault(x => x.Entry != null && x.Label == label);
            if (r == null) return "no such setting";
            if (r.Restricted && NetworkManager.Singleton != null && !NetworkManager.Singleton.IsServer) return "only the host can change this";
            r.Entry.SetSerializedValue(value);
            return $"{r.Label} = {r.Entry.BoxedValue}";
        }
    }
}

namespace HeavyScrap
{
    [BepInPlugin("zenlebex.lethalcompany.heavyscrap", "Heavy Scrap", "1.0.0")]
    public class HeavyScrapPlugin : BaseUnityPlugin { }

    public class HeavyCargo : GrabbableObject { }
}

namespace Vault
{
    [BepInPlugin("zenlebex.lethalcompany.vault", "Vault", "1.0.0")]
    public class VaultPlugin : BaseUnityPlugin { }

    public enum Gate { Closed, Open }

    // Today's safe: the map seed it belongs to, the tile it stands on (below zero: none), its gate.
    public class Snapshot
    {
        public int Seed;
        public int Tile;
        public Gate Door;
    }

    public static class Puzzle
    {
        public static Snapshot Current;
    }
}

namespace NewShip
{
    [BepInPlugin("zenlebex.lethalcompany.newship", "NewShip", "1.0.0")]
    public class NewShipPlugin : BaseUnityPlugin { }

    public static class Applier
    {
        // The hull in use.
        public static GameObject Instance { get; set; }
    }
}

namespace Dawn
{
    [BepInPlugin("com.github.teamxiaolan.dawnlib", "DawnLib", "0.1.0")]
    public class DawnPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            var h = new Harmony("com.github.teamxiaolan.dawnlib");
            h.Patch(AccessTools.Method(typeof(StartOfRound), "Awake"), prefix: new HarmonyMethod(typeof(Internal.UnlockableSaveDataHandler), nameof(Internal.UnlockableSaveDataHandler.Learn)));
            h.Patch(AccessTools.Method(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveGameValues)), postfix: new HarmonyMethod(typeof(Internal.UnlockableSaveDataHandler), nameof(Internal.UnlockableSaveDataHandler.SaveAllUnlockables)));
        }
    }
}

namespace Dawn.Internal
{
    public static class UnlockableSaveDataHandler
    {
        // The upgrades DawnLib knows: the game's own, as they stand before other mods add theirs.
        static readonly Dictionary<string, int> Known = new Dictionary<string, int>();

        internal static void Learn(StartOfRound __instance)
        {
            Known.Clear();
            foreach (var u in __instance.unlockablesList.unlockables) Known[u.unlockableName] = Known.Count;
        }

        public static void SaveAllUnlockables()
        {
            foreach (var u in StartOfRound.Instance.unlockablesList.unlockables.Where(u => u.hasBeenUnlockedByPlayer))
                Console.WriteLine($"DawnLib: saved upgrade {Known[u.unlockableName]} ({u.unlockableName})");
        }
    }
}
