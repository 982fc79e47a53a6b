using System;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace BountyBoard
{
    // DawnLib saves every unlocked upgrade by looking it up among the upgrades it knows, and
    // throws for one registered elsewhere, which fails the game's whole save. The finalizer
    // logs that and lets the save go on.
    internal static class DawnSaveFix
    {
        internal const string DawnGuid = "com.github.teamxiaolan.dawnlib";

        internal static void TryPatch(Harmony harmony)
        {
            if (!Chainloader.PluginInfos.ContainsKey(DawnGuid)) return;
            var m = AccessTools.Method("Dawn.Internal.UnlockableSaveDataHandler:SaveAllUnlockables");
            if (m == null)
            {
                Plugin.Log.LogWarning("Bounty Board: couldn't find DawnLib's SaveAllUnlockables; saving may fail over the board.");
                return;
            }
            harmony.Patch(m, finalizer: new HarmonyMethod(typeof(DawnSaveFix), nameof(Finalizer)));
        }

        static Exception Finalizer(Exception __exception)
        {
            if (__exception != null)
                Plugin.Log.LogWarning("Bounty Board: DawnLib's upgrade save failed (" + __exception.Message + "); the game's save goes on.");
            return null;
        }
    }
}
