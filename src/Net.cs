/*
 * Carries the pod's traffic over Unity Netcode named messages: clients greet the host and send it
 * heal, revive or cancel requests, and the host answers with the pod's state, refusals, and heal
 * or revive results. Register must run on each new CustomMessagingManager before anything is sent,
 * because it installs every handler and resets the session. When the host itself asks for
 * something, the request goes straight to Host.Request instead of over the network. Results are
 * applied locally first and then relayed by the host to every other client.
 */
using System;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace ShipMedbay
{
    internal static class Net
    {
        private const string Hello = "ShipMedbay.Hello";
        private const string StateMsg = "ShipMedbay.State";
        private const string ReqMsg  = "ShipMedbay.Req";
        private const string DenyMsg = "ShipMedbay.Deny";
        private const string HealedMsg  = "ShipMedbay.Healed";
        private const string RevivedMsg = "ShipMedbay.Revived";

        /// <summary>
        /// Sent first in every state message. A client whose value differs drops the whole state,
        /// because SendState and the state handler must agree field for field.
        /// </summary>
        private const byte Version = 1;
        /// <summary>
        /// Request codes carried as the first byte of a ReqMsg and handed unchanged to
        /// Host.Request.
        /// </summary>
        internal const byte ReqHeal = 1, ReqRevive = 2, ReqCancel = 3;

        /// <summary>
        /// The manager the handlers were installed on. A different instance means a new session, so
        /// Register runs in full again.
        /// </summary>
        private static CustomMessagingManager _registeredOn;
        /// <summary>
        /// Ensures at most one hello per registration. It is cleared whenever handlers are
        /// reinstalled.
        /// </summary>
        private static bool _helloSent;

        internal static NetworkManager NM => NetworkManager.Singleton;
        /// <summary>
        /// IsHost builds on this, so both are false while offline or shut down.
        /// </summary>
        internal static bool Online => NM != null && NM.IsListening && NM.CustomMessagingManager != null;
        internal static bool IsHost => Online && NM.IsServer;

        internal static void Register()
        {
            var nm = NM;
            if (nm == null || nm.CustomMessagingManager == null) return;
            // Repeat calls on the same manager return here, so the handlers are never registered
            // twice.
            if (ReferenceEquals(_registeredOn, nm.CustomMessagingManager)) return;
            _registeredOn = nm.CustomMessagingManager;
            _helloSent = false;
            // Session reset runs once per new manager, before any handler can deliver state.
            Host.OnSessionStart();
            Medbay.Remove();

            var cmm = nm.CustomMessagingManager;

            // Host: a client says it's here -> send it the pod's state.
            cmm.RegisterNamedMessageHandler(Hello, (sender, r) =>
            {
                if (IsHost) SendState(sender);
            });

            // --- Host receives a request from a client ---------------------
            cmm.RegisterNamedMessageHandler(ReqMsg, (sender, r) =>
            {
                if (!IsHost) return;
                // Reads mirror Request's writes: one byte, then one int.
                r.ReadValueSafe(out byte what);
                r.ReadValueSafe(out int target);
                Host.Request(sender, what, target);
            });

            // --- Everyone receives the pod's state --------------------------
            cmm.RegisterNamedMessageHandler(StateMsg, (sender, r) =>
            {
                if (IsHost) return;
                r.ReadValueSafe(out byte ver);
                if (ver != Version)
                {
                    Plugin.Log.LogWarning($"Ship Medbay: the host has another version of the mod (format {ver}, ours {Version}).");
                    return;
                }
                // Every read must follow SendState's write order exactly. One misplaced field
                // corrupts all the fields after it.
                var s = new MedState();
                r.ReadValueSafe(out s.Price);
                r.ReadValueSafe(out s.HealAmount);
                r.ReadValueSafe(out s.HealCost);
                r.ReadValueSafe(out s.FreeHealsPerDay);
                r.ReadValueSafe(out s.ReviveCost);
                r.ReadValueSafe(out s.ReviveHealth);
                r.ReadValueSafe(out s.RevivesPerDay);
                r.ReadValueSafe(out s.ReviveInOrbit);
                r.ReadValueSafe(out s.HasSpot);
                r.ReadValueSafe(out s.Pos);
                r.ReadValueSafe(out s.Normal);
                r.ReadValueSafe(out s.Mode);
                r.ReadValueSafe(out s.Subject);
                // The host sends time remaining, not an end time, since Time.time differs between
                // machines. For example, left 4 at local time 100 gives EndsAt 104.
                r.ReadValueSafe(out float left);
                r.ReadValueSafe(out s.Duration);
                r.ReadValueSafe(out s.FreeLeft);
                r.ReadValueSafe(out s.RevivesLeft);
                s.EndsAt = Time.time + left;
                Host.Received(s);
            });

            // --- A request was refused --------------------------------------
            cmm.RegisterNamedMessageHandler(DenyMsg, (sender, r) =>
            {
                if (IsHost) return;
                r.ReadValueSafe(out string why);
                Medbay.Denied(why);
            });

            // --- Healed -------------------------------------------------------
            cmm.RegisterNamedMessageHandler(HealedMsg, (sender, r) =>
            {
                if (IsHost) return;
                // Target, then amount, in SendHealed's order.
                r.ReadValueSafe(out int w);
                r.ReadValueSafe(out int a);
                Revive.Heal(w, a);
            });

            // --- Revived -------------------------------------------------------
            cmm.RegisterNamedMessageHandler(RevivedMsg, (sender, r) =>
            {
                if (IsHost) return;
                r.ReadValueSafe(out int w);
                r.ReadValueSafe(out Vector3 pos);
                r.ReadValueSafe(out float ry);
                r.ReadValueSafe(out int hp);
                Revive.Apply(w, pos, ry, hp);
            });
        }

        // --- Client ---------------------------------------------------------

        internal static void SayHello()
        {
            // Skipped on the host and before this client is connected. The empty 8-byte writer
            // carries no payload; the message name alone is the signal.
            if (_helloSent || !Online || IsHost || !NM.IsConnectedClient) return;
            using var w = new FastBufferWriter(8, Allocator.Temp);
            NM.CustomMessagingManager.SendNamedMessage(Hello, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
            _helloSent = true;
        }

        internal static void Request(byte cmd, int target = -1)
        {
            if (!Online) return;
            // The host passes its own client id to Host.Request directly.
            if (IsHost) { Host.Request(NM.LocalClientId, cmd, target); return; }
            using var w = new FastBufferWriter(16, Allocator.Temp);
            w.WriteValueSafe(cmd);
            w.WriteValueSafe(target);
            NM.CustomMessagingManager.SendNamedMessage(ReqMsg, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
        }

        // --- Host -----------------------------------------------------------

        internal static void Deny(ulong cid, string why)
        {
            Plugin.Debug($"denied client {cid}: {why}");
            if (!IsHost) return;
            // The host's own refusals are shown locally rather than sent.
            if (cid == NM.LocalClientId) { Medbay.Denied(why); return; }
            // The reason string and its length must fit in 256 bytes.
            using var w = new FastBufferWriter(256, Allocator.Temp);
            w.WriteValueSafe(why);
            NM.CustomMessagingManager.SendNamedMessage(DenyMsg, cid, w, NetworkDelivery.ReliableSequenced);
        }

        internal static void Broadcast()
        {
            if (!IsHost) return;
            // Skips the server's id, since the host already holds the state.
            foreach (var c in NM.ConnectedClientsIds)
                if (c != NetworkManager.ServerClientId) SendState(c);
        }

        private static void SendState(ulong cid)
        {
            if (!IsHost) return;
            var s = Host.State;
            using var w = new FastBufferWriter(128, Allocator.Temp);
            w.WriteValueSafe(Version);
            w.WriteValueSafe(s.Price);
            w.WriteValueSafe(s.HealAmount);
            w.WriteValueSafe(s.HealCost);
            w.WriteValueSafe(s.FreeHealsPerDay);
            w.WriteValueSafe(s.ReviveCost);
            w.WriteValueSafe(s.ReviveHealth);
            w.WriteValueSafe(s.RevivesPerDay);
            w.WriteValueSafe(s.ReviveInOrbit);
            w.WriteValueSafe(s.HasSpot);
            w.WriteValueSafe(s.Pos);
            w.WriteValueSafe(s.Normal);
            w.WriteValueSafe(s.Mode);
            w.WriteValueSafe(s.Subject);
            // Converts EndsAt to time remaining, floored at zero. For example, EndsAt 50 at time
            // 53 sends 0 rather than -3.
            float left = Mathf.Max(0f, s.EndsAt - Time.time);
            w.WriteValueSafe(left);
            w.WriteValueSafe(s.Duration);
            w.WriteValueSafe(s.FreeLeft);
            w.WriteValueSafe(s.RevivesLeft);
            NM.CustomMessagingManager.SendNamedMessage(StateMsg, cid, w, NetworkDelivery.ReliableSequenced);
        }

        internal static void SendHealed(int who, int amount)
        {
            // Every caller applies the heal locally, but only the host relays it.
            Revive.Heal(who, amount);
            if (!IsHost) return;
            using var w = new FastBufferWriter(16, Allocator.Temp);
            w.WriteValueSafe(who);
            w.WriteValueSafe(amount);
            // One writer is reused for each client, and only non-server ids are sent to.
            foreach (var c in NM.ConnectedClientsIds)
                if (c != NetworkManager.ServerClientId) NM.CustomMessagingManager.SendNamedMessage(HealedMsg, c, w, NetworkDelivery.ReliableSequenced);
        }

        internal static void SendRevived(int who, Vector3 shipLocalPos, float yaw, int hp)
        {
            // Applied locally before relaying, same pattern as SendHealed.
            Revive.Apply(who, shipLocalPos, yaw, hp);
            if (!IsHost) return;
            // The payload needs 24 bytes (int, Vector3, float, int), well within 40.
            using var w = new FastBufferWriter(40, Allocator.Temp);
            w.WriteValueSafe(who);
            w.WriteValueSafe(shipLocalPos);
            w.WriteValueSafe(yaw);
            w.WriteValueSafe(hp);
            foreach (var c in NM.ConnectedClientsIds)
                if (c != NetworkManager.ServerClientId) NM.CustomMessagingManager.SendNamedMessage(RevivedMsg, c, w, NetworkDelivery.ReliableSequenced);
        }
    }
}
