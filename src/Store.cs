/*
 * Registers the medbay once with LethalLib as an always-stocked ship upgrade at the configured
 * price. It keeps the item and its info node, so later price changes and text rebuilds edit those
 * same objects. Index looks the item up in the current round's unlockables list each time, and
 * Unlocked and HostUnlockFree treat -1 as no round.
 */
using LethalLib.Modules;
using UnityEngine;

namespace ShipMedbay
{
    /// <summary>
    /// The medbay as a ship upgrade in the store. Its price and info text follow the host's numbers.
    /// </summary>
    internal static class Store
    {
        private static UnlockableItem _item;
        private static TerminalNode _info;

        /// <summary>
        /// Must run before the other members. Until then ApplyPrice and RefreshInfo do nothing, and
        /// Index is -1.
        /// </summary>
        internal static void Register()
        {
            _info = ScriptableObject.CreateInstance<TerminalNode>();
            _item = new UnlockableItem { unlockableName = "Medbay", alwaysInStock = true };
            Unlockables.RegisterUnlockable(_item, StoreType.ShipUpgrade, null, null, _info, Plugin.Price.Value);
        }

        /// <summary>-1 when there is no round.</summary>
        internal static int Index
        {
            // Also -1 before Register, or when the round's list does not hold this item.
            get { var sor = StartOfRound.Instance; return sor != null && _item != null ? sor.unlockablesList.unlockables.IndexOf(_item) : -1; }
        }

        internal static bool Unlocked => Index >= 0 && _item.hasBeenUnlockedByPlayer;

        internal static void ApplyPrice(int price)
        {
            if (_item != null) Unlockables.UpdateUnlockablePrice(_item, price);
        }

        internal static void RefreshInfo()
        {
            if (_info == null) return;
            var s = Host.State;
            _info.displayText = $"A medical pod that stands against a wall of the ship.\n\n"
                + $"Step into it hurt to be healed +{s.HealAmount} HP: {s.FreeHealsPerDay} free a day, then ${s.HealCost} each.\n"
                + $"Lay a crewmate's body in it to revive them with {s.ReviveHealth} HP for ${s.ReviveCost}, {s.RevivesPerDay} a day"
                + (s.ReviveInOrbit ? ".\n" : ", landed on a moon.\n");
        }

        /// <summary>Host only: no credits are taken.</summary>
        internal static string HostUnlockFree()
        {
            if (!Net.IsHost) return "only the host can unlock it";
            if (Index < 0) return "join a lobby first";
            // Only the unlocked flag is set; groupCredits is left as it is.
            _item.hasBeenUnlockedByPlayer = true;
            return "the medbay is aboard";
        }
    }
}
