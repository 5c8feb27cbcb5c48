/*
 * Links optionally to another plugin when it is loaded. Reflection finds a static Instance
 * property getter on a type in that plugin's assembly and binds it to a delegate, so Hull can
 * fetch a GameObject without further reflection. When the plugin or property is absent, Hull
 * returns null.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ShipMedbay
{
    internal static class Hooks
    {
        internal const string NewShipGuid = "shipwright.lethalcompany.newship";
        private static Func<GameObject> _hull;

        internal static void Init()
        {
            if (!Chainloader.PluginInfos.TryGetValue(NewShipGuid, out var info)) return;
            var applier = info.Instance.GetType().Assembly.GetType("NewShip.Applier");
            // PropertyGetter yields null when no such property exists. Binding it as
            // Func<GameObject> requires a static getter that returns GameObject.
            var getter = applier != null ? AccessTools.PropertyGetter(applier, "Instance") : null;
            if (getter != null)
                _hull = (Func<GameObject>)getter.CreateDelegate(typeof(Func<GameObject>));
            else
                Plugin.Log.LogWarning("Ship Medbay: couldn't read NewShip's fitted hull; the pod only looks for its wall when it's built.");
        }

        internal static GameObject Hull
        {
            // Any exception from the foreign getter is swallowed and treated like an absent hull.
            get { try { return _hull?.Invoke(); } catch (Exception) { return null; } }
        }
    }
}
