/*
 * Runs the host-side state machine of the medbay pod. MedState is the snapshot sent to clients:
 * config numbers, pod spot, current scan and daily allowances. Host keeps the authoritative copy.
 * Second does upkeep and broadcasts when Dirty. Tick advances a running scan, and Finish charges
 * credits and sends the result. Request validates player commands before Begin starts a scan.
 * Clients swap in each received snapshot through Received.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace ShipMedbay
{
    /// <summary>
    /// Mode holds one of the three byte constants. Subject is an index into allPlayerScripts, and
    /// EndsAt is a Time.time value on the host.
    /// </summary>
    internal class MedState
    {
        internal const byte Idle = 0, Healing = 1, Reviving = 2;
        public int Price;
        public int HealAmount, HealCost, FreeHealsPerDay, ReviveCost, ReviveHealth, RevivesPerDay;
        public bool ReviveInOrbit;
        public bool HasSpot;
        public Vector3 Pos, Normal;
        public byte Mode;
        /// <summary>
        /// -1 means no patient, and Player(-1) returns null.
        /// </summary>
        public int Subject = -1;
        public float EndsAt, Duration;
        public int FreeLeft, RevivesLeft;
    }

    internal static class Host
    {
        internal static MedState State = new MedState();
        /// <summary>
        /// Set by any change that must reach clients. Second broadcasts and clears it, while Begin
        /// and Finish broadcast on their own and clear it directly.
        /// </summary>
        internal static bool Dirty;
        /// <summary>
        /// Starts true, so the first landing of a session (leaving the ship phase) runs NewDay.
        /// </summary>
        private static bool _wasInOrbit = true;
        /// <summary>
        /// Seconds the patient has spent outside the pod during a heal. It resets to zero whenever
        /// they are back inside.
        /// </summary>
        private static float _outsideFor;
        /// <summary>
        /// Client id of whoever started the current scan. Denials raised later by Stop or Finish go
        /// to this player, not to the patient.
        /// </summary>
        private static ulong _requester;

        /// <summary>
        /// Only the host fills in config numbers and allowances. Clients keep a blank state until
        /// Received replaces it.
        /// </summary>
        internal static void OnSessionStart()
        {
            State = new MedState();
            _wasInOrbit = true;
            _outsideFor = 0f;
            Placement.OnSessionStart();
            if (!Net.IsHost) return;
            FillNumbers();
            NewDay();
        }

        /// <summary>
        /// Keeps the old reference so StateChanged can compare the previous and new snapshots.
        /// </summary>
        internal static void Received(MedState s)
        {
            var was = State; State = s;
            Store.ApplyPrice(s.Price); Store.RefreshInfo();
            Medbay.StateChanged(was, s);
        }

        /// <summary>
        /// Mixes the config fields into an int before and after copying them from Plugin config,
        /// and refreshes only when the two differ. After OnSessionStart every field is zero, so any
        /// non-zero setting triggers the first refresh.
        /// </summary>
        private static void FillNumbers()
        {
            var s = State;
            int h = s.Price ^ s.HealAmount * 7 ^ s.HealCost * 31 ^ s.FreeHealsPerDay * 131 ^ s.ReviveCost * 521 ^ s.ReviveHealth * 2053 ^ s.RevivesPerDay * 8191 ^ (s.ReviveInOrbit ? 1 << 30 : 0);
            s.Price = Plugin.Price.Value; s.HealAmount = Plugin.HealAmount.Value;
            s.HealCost = Plugin.HealCost.Value; s.FreeHealsPerDay = Plugin.FreeHeals.Value;
            s.ReviveCost = Plugin.ReviveCost.Value; s.ReviveHealth = Plugin.ReviveHealth.Value;
            s.RevivesPerDay = Plugin.Revives.Value; s.ReviveInOrbit = Plugin.ReviveInOrbit.Value;
            int h2 = s.Price ^ s.HealAmount * 7 ^ s.HealCost * 31 ^ s.FreeHealsPerDay * 131 ^ s.ReviveCost * 521 ^ s.ReviveHealth * 2053 ^ s.RevivesPerDay * 8191 ^ (s.ReviveInOrbit ? 1 << 30 : 0);
            if (h2 != h) { Dirty = true; Store.ApplyPrice(s.Price); Store.RefreshInfo(); }
        }

        /// <summary>
        /// Reads the allowances from config directly rather than from State's per-day fields.
        /// </summary>
        internal static void NewDay()
        {
            State.FreeLeft = Plugin.FreeHeals.Value;
            State.RevivesLeft = Plugin.Revives.Value;
            Dirty = true;
            Plugin.Debug($"new day: {State.FreeLeft} free heals, {State.RevivesLeft} revives");
        }

        internal static void Second()
        {
            var sor = StartOfRound.Instance;
            if (sor == null) return;
            FillNumbers();
            if (Store.Unlocked)
            {
                // When HostCheckSpot reports true, the state is marked dirty, and a running scan
                // stops if the pod no longer has a spot.
                if (Placement.HostCheckSpot(State)) { Dirty = true; if (State.Mode != MedState.Idle && !State.HasSpot) Stop("the pod is being moved"); }
            }
            else if (State.HasSpot)
            {
                State.HasSpot = false; Stop(null); Dirty = true;
            }

            bool inOrbit = sor.inShipPhase;
            // Allowances renew on each orbit-to-landed transition, not on a clock.
            if (_wasInOrbit && !inOrbit) NewDay();
            _wasInOrbit = inOrbit;

            // Null is passed as the previous state here.
            if (Dirty) { Dirty = false; Net.Broadcast(); Medbay.StateChanged(null, State); }
        }

        /// <summary>
        /// Each call checks that the scan can still go on. Once Time.time reaches EndsAt, Finish
        /// settles it.
        /// </summary>
        internal static void Tick()
        {
            var s = State;
            if (s.Mode == MedState.Idle) return;
            var sor = StartOfRound.Instance;
            var p = Player(s.Subject);
            if (p == null) { Stop("the patient left"); return; }

            if (s.Mode == MedState.Healing)
            {
                if (p.isPlayerDead || !p.isPlayerControlled) { Stop("the patient died"); return; }
                // For example, at 50 frames per second a patient must stay outside for about 51
                // frames in a row to exceed one second. Any frame back inside resets the count.
                _outsideFor = Medbay.InPod(p.transform.position, 0.35f, true) ? 0f : _outsideFor + Time.deltaTime;
                if (_outsideFor > 1.0f) { Stop("the patient stepped out"); return; }
            }
            else
            {
                // They've come back to life somehow.
                if (!p.isPlayerDead) { Stop(null); return; }
                // With orbit revives off, the scan ends if the ship is back in orbit or starting
                // to leave.
                if (!s.ReviveInOrbit && (sor.inShipPhase || sor.shipIsLeaving)) { Stop("the ship is leaving"); return; }
                if (Medbay.BodyInPod(p, 0.3f) == null) { Stop("the body was moved out of the pod"); return; }
            }

            if (Time.time < s.EndsAt) return;
            Finish(p);
        }

        /// <summary>
        /// The pod goes idle before payment, so a failed payment still leaves it idle with Dirty
        /// set for Second to broadcast. Credits are charged only here, so money checked at Request
        /// time may have run out. A free heal is used before any charge.
        /// </summary>
        private static void Finish(PlayerControllerB p)
        {
            var s = State;
            int subject = s.Subject;
            var mode = s.Mode;
            s.Mode = MedState.Idle; s.Subject = -1; Dirty = true;

            if (mode == MedState.Healing)
            {
                bool free = s.FreeLeft > 0;
                if (!free && !Pay(s.HealCost)) { Net.Deny(_requester, $"The heal needs ${s.HealCost} and the ship hasn't got it."); return; }
                if (free) s.FreeLeft--;
                Plugin.Log.LogInfo($"Ship Medbay: healed {p.playerUsername} (+{s.HealAmount}{(free ? ", free" : $", ${s.HealCost}")}).");
                Net.SendHealed(subject, s.HealAmount);
            }
            else
            {
                if (s.RevivesLeft <= 0) { Net.Deny(_requester, "The pod has done its revive for today."); return; }
                if (!Pay(s.ReviveCost)) { Net.Deny(_requester, $"A revive needs ${s.ReviveCost} and the ship hasn't got it."); return; }
                s.RevivesLeft--;
                var sor = StartOfRound.Instance;
                Vector3 face = sor.elevatorTransform.TransformDirection(s.Normal);
                // The pod normal is turned into world space through the elevator transform and
                // flattened. For example, a world normal along +x gives yaw 90.
                float yaw = Quaternion.LookRotation(new Vector3(face.x, 0, face.z)).eulerAngles.y;
                Plugin.Log.LogInfo($"Ship Medbay: revived {p.playerUsername} with {s.ReviveHealth} HP (${s.ReviveCost}).");
                Net.SendRevived(subject, s.Pos + Vector3.up * 0.06f, yaw, s.ReviveHealth);
            }
            // Broadcasts at once and clears Dirty so Second doesn't send the same state again.
            Net.Broadcast();
            Dirty = false;
            Medbay.StateChanged(null, s);
        }

        /// <summary>
        /// Does nothing when idle. A null reason stops silently, without a denial message.
        /// </summary>
        internal static void Stop(string why)
        {
            if (State.Mode == MedState.Idle) return;
            Plugin.Debug("scan stopped: " + (why ?? "(no reason)"));
            State.Mode = MedState.Idle; State.Subject = -1; Dirty = true;
            if (why != null) Net.Deny(_requester, "Scan stopped: " + why + ".");
        }

        // --- Requests from players ---------------------------------------------------

        internal static void Request(ulong sender, byte cmd, int target)
        {
            // The check order decides which denial a player sees: setup first, then busy, then the
            // command's own rules.
            var s = State;
            var sor = StartOfRound.Instance;
            if (sor == null) return;
            var who = PlayerOf(sender);

            // A cancel counts only for the patient of a running heal. Anything else is ignored
            // without a reply.
            if (cmd == Net.ReqCancel)
            {
                if (s.Mode == MedState.Healing && who != null && s.Subject == Index(who)) Stop(null);
                return;
            }
            if (!Store.Unlocked || !s.HasSpot) { Net.Deny(sender, "The medbay isn't set up."); return; }
            if (s.Mode != MedState.Idle)
            {
                Net.Deny(sender, s.Subject >= 0 && Player(s.Subject) != null ? "The pod is busy with " + Player(s.Subject).playerUsername + "." : "The pod is busy.");
                return;
            }
            // A sender with no controlled or dead player is dropped without a reply.
            if (who == null) return;

            if (cmd == Net.ReqHeal)
            {
                if (who.isPlayerDead || !who.isPlayerControlled) return;
                if (!Medbay.InPod(who.transform.position, 0.35f, true)) { Net.Deny(sender, "Step right into the pod to be healed."); return; }
                // Full health means health of at least 100 and not critically injured.
                if (who.health >= 100 && !who.criticallyInjured) { Net.Deny(sender, "You're already in full health."); return; }
                // Credits are only checked here when no free heal is left. The charge happens in
                // Finish.
                if (s.FreeLeft <= 0 && Credits() < s.HealCost)
                {
                    Net.Deny(sender, $"Today's free heal is used and a heal costs ${s.HealCost}. The ship has ${Credits()}.");
                    return;
                }
                Begin(sender, MedState.Healing, Index(who), Plugin.HealSeconds.Value);
            }
            else if (cmd == Net.ReqRevive)
            {
                // target comes from the client, and Player bounds-checks it.
                var m = Player(target);
                if (m == null || !m.isPlayerDead) { Net.Deny(sender, "There's no one to revive."); return; }
                if (!s.ReviveInOrbit && sor.inShipPhase) { Net.Deny(sender, "Revives only work landed on a moon."); return; }
                if (sor.shipIsLeaving) { Net.Deny(sender, "The ship is leaving."); return; }
                if (s.RevivesLeft <= 0)
                {
                    // RevivesPerDay of zero or less tells revives switched off apart from revives
                    // used up.
                    Net.Deny(sender, s.RevivesPerDay <= 0 ? "Revives are switched off on this ship." : "The pod has done its revive for today.");
                    return;
                }
                if (Credits() < s.ReviveCost) { Net.Deny(sender, $"A revive costs ${s.ReviveCost}. The ship has ${Credits()}."); return; }
                if (Medbay.BodyInPod(m, 0.3f) == null) { Net.Deny(sender, $"Lay {m.playerUsername}'s body in the pod first."); return; }
                Begin(sender, MedState.Reviving, target, Plugin.ReviveSeconds.Value);
            }
        }

        /// <summary>
        /// For example, at Time.time 100 with 8 seconds, EndsAt is 108 and Tick finishes on the
        /// first call at or after 108.
        /// </summary>
        private static void Begin(ulong sender, byte mode, int subject, float seconds)
        {
            var s = State;
            _requester = sender; _outsideFor = 0f;
            s.Mode = mode; s.Subject = subject; s.Duration = seconds; s.EndsAt = Time.time + seconds;
            Plugin.Debug($"{(mode == MedState.Healing ? "heal" : "revive")} scan for player {subject}, {seconds:0.0} s");
            Dirty = false;
            Net.Broadcast();
            Medbay.StateChanged(null, s);
        }

        // --- Cheat console -----------------------------------------------------------

        internal static string CheatHealMe()
        {
            // Skips the pod, costs and allowances, and heals only the local player.
            var me = GameNetworkManager.Instance?.localPlayerController;
            if (me == null || me.isPlayerDead) return "you need to be alive";
            Net.SendHealed(Index(me), State.HealAmount);
            return $"healed +{State.HealAmount}";
        }

        /// <summary>
        /// Revives the first dead player in array order at the pod spot, with no charge or
        /// allowance used. A running scan is stopped first.
        /// </summary>
        internal static string CheatReviveFirstDead()
        {
            var sor = StartOfRound.Instance;
            if (sor == null || !State.HasSpot) return "the medbay isn't set up";
            for (int i = 0; i < sor.allPlayerScripts.Length; i++)
            {
                var p = sor.allPlayerScripts[i];
                if (p == null || !p.isPlayerDead) continue;
                if (State.Mode != MedState.Idle) Stop(null);
                Vector3 face = sor.elevatorTransform.TransformDirection(State.Normal);
                float yaw = Quaternion.LookRotation(new Vector3(face.x, 0, face.z)).eulerAngles.y;
                Net.SendRevived(i, State.Pos + Vector3.up * 0.06f, yaw, State.ReviveHealth);
                Net.Broadcast();
                return "revived " + p.playerUsername;
            }
            return "no one is dead";
        }

        internal static string CheatResetDay()
        {
            NewDay();
            return $"{State.FreeLeft} free heals, {State.RevivesLeft} revives today";
        }

        /// <summary>
        /// Returns null when there is no round or the index is out of range.
        /// </summary>
        internal static PlayerControllerB Player(int i)
        {
            var sor = StartOfRound.Instance;
            return sor != null && i >= 0 && i < sor.allPlayerScripts.Length ? sor.allPlayerScripts[i] : null;
        }

        internal static int Index(PlayerControllerB p)
        {
            var sor = StartOfRound.Instance;
            // Returns -1 when there is no round or the player isn't in the array.
            return sor != null && p != null ? System.Array.IndexOf(sor.allPlayerScripts, p) : -1;
        }

        /// <summary>
        /// Returns the first slot with this client id that is controlled or dead. Other slots with
        /// the same id are skipped.
        /// </summary>
        private static PlayerControllerB PlayerOf(ulong cid)
        {
            var sor = StartOfRound.Instance;
            if (sor == null) return null;
            foreach (var p in sor.allPlayerScripts)
            {
                if (p == null || p.actualClientId != cid) continue;
                if (p.isPlayerControlled || p.isPlayerDead) return p;
            }
            return null;
        }

        private static Terminal Term
        {
            // Cached after the first find. Unity's overloaded null test also treats a destroyed
            // terminal as null, so it is searched for again.
            get { if (_term != null) return _term; return _term = UnityEngine.Object.FindObjectOfType<Terminal>(); }
        }
        private static Terminal _term;

        internal static int Credits() { return Term != null ? Term.groupCredits : 0; }

        /// <summary>
        /// A cost of zero or less succeeds without touching the terminal. Otherwise credits are
        /// clamped to [0, 10000000] and pushed to clients, keeping the dropship item count.
        /// </summary>
        private static bool Pay(int cost)
        {
            if (cost <= 0) return true;
            var t = Term;
            if (t == null || t.groupCredits < cost) return false;
            t.groupCredits = Mathf.Clamp(t.groupCredits - cost, 0, 10000000);
            t.SyncGroupCreditsClientRpc(t.groupCredits, t.numberOfItemsInDropship);
            return true;
        }
    }
}
