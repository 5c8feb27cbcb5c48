/*
 * Tests each side of the plug-in's named-message protocol against a bare NetworkManager peer, with
 * no plug-in on the other end. The peer registers handlers for "ShipMedbay."-prefixed messages and
 * records what arrives, and it sends raw messages that it builds with FastBufferWriter. As host,
 * the World answers Hello with State, decides Req messages, broadcasts Healed and Revived, and
 * sends Deny only to the peer that asked. As client, it says Hello once, adopts the host's State
 * when the format versions match, and applies the Healed, Revived and Deny messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ShipMedbay;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The other end of the link is a bare peer, so each side of the plug-in is tried on its own.</summary>
    public class NetTests
    {
        /// <summary>
        /// A plain NetworkManager on its own GameObject, with no plug-in attached, so only raw
        /// messages travel to and from it.
        /// </summary>
        private static NetworkManager Peer() => new GameObject("Peer").AddComponent<NetworkManager>();

        private static void Send(NetworkManager from, string name, ulong to, Action<FastBufferWriter> write)
        {
            // The 256-byte temporary buffer is disposed by the using once the send has copied it.
            using var w = new FastBufferWriter(256, Allocator.Temp);
            write(w);
            // Names get the same "ShipMedbay." prefix that the handlers below listen on. Reliable
            // sequenced delivery keeps the messages from each sender in the order they were sent.
            from.CustomMessagingManager.SendNamedMessage("ShipMedbay." + name, to, w, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>A state with a spot on the back wall, price 300, and a scan of player 1 with the given time left.</summary>
        private static void State(FastBufferWriter w, byte version, byte mode, float left)
        {
            // The fields are written in exactly the order the client reads them, because the
            // buffer has no field tags; changing any type or position here shifts every field
            // after it.
            w.WriteValueSafe(version);
            foreach (int n in new[] { 300, 50, 20, 1, 150, 50, 1 }) w.WriteValueSafe(n);
            w.WriteValueSafe(false);
            w.WriteValueSafe(true);
            w.WriteValueSafe(new Vector3(-1f, 0, -1.97f));
            w.WriteValueSafe(Vector3.forward);
            w.WriteValueSafe(mode);
            w.WriteValueSafe(1);
            w.WriteValueSafe(left);
            w.WriteValueSafe(4f);
            w.WriteValueSafe(0);
            w.WriteValueSafe(1);
        }

        [Fact]
        public void TheHostAnswersHelloDecidesRequestsAndTellsOnlyTheAskerOfARefusal()
        {
            using var w = new World().Ready();
            // Shorter frames let the network traffic settle within the short waits this test uses.
            w.FrameMs = 5;
            var peer = Peer();
            peer.StartClient(w.Port);
            var got = new List<string>();
            var cmm = peer.CustomMessagingManager;
            // Only the leading fields of each message are read, which is enough to tell which
            // message arrived and for whom.
            cmm.RegisterNamedMessageHandler("ShipMedbay.State", (s, r) => { r.ReadValueSafe(out byte v); r.ReadValueSafe(out int price); got.Add($"state {v} {price}"); });
            cmm.RegisterNamedMessageHandler("ShipMedbay.Deny", (s, r) => { r.ReadValueSafe(out string why); got.Add("deny " + why); });
            cmm.RegisterNamedMessageHandler("ShipMedbay.Healed", (s, r) => { r.ReadValueSafe(out int who); r.ReadValueSafe(out int a); got.Add($"healed {who} {a}"); });
            cmm.RegisterNamedMessageHandler("ShipMedbay.Revived", (s, r) => { r.ReadValueSafe(out int who); got.Add($"revived {who}"); });
            w.Wait(0.2f);
            Send(peer, "Hello", 0, _ => { });
            w.Wait(0.2f);
            // Hello gets exactly one State back, carrying format version 1 and the default price
            // of 250.
            Assert.Equal(new[] { "state 1 250" }, got);

            // Sam, client 1, asks for a heal standing hurt in the pod; the host decides and tells every peer.
            w.Run("hurt 1 60", "goto 1 pod");
            // A heal request carries -1 as its target, and the host makes the asking client, 1,
            // the subject of the scan.
            Send(peer, "Req", 0, m => { m.WriteValueSafe(Net.ReqHeal); m.WriteValueSafe(-1); });
            w.Wait(0.2f);
            Assert.Equal(1, w.S.Subject);
            w.Wait(4f);
            Assert.Equal(90, w.P(1).health);
            // The Healed broadcast reaches the peer, naming player 1 and +50.
            Assert.Contains("healed 1 50", got);

            // The peer's refusal goes to the peer; the host's own shows as the host's tip.
            got.Clear();
            // The peer asks to revive player 0, who is alive, and is refused. The host's own
            // request for Sam's body, which lies outside the pod, is refused locally.
            Send(peer, "Req", 0, m => { m.WriteValueSafe(Net.ReqRevive); m.WriteValueSafe(0); });
            w.Run("goto 1 0 0 0", "kill 1");
            Net.Request(Net.ReqRevive, 1);
            w.Wait(0.2f);
            // Only the peer's own refusal reaches it; the host's refusal shows up only as a tip on
            // the host.
            Assert.Equal(new[] { "deny There's no one to revive." }, got.Where(g => g.StartsWith("deny")));
            Assert.Contains("[tip, warning] Ship Medbay: Lay Sam's body in the pod first.", w.Out.ToString());

            w.Run("drag 1 pod");
            w.Wait(0.3f);
            Send(peer, "Req", 0, m => { m.WriteValueSafe(Net.ReqRevive); m.WriteValueSafe(1); });
            // The wait is long enough for the revive scan to run to its end.
            w.Wait(6.3f);
            Assert.Contains("revived 1", got);
            Assert.False(w.P(1).isPlayerDead);
        }

        [Fact]
        public void AClientSaysHelloOnceFollowsTheHostAndSendsItsRequests()
        {
            // Here the World is a client and the peer is the host; World.Port is shared so the two
            // can connect.
            using var w = new World(host: false) { FrameMs = 5 };
            var peer = Peer();
            peer.StartHost(w.Port);
            var asked = new List<string>();
            peer.CustomMessagingManager.RegisterNamedMessageHandler("ShipMedbay.Hello", (s, r) => asked.Add("hello from " + s));
            peer.CustomMessagingManager.RegisterNamedMessageHandler("ShipMedbay.Req", (s, r) => { r.ReadValueSafe(out byte what); r.ReadValueSafe(out int t); asked.Add($"req {what} {t}"); });
            w.Ship.Net.StartClient(w.Port);
            w.Wait(0.5f);
            // The client sends Hello exactly once, and the host sees it from client id 1.
            Assert.Equal(new[] { "hello from 1" }, asked);

            // Once this state arrives, the client builds the pod at the back-wall spot and follows
            // the three-second scan of player 1.
            Send(peer, "State", 1, m => State(m, 1, MedState.Healing, 3f));
            w.Wait(0.1f);
            Assert.True(Medbay.Built);
            World.Near(new Vector3(-1f, 0, -1.97f), w.Ship.Elevator.InverseTransformPoint(w.Pod.position));
            // Three seconds of scan were left when the state was sent, and about 0.1 s has passed
            // since.
            Assert.InRange(w.S.EndsAt - Time.time, 2.8f, 3f);
            Assert.Equal("Healing Sam...", w.Console_.hoverTip);
            // The refusal names $300, the price in the host's state, not the client's own 250.
            Assert.Contains("($300", w.Run("credits 299", "buy"));

            Send(peer, "State", 1, m => State(m, 2, MedState.Idle, 0f));
            w.Wait(0.1f);
            // A state in format 2 is reported and not applied, so the client keeps the earlier
            // Healing mode.
            Assert.Contains("Ship Medbay: the host has another version of the mod (format 2, ours 1).", w.Out.ToString());
            Assert.Equal(MedState.Healing, w.S.Mode);

            w.Run("hurt 1 60", "kill 0");
            Send(peer, "Healed", 1, m => { m.WriteValueSafe(1); m.WriteValueSafe(50); });
            // Sam goes from 40 to 90 through Healed; Revived sets Alex's health to the 40 it
            // carries.
            Send(peer, "Revived", 1, m => { m.WriteValueSafe(0); m.WriteValueSafe(new Vector3(-1f, 0.06f, -1.97f)); m.WriteValueSafe(0f); m.WriteValueSafe(40); });
            Send(peer, "Deny", 1, m => m.WriteValueSafe("The pod is busy."));
            w.Wait(0.1f);
            Assert.Equal(90, w.P(1).health);
            Assert.Equal(40, w.P(0).health);
            Assert.Contains("[tip, warning] Ship Medbay: The pod is busy.", w.Out.ToString());

            // Sam stands hurt in the idle pod, then presses the console over Alex's body.
            Send(peer, "State", 1, m => State(m, 1, MedState.Idle, 0f));
            // After one second, standing hurt in the idle pod makes the client send a heal
            // request. The press then sends a revive request for Alex's body.
            w.Run("goto 1 pod", "kill 0", "drag 0 pod", "phase land");
            w.Wait(1f);
            w.Run("press");
            w.Wait(0.1f);
            // The host peer sees Hello once, then only the two requests made here, in the order
            // they were made.
            Assert.Equal(new[] { "hello from 1", "req 1 -1", "req 2 0" }, asked);
        }
    }
}
