/*
 * Checks each ModMenu row by pressing it through MenuApi and comparing the status string it
 * returns. Every row first needs the medbay, or a round, before it acts. The tests also check what
 * each row changes: credits, health, the daily counters, the pod's placement and any scan in
 * progress. A hull change is included, because it drops the spot and rebuilds the pod after a
 * delay.
 */
using ModMenu;
using ShipMedbay;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class MenuTests
    {
        [Fact]
        public void UnlockingForFreeNeedsARoundAndHappensOnce()
        {
            using var w = new World();
            // A free unlock takes no credits, so the starting 600 remain.
            Assert.Equal("the medbay is aboard", MenuApi.Press("Unlock the medbay (free)"));
            Assert.True(Store.Unlocked);
            Assert.Equal(600, w.Ship.Terminal.groupCredits);
            Assert.Equal("already aboard", MenuApi.Press("Unlock the medbay (free)"));
            // Unity destroys the round at the end of the frame, so a short wait is needed before
            // the row sees that no round exists.
            Object.Destroy(w.Round);
            w.Wait(0.02f);
            Assert.Equal("join a lobby first", MenuApi.Press("Unlock the medbay (free)"));
        }

        [Fact]
        public void HealMeNowNeedsTheMedbayAndALivingPlayer()
        {
            using var w = new World();
            w.Run("hurt 0 60");
            Assert.Equal("unlock the medbay first", MenuApi.Press("Heal me now"));
            w.Ready();
            Assert.Equal("healed +50", MenuApi.Press("Heal me now"));
            Assert.Equal(90, w.P(0).health);
            // The menu heal gives +50 (40 becomes 90) without using the day's free heal, so
            // FreeLeft stays at 1.
            Assert.Equal(1, w.S.FreeLeft);
            w.Run("kill 0");
            Assert.Equal("you need to be alive", MenuApi.Press("Heal me now"));
        }

        [Fact]
        public void ReviveTheFirstDeadNeedsABuiltPod()
        {
            using var w = new World();
            w.Run("kill 1");
            Assert.Equal("unlock the medbay first", MenuApi.Press("Revive the first dead player"));
            w.Ready();
            Assert.Equal("revived Sam", MenuApi.Press("Revive the first dead player"));
            Assert.Equal(50, w.P(1).health);
            // The revived player is placed 0.06 above the pod's spot in elevator space.
            // RevivesLeft stays at 1, so the menu revive is not counted against the day.
            World.Near(w.S.Pos + Vector3.up * 0.06f, w.Ship.Elevator.InverseTransformPoint(w.P(1).transform.position));
            Assert.Equal(1, w.S.RevivesLeft);
            Assert.Equal("no one is dead", MenuApi.Press("Revive the first dead player"));
        }

        [Fact]
        public void GivingBackTheDayNeedsTheMedbay()
        {
            using var w = new World();
            Assert.Equal("unlock the medbay first", MenuApi.Press("Give back today's heals and revives"));
            w.Ready();
            // With both counters at zero, the row puts each one back to 1 and reports the restored
            // values.
            w.S.FreeLeft = w.S.RevivesLeft = 0;
            Assert.Equal("1 free heals, 1 revives today", MenuApi.Press("Give back today's heals and revives"));
            Assert.Equal(1, w.S.RevivesLeft);
        }

        [Fact]
        public void FindingAWallAgainNeedsTheMedbayAndStopsAScan()
        {
            using var w = new World();
            Assert.Equal("unlock the medbay first", MenuApi.Press("Find the pod a wall again"));
            w.Ready();
            w.Run("hurt 0 60", "goto 0 pod");
            w.Wait(1f);
            // Re-placing the pod stops the scan that is running, and the pod is rebuilt on its new
            // wall within 1.1 s.
            Assert.StartsWith("pod on the wall facing", MenuApi.Press("Find the pod a wall again"));
            Assert.Equal(MedState.Idle, w.S.Mode);
            Assert.Contains("Scan stopped: the pod is being moved.", w.Out.ToString());
            w.Wait(1.1f);
            Assert.True(Medbay.Built);
        }

        [Fact]
        public void ANewHullDropsTheSpotAndThePodFollowsTwoSecondsLater()
        {
            using var w = new World().Ready();
            w.Run("hull");
            // The hull message comes within 1.1 s and the pod is removed; the spot and the pod
            // return within the 2.1 s that follow.
            w.Wait(1.1f);
            Assert.Contains("Ship Medbay: the ship's hull changed; finding the pod a wall again.", w.Out.ToString());
            Assert.False(Medbay.Built);
            w.Wait(2.1f);
            Assert.True(w.S.HasSpot);
            Assert.True(Medbay.Built);
        }
    }
}
