/*
 * Registers the mod's buttons and settings rows on a Ship Medbay tab in ModMenu. Each button pairs
 * an action with a function that returns null when the button may be used, or a short reason text
 * otherwise. Register adds the buttons first and then tries the settings rows, so an older menu
 * that lacks the settings API still gets the buttons.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using ModMenu;
using UnityEngine;

namespace ShipMedbay
{
    // Keeps the ModMenu reference out of the plugin's own methods, so the mod still
    // starts when the menu is absent.
    internal static class MenuHooks
    {
        internal const string ModMenuGuid = "zenlebex.lethalcompany.modmenu";

        private const string Tab = "Ship Medbay";

        /// <summary>
        /// NoInlining keeps the ModMenu calls in this method's own body, so ModMenu types are
        /// resolved only when this method runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register()
        {
            MenuApi.Button(Tab, "Unlock the medbay (free)", Store.HostUnlockFree, true, true,
                () => Store.Index >= 0 ? (Store.Unlocked ? "already aboard" : null) : "join a lobby first", null);
            MenuApi.Button(Tab, "Heal me now", Host.CheatHealMe, true, true,
                () => Store.Unlocked ? null : "unlock the medbay first", "no pod, no charge");
            // Its check is whether the pod is built rather than bought, since a revive needs the
            // pod in place.
            MenuApi.Button(Tab, "Revive the first dead player", Host.CheatReviveFirstDead, true, true,
                () => Medbay.Built ? null : "unlock the medbay first", "in the pod, no body or charge needed");
            MenuApi.Button(Tab, "Give back today's heals and revives", Host.CheatResetDay, true, true,
                () => Store.Unlocked ? null : "unlock the medbay first", null);
            MenuApi.Button(Tab, "Find the pod a wall again", Placement.Refit, true, false,
                () => Store.Unlocked ? null : "unlock the medbay first", null);

            // Settings rows need a newer Mod Menu; with an older one they fail here and the
            // buttons above still work.
            try { RegisterSettings(); }
            catch (Exception e) { Plugin.Log.LogInfo($"Ship Medbay: settings rows need Mod Menu 0.3.6 or later ({e.GetType().Name})"); }
        }

        /// <summary>
        /// Also kept out of line, so a missing Setting or Tuning member fails when this call is
        /// made and Register's catch handles it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterSettings()
        {
            // Rows with sendToHost true are marked to go to the host; Volume and the verbose log
            // are set per player.
            MenuApi.Setting(Tab, Plugin.Price, "Price", sendToHost: true, hint: "the store price, sent to every player");
            MenuApi.Setting(Tab, Plugin.FreeHeals, "Free heals a day", sendToHost: true);
            MenuApi.Setting(Tab, Plugin.HealCost, "Heal price", sendToHost: true);
            MenuApi.Setting(Tab, Plugin.Revives, "Revives a day", sendToHost: true);
            MenuApi.Setting(Tab, Plugin.ReviveCost, "Revive price", sendToHost: true);
            MenuApi.Setting(Tab, Plugin.ReviveInOrbit, "Revive in orbit", sendToHost: true);
            MenuApi.Setting(Tab, Plugin.Volume, "Volume", sendToHost: false, hint: "0 to 1");
            MenuApi.Setting(Tab, Plugin.VerboseLog, "Verbose log", sendToHost: false, hint: "testing: wall probe, scans and revives");
            // The heal and revive amounts and timings are registered inside MenuApi.Tuning rather
            // than as plain rows.
            MenuApi.Tuning(() =>
            {
                MenuApi.Setting(Tab, Plugin.HealAmount, "Health a heal gives", sendToHost: true);
                MenuApi.Setting(Tab, Plugin.HealSeconds, "Heal scan (s)", sendToHost: true);
                MenuApi.Setting(Tab, Plugin.ReviveHealth, "Health after revive", sendToHost: true);
                MenuApi.Setting(Tab, Plugin.ReviveSeconds, "Revive scan (s)", sendToHost: true);
            });
        }
    }
}
