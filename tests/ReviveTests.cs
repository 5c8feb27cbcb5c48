/*
 * Tests reviving a dead player's body laid in the pod. The console shows the reason when a revive
 * is not possible, and a press starts a revive scan. When the scan ends, the credits and the day's
 * revive are checked again before Sam is brought back with 50 HP at the pod. The tests also check
 * what stops a scan and when the daily counters come back.
 */
using ShipMedbay;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ReviveTests
    {
        /// <summary>
        /// Builds a World with the medbay ready and Sam's body dragged into the pod. The caller
        /// owns the World and disposes it.
        /// </summary>
        private static World Body()
        {
            var w = new World().Ready();
            w.Run("kill 1", "drag 1 pod");
            // The wait gives the pod time to see the body before the test reads the console.
            w.Wait(0.3f);
            return w;
        }

        [Fact]
        public void ABodyLaidInThePodIsRevivedFromTheConsole()
        {
            using var w = Body();
            // The console offers the revive with its price once the body is in the pod.
            Assert.Equal("Revive Sam ($150) : [E]", w.Console_.hoverTip);
            Assert.Equal("pressed the console", w.Run("press"));
            Assert.Equal(MedState.Reviving, w.S.Mode);
            // A 6.1 s wait covers the whole revive scan.
            w.Wait(6.1f);
            Assert.False(w.P(1).isPlayerDead);
            Assert.Equal(50, w.P(1).health);
            // Sam stands 0.06 above the pod's spot in elevator space. The body object is removed,
            // and the ship's 750 drops by the $150 price to 600.
            World.Near(w.S.Pos + Vector3.up * 0.06f, w.Ship.Elevator.InverseTransformPoint(w.P(1).transform.position));
            Assert.Equal(600, w.Ship.Terminal.groupCredits);
            Assert.Equal(0, w.S.RevivesLeft);
            Assert.Empty(Object.FindObjectsOfType<DeadBodyInfo>());
            Assert.Contains("Ship Medbay: revived Sam with 50 HP ($150).", w.Out.ToString());
        }

        [Fact]
        public void ReviveRequestsAreRefusedWithAReasonThatTheConsoleShowsToo()
        {
            using var w = new World().Ready();
            // Each request meets the next unmet condition in turn: Sam alive, body not in the pod,
            // in orbit, ship leaving, $100 against $150, the day's revive used, and finally
            // revives switched off.
            Net.Request(Net.ReqRevive, 1);
            w.Run("kill 1");
            Net.Request(Net.ReqRevive, 1);
            w.Run("drag 1 pod", "phase orbit");
            w.Wait(0.3f);
            // In orbit the console shows the reason and cannot be pressed.
            Assert.Equal("Revives only work landed on a moon", w.Console_.hoverTip);
            Assert.False(w.Console_.interactable);
            Net.Request(Net.ReqRevive, 1);
            w.Run("phase leave");
            Net.Request(Net.ReqRevive, 1);
            w.Run("phase land", "credits 100");
            Net.Request(Net.ReqRevive, 1);
            w.Run("credits 1000");
            w.S.RevivesLeft = 0;
            Net.Request(Net.ReqRevive, 1);
            w.Wait(0.3f);
            Assert.Equal("Today's revive is used", w.Console_.hoverTip);
            w.Run("set Revives 0");
            // The setting change takes effect within a second, so the test waits before the last
            // request.
            w.Wait(1f);
            Net.Request(Net.ReqRevive, 1);
            w.Wait(0.3f);
            Assert.Equal("Revives are switched off", w.Console_.hoverTip);
            var log = w.Out.ToString();
            foreach (var why in new[] { "There's no one to revive.", "Lay Sam's body in the pod first.", "Revives only work landed on a moon.",
                "The ship is leaving.", "A revive costs $150. The ship has $100.", "The pod has done its revive for today.",
                "Revives are switched off on this ship." })
                Assert.Contains("[tip, warning] Ship Medbay: " + why, log);
            // No request in this sequence ever starts a scan.
            Assert.Equal(MedState.Idle, w.S.Mode);
        }

        [Fact]
        public void ARevivingScanStopsWhenTheBodyIsMovedOutOrTheShipLeaves()
        {
            using var w = Body();
            // Dragging the body out stops the scan, and so does the ship leaving. Sam stays dead
            // after both.
            w.Run("press", "drag 1 0 0 0");
            w.Wait(0.1f);
            Assert.Contains("Scan stopped: the body was moved out of the pod.", w.Out.ToString());
            w.Run("drag 1 pod");
            w.Wait(0.3f);
            w.Run("press", "phase leave");
            w.Wait(0.1f);
            Assert.Contains("Scan stopped: the ship is leaving.", w.Out.ToString());
            Assert.True(w.P(1).isPlayerDead);

            // With revives in orbit allowed, going back to orbit doesn't stop a running revive.
            w.Run("set ReviveInOrbit true", "phase land");
            // The 1.3 s wait after landing lets the state settle before the next press; with
            // ReviveInOrbit on, the revive finishes even though the ship goes back to orbit.
            w.Wait(1.3f);
            w.Run("press", "phase orbit");
            w.Wait(6.1f);
            Assert.False(w.P(1).isPlayerDead);
        }

        [Fact]
        public void FinishChecksTheCreditsAndTheDaysReviveAgain()
        {
            using var w = Body();
            // Credits drop to 100 during the scan, and the check at the end refuses the revive.
            w.Run("press", "credits 100");
            w.Wait(6.1f);
            Assert.Contains("A revive needs $150 and the ship hasn't got it.", w.Out.ToString());
            w.Run("credits 1000", "press");
            // The day's revive is used up during the second scan, so the finish refuses it too.
            // Sam stays dead and the credits stay at 1000.
            w.S.RevivesLeft = 0;
            w.Wait(6.1f);
            Assert.Contains("[tip, warning] Ship Medbay: The pod has done its revive for today.", w.Out.ToString());
            Assert.True(w.P(1).isPlayerDead);
            Assert.Equal(1000, w.Ship.Terminal.groupCredits);
        }

        [Fact]
        public void FreeHealsAndRevivesComeBackWhenTheShipLeavesOrbit()
        {
            using var w = new World().Ready();
            w.S.FreeLeft = 0;
            w.S.RevivesLeft = 0;
            // Going into orbit leaves the counters at zero; they return to 1 only after landing
            // again.
            w.Run("phase orbit");
            w.Wait(1.1f);
            Assert.Equal(0, w.S.FreeLeft);
            w.Run("phase land");
            w.Wait(1.1f);
            Assert.Equal(1, w.S.FreeLeft);
            Assert.Equal(1, w.S.RevivesLeft);
        }
    }
}
