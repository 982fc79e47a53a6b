using LethalLib.Modules;
using UnityEngine;

namespace BountyBoard
{
    // The "Bounty Board" ship upgrade, sold through LethalLib at the Price setting.
    internal static class Store
    {
        static UnlockableItem _item;
        static int _price;

        internal static void Register()
        {
            _item = new UnlockableItem
            {
                unlockableName = "Bounty Board",
                unlockableType = 1,
                alwaysInStock = true,
                IsPlaceable = false,
                spawnPrefab = false,
                maxNumber = 1,
            };
            var info = ScriptableObject.CreateInstance<TerminalNode>();
            info.clearPreviousText = true;
            info.displayText = "BOUNTY BOARD\n\nA cork board for the ship's wall. Each landing the Company pins three paid " +
                "contracts on it: scan a creature, haul scrap, open the Vault or leave early with enough aboard. " +
                "A met contract pays its credits at once. Type CONTRACTS to read the board.\n\n";
            _price = Plugin.Price.Value;
            Unlockables.RegisterUnlockable(_item, StoreType.ShipUpgrade, null, null, info, _price);
        }

        /// <summary>The upgrade's place in the round's unlockables list; below zero while there is no round.</summary>
        internal static int Index
        {
            get
            {
                var sor = StartOfRound.Instance;
                return sor == null || sor.unlockablesList == null ? -1 : sor.unlockablesList.unlockables.IndexOf(_item);
            }
        }

        internal static bool Unlocked
        {
            get { int i = Index; return i >= 0 && StartOfRound.Instance.unlockablesList.unlockables[i].hasBeenUnlockedByPlayer; }
        }

        internal static int CurrentPrice => _price;

        internal static void ApplyPrice(int price)
        {
            _price = price;
            Unlockables.UpdateUnlockablePrice(_item, price);
        }

        /// <summary>
        /// Host only: puts the board aboard through the game's own unlock, leaving the credits as
        /// they are.
        /// </summary>
        internal static string HostUnlockFree()
        {
            if (!Net.IsHost || Index < 0) return null;
            if (Unlocked) return "already aboard";
            var t = Object.FindObjectOfType<Terminal>();
            StartOfRound.Instance.BuyShipUnlockableServerRpc(Index, t != null ? t.groupCredits : 0);
            return "the board is aboard";
        }
    }
}
