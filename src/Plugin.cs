using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace ShipMedbay
{
    /// <summary>
    /// The loader's entry point: binds the settings, loads the art, puts the medbay in the store and
    /// drives the network, the host's decisions and the pod every frame.
    /// </summary>
    [BepInPlugin(Guid, "Ship Medbay", "1.0.0")]
    [BepInDependency(MenuHooks.ModMenuGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Hooks.NewShipGuid, BepInDependency.DependencyFlags.SoftDependency)]
    internal class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "shipmedbay";
        internal static ManualLogSource Log;
        internal static ConfigEntry<int> Price, HealAmount, HealCost, FreeHeals, ReviveCost, ReviveHealth, Revives;
        internal static ConfigEntry<bool> ReviveInOrbit, VerboseLog;
        internal static ConfigEntry<float> HealSeconds, ReviveSeconds, Volume;
        private float _nextSecond;

        private void Awake()
        {
            Log = Logger;
            Price = Config.Bind("Store", "Price", 250, "What the medbay costs in the ship's store.");
            HealAmount = Config.Bind("Heal", "HealAmount", 50, "Health a heal gives, up to 100.");
            HealCost = Config.Bind("Heal", "HealCost", 20, "Credits a heal costs once the day's free heals are used.");
            FreeHeals = Config.Bind("Heal", "FreeHeals", 1, "Free heals a day.");
            HealSeconds = Config.Bind("Heal", "HealSeconds", 4f, "How long a heal scan takes, in seconds.");
            ReviveCost = Config.Bind("Revive", "ReviveCost", 150, "Credits a revive costs.");
            ReviveHealth = Config.Bind("Revive", "ReviveHealth", 50, "Health a revived player comes back with.");
            Revives = Config.Bind("Revive", "Revives", 1, "Revives a day; 0 switches them off.");
            ReviveInOrbit = Config.Bind("Revive", "ReviveInOrbit", false, "Allow revives while the ship is in orbit.");
            ReviveSeconds = Config.Bind("Revive", "ReviveSeconds", 6f, "How long a revive scan takes, in seconds.");
            Volume = Config.Bind("General", "Volume", 0.8f, "The pod's volume, 0 to 1.");
            VerboseLog = Config.Bind("General", "VerboseLog", false, "Log the wall probe, scans and revives, for testing.");

            Art.Load();
            Store.Register();
            Hooks.Init();
            // MenuHooks keeps the menu's types out of this method, so the plug-in starts without it.
            if (Chainloader.PluginInfos.ContainsKey(MenuHooks.ModMenuGuid)) MenuHooks.Register();
            Log.LogInfo($"Ship Medbay: loaded, with {Art.Meshes.Count} meshes.");
        }

        private void Update()
        {
            // Both ignore repeats, so a new session or a late connection is picked up here.
            Net.Register();
            Net.SayHello();
            if (Net.IsHost)
            {
                Host.Tick();
                if (Time.time >= _nextSecond) { _nextSecond = Time.time + 1f; Host.Second(); }
            }
            Medbay.Tick();
        }

        /// <summary>Only while VerboseLog is on.</summary>
        internal static void Debug(string message)
        {
            if (VerboseLog.Value) Log.LogInfo("Ship Medbay: " + message);
        }
    }
}
