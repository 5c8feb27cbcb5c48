/*
 * Covers where the host puts the pod and what it builds there. A strict wall probe runs first; a
 * relaxed pass is tried when fixtures crowd every wall, but controls such as the map screen always
 * block. The pod is rebuilt when its wall disappears and removed when the unlock is revoked. The
 * built pod's ring, glow and glass must react to a scan and to a player standing inside.
 */
using System.Linq;
using ShipMedbay;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PlacementTests
    {
        [Fact]
        public void OnceBoughtTheHostFindsAClearWallAndThePodIsBuiltThere()
        {
            using var w = new World();
            w.Run("credits 1000", "buy");
            // Placement runs some time after the purchase, so the test waits before reading the
            // log.
            w.Wait(2);
            Assert.Contains("Ship Medbay: pod on the wall facing", w.Out.ToString());
            // The verbose probe lines stay hidden while VerboseLog is off.
            Assert.DoesNotContain("wall probe", w.Out.ToString());
            // The back wall by the suit rack, not the crowded front wall.
            World.Near(Vector3.forward, w.S.Normal);
            World.Near(w.S.Pos, w.Ship.Elevator.InverseTransformPoint(w.Pod.position));
            var parts = w.Pod.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject.name).ToList();
            foreach (var p in new[] { "Frame", "Glow", "Glass", "Ring", "RingGlow", "SolidBack", "SolidWallL", "SolidWallR", "SolidCanopy", "SolidConsole", "Console" })
                Assert.Contains(p, parts);
            // RingGlow is a child of Ring, so it moves with the ring's sweep.
            Assert.Same(w.Pod.Find("Ring"), w.Pod.Find("Ring").Find("RingGlow").parent);
            Assert.Same(Sounds.Hum, w.Pod.Find("Ring").GetComponent<AudioSource>().clip);
            Assert.NotNull(w.Pod.Find("Frame").GetComponent<AudioSource>());
            // The console's idle tip shows the daily counters and the revive hint.
            Assert.Equal("Medbay: 1 free heal, 1 revive left today\nLay a body in the pod to revive", w.Console_.hoverTip);
            Assert.Contains("pod: built at", w.Run("show"));
        }

        [Fact]
        public void TheProbeRelaxesForFixturesButNeverForControls()
        {
            using var w = new World();
            // Suits at both ends make a rack that reaches every wall: no roomy wall, but the controls leave one.
            foreach (var at in new[] { new Vector3(-3.5f, 1.2f, 2.3f), new Vector3(3.5f, 1.2f, -2.3f) })
            {
                var s = new GameObject("Suit").AddComponent<UnlockableSuit>();
                s.transform.position = w.Ship.Elevator.TransformPoint(at);
            }
            w.Run("credits 1000", "buy");
            w.Wait(1.1f);
            // No wall passes the strict probe, so the relaxed pass runs and finds a spot.
            Assert.Contains("Ship Medbay: no roomy wall; trying again closer to the ship's fixtures.", w.Out.ToString());
            Assert.True(w.S.HasSpot);
            // Monitors as big as the ship: a control, so even the relaxed pass finds no wall.
            var screen = w.Round.mapScreen.GetComponent<MeshFilter>().sharedMesh;
            // Two vertices at ±10 give the map screen bounds larger than the ship. Because the
            // screen counts as a control, it blocks every wall, even in the relaxed pass.
            screen.vertices = new[] { Vector3.one * -10, Vector3.one * 10 };
            screen.RecalculateBounds();
            Assert.Equal("no clear wall found (see the log)", w.Run("menu Find the pod a wall again"));
            Assert.Contains("Ship Medbay: no clear wall for the pod (relaxed", w.Out.ToString());
            w.Wait(1.1f);
            // A failed placement clears the old spot, and the pod is removed within 1.1 s.
            Assert.False(w.S.HasSpot);
            Assert.False(Medbay.Built);
        }

        [Fact]
        public void AWallThatGoesIsReplacedAndAnUnlockThatGoesTakesThePod()
        {
            using var w = new World().Ready();
            // Six quiet seconds show that the wall check raises no alarm while the wall still
            // stands.
            w.Wait(6);
            Assert.DoesNotContain("wall is gone", w.Out.ToString());
            Object.Destroy(GameObject.Find("WallBack"));
            w.Wait(8);
            Assert.Contains("Ship Medbay: the pod's wall is gone; finding another.", w.Out.ToString());
            // With the back wall gone, the pod moves to the wall whose normal is -right.
            World.Near(-Vector3.right, w.S.Normal);
            World.Near(w.S.Pos, w.Ship.Elevator.InverseTransformPoint(w.Pod.position));

            // Clearing the unlocked flag on the store entry makes the host drop both the spot and
            // the pod.
            w.Round.unlockablesList.unlockables[Store.Index].hasBeenUnlockedByPlayer = false;
            w.Wait(1.1f);
            Assert.False(w.S.HasSpot);
            Assert.False(Medbay.Built);
        }

        [Fact]
        public void ThePodsRingGlowAndGlassAnswerScansAndPeopleNearby()
        {
            using var w = new World().Ready();
            var glass = w.Pod.Find("Glass").GetComponent<MeshRenderer>().sharedMaterial;
            var glow = w.Pod.Find("Glow").GetComponent<MeshRenderer>().sharedMaterial;
            var idleGlow = glow.GetColor("_UnlitColor");
            // The glass is opaque while nobody is near the pod, and turns to an alpha of 0.12 once
            // a player stands inside.
            Assert.Equal(1f, glass.GetColor("_BaseColor").a);
            w.Run("goto 0 pod");
            w.Wait(0.5f);
            Assert.Equal(0.12f, glass.GetColor("_BaseColor").a, 3);

            // A ten-second heal keeps the scan running for the whole sampling window below.
            w.Run("set HealSeconds 10", "hurt 0 60");
            w.Wait(1.5f);
            Assert.Equal(MedState.Healing, w.S.Mode);
            // The ring sweeps down and back up within 2.8 s.
            float lowest = 3f;
            // 140 samples of 0.02 s cover 2.8 s, the period in which the ring goes down and back
            // up; the lowest local height is kept.
            for (int i = 0; i < 140; i++) { w.Wait(0.02f); lowest = Mathf.Min(lowest, w.Pod.Find("Ring").localPosition.y); }
            Assert.InRange(lowest, 0.3f, 0.6f);
            // During a scan the glow's blue channel changes from its idle value, the glass turns
            // mostly opaque again, and the ring's hum plays.
            Assert.NotEqual(idleGlow.b, glow.GetColor("_UnlitColor").b);
            Assert.True(glass.GetColor("_BaseColor").a > 0.5f);
            Assert.True(w.Pod.Find("Ring").GetComponent<AudioSource>().isPlaying);
        }
    }
}
