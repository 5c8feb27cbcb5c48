/*
 * Exercises the pod's healing path from end to end on the host, through the test World's command
 * strings and timed waits. A hurt player who stands in the pod is scanned, then given HP when the
 * scan ends. The free heal is used before any charge, and money is checked again when the heal
 * finishes. Refused requests must log their reason, and a scan must stop when its patient leaves.
 */
using ShipMedbay;
using Xunit;

namespace Tests
{
    public class HealTests
    {
        /// <summary>
        /// Leaves the pod for the origin and comes back in, so that a later heal can start after
        /// the previous one has finished.
        /// </summary>
        private static void StepBackIn(World w) { w.Run("goto 0 0 0 0"); w.Wait(0.1f); w.Run("goto 0 pod"); }

        [Fact]
        public void AHurtPlayerWhoStandsInThePodIsScannedThenHealed()
        {
            using var w = new World().Ready();
            // Player 0 starts at 100 HP, so a 60 hurt leaves 40.
            w.Run("hurt 0 60", "goto 0 pod");
            // After one second the scan has begun; the remaining four seconds cover the rest of
            // the scan and the heal.
            w.Wait(1f);
            Assert.Equal(MedState.Healing, w.S.Mode);
            Assert.Contains("[tip] Ship Medbay: Scanning. Stay in the pod.", w.Out.ToString());
            Assert.Equal("Healing Alex...", w.Console_.hoverTip);
            w.Wait(4f);
            // 40 + 50 = 90. The free heal leaves the credits alone.
            Assert.Equal(90, w.P(0).health);
            Assert.Equal(MedState.Idle, w.S.Mode);
            Assert.Contains("Ship Medbay: healed Alex (+50, free).", w.Out.ToString());
        }

        [Fact]
        public void APlayerOnTheSpotOfAPodNotYetBuiltStillAsksForAHeal()
        {
            // Without its frame mesh the pod is never built, but the spot is chosen.
            using var w = new World();
            // With its mesh removed the pod is never built, but the spot is still picked by the
            // placement wait below.
            Art.Meshes.Remove("Frame");
            w.Run("credits 1000", "buy", "phase land", "hurt 0 60");
            w.Wait(1.1f);
            Assert.True(w.S.HasSpot && !Medbay.Built);
            // The spot is stored in elevator space, so it is converted to world space before the
            // player is moved onto it.
            w.P(0).transform.position = w.Round.elevatorTransform.TransformPoint(w.S.Pos);
            w.Wait(1f);
            Assert.Equal(MedState.Healing, w.S.Mode);
        }

        [Fact]
        public void TheFreeHealGoesFirstThenHealsAreChargedAndCheckedAgainAtTheEnd()
        {
            using var w = new World().Ready();
            w.Run("hurt 0 60", "goto 0 pod");
            w.Wait(5f);
            // The credits left by Ready() are unchanged, because the first heal used the free one.
            Assert.Equal(750, w.Ship.Terminal.groupCredits);
            Assert.Equal(0, w.S.FreeLeft);
            StepBackIn(w);
            w.Wait(5f);
            // The 90 HP plus 50 is capped at 100, and the paid heal takes $20, bringing 750 down
            // to 730.
            Assert.Equal(100, w.P(0).health);
            Assert.Equal(730, w.Ship.Terminal.groupCredits);

            // The credits go during the scan: nothing is charged and no health given.
            w.Run("hurt 0 30");
            StepBackIn(w);
            w.Wait(1f);
            // The credits drop to 5 one second into the new scan; the check when the scan ends
            // refuses the heal.
            w.Run("credits 5");
            w.Wait(4f);
            Assert.Contains("The heal needs $20 and the ship hasn't got it.", w.Out.ToString());
            // The heal was refused, so Sam keeps 100 - 30 = 70 HP and the $5 is not touched.
            Assert.Equal(70, w.P(0).health);
            Assert.Equal(5, w.Ship.Terminal.groupCredits);
        }

        [Fact]
        public void HealRequestsAreRefusedWithAReasonAndScansStopWhenThePatientLeaves()
        {
            using var w = new World();
            // Verbose logging is on for this test; the "denied client 1" line checked below is
            // among the logged reasons.
            w.Run("set VerboseLog true");
            // Each request below meets a different condition that has not yet been met: no medbay,
            // not in the pod, full health, then no free heal and $10 against a $20 price.
            Net.Request(Net.ReqHeal);
            w.Ready();
            Net.Request(Net.ReqHeal);
            w.Run("goto 0 pod");
            Net.Request(Net.ReqHeal);
            w.Run("hurt 0 60", "credits 10");
            w.S.FreeLeft = 0;
            Net.Request(Net.ReqHeal);
            w.Run("credits 1000");
            // Once the credits come back, standing hurt in the pod starts a scan with no further
            // request.
            w.Wait(1f);
            Assert.Equal(MedState.Healing, w.S.Mode);
            // Client 1's heal request is refused because Alex occupies the pod, and its cancel
            // does not stop a scan that belongs to someone else.
            Host.Request(1, Net.ReqHeal, -1);
            Host.Request(1, Net.ReqCancel, -1);
            Assert.Equal(MedState.Healing, w.S.Mode);
            var log = w.Out.ToString();
            foreach (var why in new[] { "The medbay isn't set up.", "Step right into the pod to be healed.", "You're already in full health.",
                "Today's free heal is used and a heal costs $20. The ship has $10.", "denied client 1: The pod is busy with Alex." })
                Assert.Contains(why, log);

            w.Run("goto 0 0 0 0");
            // At 0.8 s after stepping out the scan is still running; by 1.2 s it has stopped, so
            // the grace period ends somewhere between the two.
            w.Wait(0.8f);
            Assert.Equal(MedState.Healing, w.S.Mode);
            w.Wait(0.4f);
            Assert.Equal(MedState.Idle, w.S.Mode);
            Assert.Contains("[tip, warning] Ship Medbay: Scan stopped: the patient stepped out.", w.Out.ToString());

            // The patient's own cancel stops a heal without a word.
            w.Run("goto 0 pod");
            w.Wait(1f);
            Net.Request(Net.ReqCancel);
            Assert.Equal(MedState.Idle, w.S.Mode);
            // Neither scan reached its heal, so Alex keeps the 40 HP left by the original hurt.
            Assert.Equal(40, w.P(0).health);
        }
    }
}
