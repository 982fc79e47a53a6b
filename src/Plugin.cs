/*
 * Plugin.Awake binds the config, creates a hidden persistent Runner, loads art, registers the
 * store item, applies Harmony patches, and sets up soft-dependency hooks, adding Mod Menu rows
 * when that mod is present. After that, Runner.Update drives the mod. Once a second of unscaled
 * time it keeps networking registered, sends the client hello, removes the board when it is not
 * wanted, and runs host-side contract checks. Every frame it runs host contract work and ticks the
 * board while online and unlocked.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BountyBoard
{
    /// <summary>
    /// Soft dependencies make BepInEx load these plugins first when they are installed. Hooks.Init
    /// and the Mod Menu check depend on that, because they read Chainloader.PluginInfos during
    /// Awake.
    /// </summary>
    [BepInPlugin("zenlebex.lethalcompany.bountyboard", "Bounty Board", "0.1.0")]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("zenlebex.lethalcompany.modmenu", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("zenlebex.lethalcompany.heavyscrap", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("zenlebex.lethalcompany.vault", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("zenlebex.lethalcompany.newship", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static ConfigEntry<int> Price;
        internal static ConfigEntry<bool> ScanContracts, HeavyContracts, EarlyContracts, VaultContracts, CollectContracts;
        internal static ConfigEntry<int> RewardMin, RewardMax, HeavyCount, EarlyValueMin, EarlyValueMax, EarlyHourMin, EarlyHourMax, CollectMin, CollectMax;
        internal static ConfigEntry<bool> Tips;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<bool> VerboseLog;
        readonly Harmony _harmony = new Harmony("zenlebex.lethalcompany.bountyboard");

        void Awake()
        {
            Log = Logger;
            // AcceptableValueRange keeps the price between 0 and 5000 credits.
            Price = Config.Bind("Store (host)", "Price", 200, new ConfigDescription("Ship upgrade price in credits.", new AcceptableValueRange<int>(0, 5000)));
            ScanContracts = Config.Bind("Contracts (host)", "Scan contracts", true, "Contracts to scan a creature that lives on the moon.");
            HeavyContracts = Config.Bind("Contracts (host)", "Heavy Scrap contracts", true, "Contracts to bring Heavy Scrap aboard (only with the Heavy Scrap mod).");
            EarlyContracts = Config.Bind("Contracts (host)", "Early leave contracts", true, "Contracts to take off before a set hour with enough new scrap aboard.");
            VaultContracts = Config.Bind("Contracts (host)", "Vault contracts", true, "Contracts to open the Vault (only with the Vault mod, on days that have one).");
            CollectContracts = Config.Bind("Contracts (host)", "Collect contracts", true, "Contracts to bring aboard several items of one kind of scrap from this moon.");
            // Each bound of a min/max pair is a separate entry with its own range.
            RewardMin = Config.Bind("Contracts (host)", "Reward min", 40, new ConfigDescription("The smallest contract pay-out in credits.", new AcceptableValueRange<int>(0, 2000)));
            RewardMax = Config.Bind("Contracts (host)", "Reward max", 150, new ConfigDescription("The biggest contract pay-out in credits.", new AcceptableValueRange<int>(0, 2000)));
            HeavyCount = Config.Bind("Contracts (host)", "Heavy Scrap count", 2, new ConfigDescription("Heavy Scrap items a Heavy Scrap contract asks for.", new AcceptableValueRange<int>(1, 6)));
            EarlyValueMin = Config.Bind("Contracts (host)", "Early leave value min", 150, new ConfigDescription("Smallest scrap value an early leave contract asks for.", new AcceptableValueRange<int>(0, 5000)));
            EarlyValueMax = Config.Bind("Contracts (host)", "Early leave value max", 350, new ConfigDescription("Biggest scrap value an early leave contract asks for.", new AcceptableValueRange<int>(0, 5000)));
            // Hours run on the 24-hour clock and are kept between 9 and 23.
            EarlyHourMin = Config.Bind("Contracts (host)", "Early leave hour min", 14, new ConfigDescription("Earliest deadline hour on the 24 h clock (14 = 2 PM).", new AcceptableValueRange<int>(9, 23)));
            EarlyHourMax = Config.Bind("Contracts (host)", "Early leave hour max", 17, new ConfigDescription("Latest deadline hour on the 24 h clock (17 = 5 PM).", new AcceptableValueRange<int>(9, 23)));
            CollectMin = Config.Bind("Contracts (host)", "Collect count min", 2, new ConfigDescription("Fewest items a collect contract asks for.", new AcceptableValueRange<int>(1, 10)));
            CollectMax = Config.Bind("Contracts (host)", "Collect count max", 3, new ConfigDescription("Most items a collect contract asks for.", new AcceptableValueRange<int>(1, 10)));
            Tips = Config.Bind("Board (client)", "Pay-out tips", true, "Show a tip on your screen when a contract is paid or voided.");
            Volume = Config.Bind("Board (client)", "Volume", 1f, new ConfigDescription("Volume of the stamp and chime (0 to 1).", new AcceptableValueRange<float>(0f, 1f)));
            VerboseLog = Config.Bind("Testing", "Verbose log", false, "Log contract progress and the wall probe.");
            // DontDestroyOnLoad keeps the runner across scene loads. HideAndDontSave hides it from
            // the hierarchy and keeps it from being saved or unloaded with a scene.
            var runner = new GameObject("BountyBoard.Runner");
            DontDestroyOnLoad(runner);
            runner.hideFlags = HideFlags.HideAndDontSave;
            runner.AddComponent<Runner>();
            Art.Load();
            Store.Register();
            _harmony.PatchAll(typeof(Plugin).Assembly);
            DawnSaveFix.TryPatch(_harmony);
            Hooks.Init(_harmony);
            // Only the price is pushed right away, and only by the host. A client changing Price
            // alters nothing but its local config. Other contract settings take effect at the next
            // landing, as the menu tooltips say.
            Config.SettingChanged += (_, a) =>
            {
                if (a.ChangedSetting == Price && Net.IsHost)
                {
                    // The price is applied locally before Broadcast, which sends
                    // Store.CurrentPrice to every client.
                    Store.ApplyPrice(Price.Value);
                    Net.Broadcast();
                }
            };
            if (Chainloader.PluginInfos.ContainsKey(MenuHooks.ModMenuGuid)) MenuHooks.Register();
            Log.LogInfo("Bounty Board 0.1.0 loaded.");
        }

        /// <summary>
        /// The null check allows Debug to be called before Awake has bound VerboseLog.
        /// </summary>
        internal static void Debug(string s) { if (VerboseLog != null && VerboseLog.Value) Log.LogInfo("Bounty Board: " + s); }
    }

    internal class Runner : MonoBehaviour
    {
        /// <summary>
        /// It starts at 0, so the first Update after a round exists runs the check at once.
        /// </summary>
        float _nextCheck;

        void Update()
        {
            // Nothing runs before a StartOfRound instance exists, so no networking or board work
            // happens without one.
            if (StartOfRound.Instance == null) return;
            if (Time.unscaledTime >= _nextCheck)
            {
                // Unscaled time keeps the once-a-second rate steady when the time scale changes.
                _nextCheck = Time.unscaledTime + 1f;
                Net.Register();
                Net.SayHello();
                // The board is wanted only while online and unlocked. Otherwise a built board is
                // removed, and the host still gets HostSecond(false).
                bool want = Net.Online && Store.Unlocked;
                if (!want && Board.Built) Board.Remove();
                if (Net.IsHost) Contracts.HostSecond(want);
            }
            // Per-frame work runs outside the one-second gate: the host's contract frame, and the
            // board's Tick while it is wanted.
            if (Net.IsHost) Contracts.HostFrame();
            if (Net.Online && Store.Unlocked) Board.Tick();
        }
    }
}
