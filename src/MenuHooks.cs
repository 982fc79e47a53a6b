/*
 * Plugin.Awake calls Register only when Mod Menu appears in the chainloader. Register adds host
 * actions to the "Bounty Board" tab as buttons, then setting rows through RegisterSettings. Each
 * enabledWhen lambda returns null when its button may be used, or else a short reason text.
 * Settings are registered in a separate method, so a Mod Menu that lacks the Setting or Tuning
 * calls fails only that step, and the buttons stay.
 */
using BepInEx.Configuration;
using ModMenu;

namespace BountyBoard
{
    // Optional Mod Menu presence; kept out of line so the mod loads without Mod Menu.
    internal static class MenuHooks
    {
        internal const string ModMenuGuid = "zenlebex.lethalcompany.modmenu";
        const string Tab = "Bounty Board";

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Register()
        {
            // Host powers first: unlock, and pin a fresh roll
            MenuApi.Button(Tab, "Unlock the board (free)", Store.HostUnlockFree, enabledWhen: () =>
                Store.Index < 0 ? "join a lobby first" : Store.Unlocked ? "already aboard" : null);
            MenuApi.Button(Tab, "Pin new contracts now", Contracts.DebugPin, enabledWhen: () =>
                Store.Unlocked ? null : "unlock the board first", tooltip:
                "on the moon the ship is at or routed to; in orbit with a random seed");
            for (int i = 0; i < 3; i++)
            {
                // Copying i gives each closure its own index. Capturing i directly would leave all
                // three buttons seeing 3 once the loop ends.
                int k = i;
                // With two cards pinned, button 3 gets k = 2, which is not below Count 2, so it is
                // disabled with "no contract there".
                MenuApi.Button(Tab, $"Stamp contract {k + 1} PAID", delegate { return Contracts.DebugPay(k); },
                    enabledWhen: () => k < Contracts.State.Cards.Count ? null : "no contract there",
                    tooltip: "pays its reward, plays the stamp and chime");
            }
            MenuApi.Button(Tab, "Find the board's wall again", Board.Refit, true, false, () =>
                Store.Unlocked ? null : "unlock the board first");
            // A Mod Menu without these members throws when RegisterSettings is entered. The
            // exception is caught here and logged by type name, so loading goes on without the
            // rows.
            try { RegisterSettings(); }
            catch (System.Exception e) { Plugin.Log.LogInfo("Bounty Board: settings rows need Mod Menu 0.3.6 or later (" + e.GetType().Name + ")"); }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void RegisterSettings()
        {
            // Rows for the "(host)" config entries are restricted. Tips, Volume and Verbose log
            // belong to the client or testing sections and are left open to every player.
            MenuApi.Setting(Tab, Plugin.Price, "Price", restricted: true, tooltip: "the store price, sent to every player");
            MenuApi.Setting(Tab, Plugin.ScanContracts, "Scan contracts", restricted: true, tooltip: "from the next landing");
            MenuApi.Setting(Tab, Plugin.HeavyContracts, "Heavy Scrap contracts", restricted: true, tooltip: "needs the Heavy Scrap mod; from the next landing");
            MenuApi.Setting(Tab, Plugin.EarlyContracts, "Early leave contracts", restricted: true, tooltip: "from the next landing");
            MenuApi.Setting(Tab, Plugin.VaultContracts, "Vault contracts", restricted: true, tooltip: "needs the Vault mod; from the next landing");
            MenuApi.Setting(Tab, Plugin.CollectContracts, "Collect contracts", restricted: true, tooltip: "from the next landing");
            MenuApi.Setting(Tab, Plugin.Tips, "Pay-out tips", restricted: false, tooltip: "a tip on your screen when a contract is paid or voided");
            MenuApi.Setting(Tab, Plugin.Volume, "Volume", restricted: false, tooltip: "stamp and chime, 0 to 1");
            MenuApi.Setting(Tab, Plugin.VerboseLog, "Verbose log", restricted: false, tooltip: "testing: contract progress and the wall probe");
            // The reward and range bounds go inside a Tuning callback, apart from the on/off rows
            // above.
            MenuApi.Tuning(() =>
            {
                MenuApi.Setting(Tab, Plugin.RewardMin, "Reward min ($)", restricted: true);
                MenuApi.Setting(Tab, Plugin.RewardMax, "Reward max ($)", restricted: true);
                MenuApi.Setting(Tab, Plugin.HeavyCount, "Heavy Scrap count", restricted: true);
                MenuApi.Setting(Tab, Plugin.EarlyValueMin, "Early leave value min ($)", restricted: true);
                MenuApi.Setting(Tab, Plugin.EarlyValueMax, "Early leave value max ($)", restricted: true);
                MenuApi.Setting(Tab, Plugin.EarlyHourMin, "Early leave hour min", restricted: true, tooltip: "24 h clock, 14 = 2 PM");
                MenuApi.Setting(Tab, Plugin.EarlyHourMax, "Early leave hour max", restricted: true, tooltip: "24 h clock, 17 = 5 PM");
                MenuApi.Setting(Tab, Plugin.CollectMin, "Collect count min", restricted: true);
                MenuApi.Setting(Tab, Plugin.CollectMax, "Collect count max", restricted: true);
            });
        }
    }
}
