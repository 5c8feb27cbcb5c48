// Stand-in for the store library (LethalLib.Modules): puts a ship unlockable into the ship's store
// with its price and info page, and changes that price.
using System.Collections.Generic;

namespace LethalLib.Modules
{
    public enum StoreType { None, ShipUpgrade, Decor }

    public static class Unlockables
    {
        public static readonly List<UnlockableItem> Registered = new List<UnlockableItem>();

        /// <summary>The item joins the current round's list of unlockables, if there is a round.</summary>
        public static void RegisterUnlockable(UnlockableItem unlockable, StoreType storeType = StoreType.None,
            TerminalNode buyNode1 = null, TerminalNode buyNode2 = null, TerminalNode itemInfo = null, int price = -1)
        {
            unlockable.shopSelectionNode = buyNode1 ?? new TerminalNode();
            if (price >= 0) unlockable.shopSelectionNode.itemCost = price;
            unlockable.infoNode = itemInfo;
            Registered.Add(unlockable);
            StartOfRound.Instance?.unlockablesList.unlockables.Add(unlockable);
        }

        public static void UpdateUnlockablePrice(UnlockableItem unlockable, int price)
        {
            if (unlockable.shopSelectionNode != null) unlockable.shopSelectionNode.itemCost = price;
        }
    }
}
