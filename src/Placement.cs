using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ShipMedbay
{
    /// <summary>
    /// Where the pod stands. Only the host ever changes the answer.
    ///
    /// A spot is a flat wall with floor under the pod, room in front of it,
    /// clear of the ship's fixtures and of anyone's interaction trigger. When
    /// the wall stops being there, or the ship's hull changes, a new spot is
    /// looked for.
    /// </summary>
    internal static class Placement
    {
        /// <summary>which layers are the ship's own structure</summary>
        private static int Walls => LayerMask.GetMask("Room", "Colliders", "Default");
        /// <summary>…and the things people and loose gear stand in front of it</summary>
        private static int Obstacles => Walls | LayerMask.GetMask(
            "InteractableObject", "PlaceableShipObjects", "Props", "Railing", "PlacementBlocker");

        // --------------------------------------------------------------------

        private static GameObject _hullSeen;
        /// <summary>
        /// This separate flag lets the first check adopt whatever hull it sees, even null, without
        /// treating it as a change.
        /// </summary>
        private static bool _hullKnown;
        private static float _nextProbe, _nextValidate;

        /// <summary>
        /// After this reset, the first check adopts the current hull, and probing or validation
        /// runs at once.
        /// </summary>
        internal static void OnSessionStart()
        {
            _hullKnown = false;
            _nextProbe = _nextValidate = 0f;
        }

        /// <summary>
        /// Host only: keep the pod somewhere that's still a place — finding it a
        /// spot when there isn't one yet, and dropping the spot when the wall it's
        /// standing on stops being a wall. Returns true when the new state
        /// should go out.
        /// </summary>
        internal static bool HostCheckSpot(MedState s)
        {
            var sor = StartOfRound.Instance;
            if (sor == null || sor.elevatorTransform == null || sor.shipInnerRoomBounds == null) return false;

            var hull = Hooks.Hull;
            if (!_hullKnown) { _hullSeen = hull; _hullKnown = true; }
            if (hull != _hullSeen)
            {
                // a new hull instance
                _hullSeen = hull;
                Plugin.Log.LogInfo("Ship Medbay: the ship's hull changed; finding the pod a wall again.");
                // A hull change drops the spot and waits 2 s before probing the new hull.
                _nextProbe = Time.time + 2f;
                if (s.HasSpot) { s.HasSpot = false; return true; }
                return false;
            }

            if (s.HasSpot)
            {
                // A held spot is re-checked at most every 5 s.
                if (Time.time < _nextValidate) return false;
                _nextValidate = Time.time + 5f;
                if (StillWall(sor, s)) return false;
                Plugin.Log.LogInfo("Ship Medbay: the pod's wall is gone; finding another.");
                s.HasSpot = false;
                _nextProbe = Time.time + 2f;
                return true;
            }
            else
            {
                if (Time.time < _nextProbe) return false;
                _nextProbe = Time.time + 5f;
                // A failed probe changes nothing and is retried in 5 s.
                if (!FindSpot(sor, out var pos, out var normal)) return false;
                s.HasSpot = true; s.Pos = pos; s.Normal = normal;
                // A fresh spot is not re-validated for 5 s.
                _nextValidate = Time.time + 5f;
                return true;
            }
        }

        /// <summary>
        /// Move the pod to a clear wall — host only. Returns a status line, or
        /// null when this isn't the host's to do.
        /// </summary>
        internal static string Refit()
        {
            var sor = StartOfRound.Instance;
            if (!Net.IsHost || sor == null) return null;
            Medbay.Remove();
            if (!FindSpot(sor, out var pos, out var normal))
            {
                // nothing sensible — leave it without a spot
                Host.State.HasSpot = false;
                Host.Dirty = true;
                return "no clear wall found (see the log)";
            }
            // Any treatment in progress is stopped only once a new spot is found. If no wall is
            // found, only the spot is cleared.
            Host.Stop("the pod is being moved");
            var s = Host.State;
            s.HasSpot = true; s.Pos = pos; s.Normal = normal;
            Host.Dirty = true;
            return "pod on the " + Where;
        }

        // --------------------------------------------------------------------

        /// <summary>A wall it's still standing on, and not one of the pod's
        /// own colliders.</summary>
        private static bool StillWall(StartOfRound sor, MedState s)
        {
            var elevator = sor.elevatorTransform;
            // Pos and Normal are stored in elevator space (see the end of Probe), so they are
            // turned back to world space here.
            var n = elevator.TransformDirection(s.Normal).normalized;
            // The pod stands 0.53 m out from its wall, so this origin, 0.5 m back from it, sits
            // about 0.03 m off the wall. The wall must stay within 0.12 m of it. The ray starts
            // inside the pod's back panel, which a ray can't hit from inside.
            var origin = elevator.TransformPoint(s.Pos) + Vector3.up * 1.2f + n * Art.Back;
            if (!Physics.Raycast(origin + n * 0.05f, -n, out var h, 0.6f, Walls, QueryTriggerInteraction.Ignore)) return false;
            // A ray that hits the pod's own collider has not found the wall.
            if (Medbay.IsOurs(h.collider.transform)) return false;
            return Mathf.Abs(Vector3.Dot(h.point - origin, n)) < 0.12f;
        }

        /// <summary>
        /// P and R are a centre and a radius to keep out of. Control fixtures are avoided even in
        /// the relaxed pass.
        /// </summary>
        private struct Avoid { public Vector3 P; public float R; public string Name; public bool Control; }

        /// <summary>
        /// What the pod must keep clear of: the doors, the terminal, beacons,
        /// monitors, suit rack.
        /// </summary>
        private static List<Avoid> AvoidPoints(StartOfRound sor, out Vector3? rack)
        {
            var list = new List<Avoid>();
            void add(Component c, float r, string name, bool control = false)
            { if (c != null) list.Add(new Avoid { P = c.transform.position, R = r, Name = name, Control = control }); }
            void addGo(string go, float r, string name)
            { var g = GameObject.Find(go); if (g != null) list.Add(new Avoid { P = g.transform.position, R = r, Name = name }); }

            add(UnityEngine.Object.FindObjectOfType<HangarShipDoor>(), 2.2f, "door", true);
            add(UnityEngine.Object.FindObjectOfType<Terminal>(), 1.4f, "terminal", true);
            add(UnityEngine.Object.FindObjectOfType<StartMatchLever>(), 1.3f, "lever", true);
            add(UnityEngine.Object.FindObjectOfType<ItemCharger>(), 0.9f, "charger", true);
            foreach (var t in UnityEngine.Object.FindObjectsOfType<ShipTeleporter>()) add(t, 1f, "teleporter", true);
            // a gun rack mount from another mod
            foreach (var o in UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>())
                if (o != null && o.GetType().Name == "GunRackMount") add(o, 1.2f, "gun rack");
            addGo("CrewAwards.Plaque", 1f, "plaque");
            addGo("BountyBoard.Board", 1.1f, "bounty board");
            var map = sor.mapScreen;
            if (map != null && map.mesh != null)
                list.Add(new Avoid { P = map.mesh.bounds.center,
                    R = Mathf.Max(1.4f, map.mesh.bounds.extents.magnitude + 0.6f), Name = "monitors", Control = true });
            var cam = sor.securityCameraScreen;
            if (cam != null && cam.mesh != null)
                list.Add(new Avoid { P = cam.mesh.bounds.center, R = 1.1f, Name = "monitors" });
            rack = null;
            var suits = UnityEngine.Object.FindObjectsOfType<UnlockableSuit>();
            if (suits.Length > 0)
            {
                var c = Vector3.zero;
                foreach (var s in suits) c += s.transform.position;
                // The rack is the mean of the suit positions, with a radius reaching the farthest
                // suit plus 0.45. For suits at x 0 and 2, the centre is at 1 and the radius is
                // 1.45.
                c /= suits.Length; rack = c;
                float rr = 0.5f;
                foreach (var s in suits) rr = Mathf.Max(rr, Vector3.Distance(s.transform.position, c) + 0.45f);
                list.Add(new Avoid { P = c, R = rr, Name = "suit rack" });
            }
            return list;
        }

        /// <summary>
        /// Find a wall it can stand against, preferring room around it and
        /// nearness to the suit rack. Two passes: first keep clear of all the
        /// ship's fixtures, then (only if there's no such wall) only of the
        /// controls.
        /// </summary>
        private static bool FindSpot(StartOfRound sor, out Vector3 pos, out Vector3 normal)
        {
            if (Probe(sor, strict: true, out pos, out normal)) return true;
            Plugin.Log.LogInfo("Ship Medbay: no roomy wall; trying again closer to the ship's fixtures.");
            return Probe(sor, strict: false, out pos, out normal);
        }

        // --------------------------------------------------------------------

        /// <summary>Where the last probe put the pod, for the log.</summary>
        internal static string Where = "";

        private static bool Probe(StartOfRound sor, bool strict, out Vector3 pos, out Vector3 normal)
        {
            pos = normal = Vector3.zero;
            var elevator = sor.elevatorTransform;
            var c = sor.shipInnerRoomBounds.bounds;
            int walls = Walls, obst = Obstacles;
            // ground under the middle of the room, for a floor that's level with it
            float level = Physics.Raycast(c.center, Vector3.down, out var gh, c.extents.y + 2f, walls, QueryTriggerInteraction.Ignore)
                ? gh.point.y : c.min.y;

            var avoid = AvoidPoints(sor, out var rack);
            // Expand grows the size, so wall hits up to 0.4 m outside the bounds on each side
            // still count.
            var inside = c; inside.Expand(0.8f);
            float best = float.NegativeInfinity;
            float halfW = 0.65f;
            // The relaxed pass accepts a lower height, which only eases the wall and footprint
            // checks.
            float podH = strict ? Art.Height : 2.5f;   // the pod's height

            int tried = 0, fail = 0, notFlat = 0, blocked = 0, crowded = 0; string crowd = "";
            // The elevator's four horizontal axes, flattened, are the directions walls are looked
            // for in.
            foreach (var raw in new[] { elevator.forward, -elevator.forward, elevator.right, -elevator.right })
            {
                var fwd = new Vector3(raw.x, 0, raw.z).normalized;
                var side = Vector3.Cross(Vector3.up, fwd).normalized;
                // sideHalf is the room's half-width across the direction. span is its half-depth
                // along it plus 1.5 m, to reach the wall.
                float sideHalf = Mathf.Abs(side.x) * c.extents.x + Mathf.Abs(side.z) * c.extents.z;
                float span = Mathf.Abs(fwd.x) * c.extents.x + Mathf.Abs(fwd.z) * c.extents.z + 1.5f;

                // Samples run in 0.2 m steps, starting 0.6 m in from each side. The 0.001 keeps
                // the last step despite float drift; a sideHalf of 3 gives 25 samples from -2.4 to
                // 2.4.
                for (float k = -sideHalf + 0.6f; k <= sideHalf - 0.6f + 0.001f; k += 0.2f)
                {
                    tried++;
                    var centre = new Vector3(c.center.x, level + 1.2f, c.center.z) + side * k;
                    // The ray must hit a surface that faces back at it almost head-on (dot at
                    // least 0.95), inside the expanded room, and not belonging to the pod.
                    if (!Physics.Raycast(centre, fwd, out var whit, span, walls, QueryTriggerInteraction.Ignore)
                        || Vector3.Dot(whit.normal, -fwd) < 0.95f || !inside.Contains(whit.point)
                        || Medbay.IsOurs(whit.collider.transform)) { fail++; continue; }

                    // where the pod would come to rest, and which way it would point
                    var face = -fwd;
                    var rot = Quaternion.LookRotation(face, Vector3.up);
                    // The pod comes to rest on the floor level, 0.53 m out from the wall.
                    var p = new Vector3(whit.point.x, level, whit.point.z) + face * 0.53f;

                    // it has to be a flat wall with floor under the pod
                    if (!WallBehind(p, face, rot, walls, podH) || !FloorUnder(p, rot, level, walls)) { notFlat++; continue; }

                    // its footprint, its body, and the strip it needs in front
                    var centreP = p + rot * new Vector3((Art.HalfWidth - Art.ConsoleOut) * 0.5f, podH * 0.5f + 0.04f, 0.02f);
                    var foot = new Vector3(halfW + 0.02f, podH * 0.5f - 0.04f, 0.48f);
                    if (Hits(centreP, foot, rot, obst)) { blocked++; continue; }
                    var body = p + rot * new Vector3(0, 1.0f, 0.5f + (strict ? 0.5f : 0.35f));
                    // The body box must lie inside the unexpanded room. The strict pass wants more
                    // depth clear in front.
                    if (!c.Contains(body) || Hits(body, new Vector3(0.35f, 0.75f, strict ? 0.4f : 0.25f), rot, obst))
                    { blocked++; continue; }
                    bool interactable = false;
                    // Unlike Hits, this check includes triggers on every layer. Any interaction
                    // trigger in a slightly enlarged box ahead of the pod, other than the pod's
                    // own, rules the spot out.
                    foreach (var col in Physics.OverlapBox(centreP + face * 0.25f, foot + new Vector3(0.05f, 0, 0.3f), rot, -1, QueryTriggerInteraction.Collide))
                        if (col.GetComponentInParent<InteractTrigger>() != null && !Medbay.IsOurs(col.transform)) { interactable = true; break; }
                    if (interactable) { blocked++; continue; }

                    // how clear it is of the ship's fixtures …
                    float clear = 3f; string at = "";
                    foreach (var a in avoid)
                    {
                        if (!strict && !a.Control) continue;
                        // g is the gap between the pod's edge and a fixture's radius; a negative
                        // gap means they overlap.
                        float g = Vector3.Distance(a.P, centreP) - a.R - halfW;
                        if (g < clear) { clear = g; at = a.Name; }
                    }
                    if (clear < 0f) { crowded++; crowd = at; continue; }
                    // … and how far it is from the suit rack
                    float far = rack.HasValue ? Vector3.Distance(new Vector3(rack.Value.x, centreP.y, rack.Value.z), centreP) : 0f;
                    // Clearance counts up to 1.5 m, at 0.5 per metre, and each metre of horizontal
                    // distance to the rack costs 1. For example, 2 m clear and 3 m from the rack
                    // scores 0.75 - 3 = -2.25. A near tie keeps the earlier candidate.
                    float score = Mathf.Min(clear, 1.5f) * 0.5f - far;
                    if (score > best + 0.0001f)
                    {
                        best = score; pos = p; normal = face;
                        Where = $"wall facing {elevator.InverseTransformDirection(face)}, {clear:0.0} m clear of the {at}"
                            + (rack.HasValue ? $", {far:0.0} m from the suit rack" : "");
                    }
                }
            }
            Plugin.Debug($"wall probe ({(strict ? "strict" : "relaxed")}): {tried} tried, no wall {fail}, not flat {notFlat}, blocked {blocked}, too near {crowded} ({crowd})");
            if (float.IsNegativeInfinity(best))
            {
                Plugin.Log.LogWarning($"Ship Medbay: no clear wall for the pod ({(strict ? "strict" : "relaxed")}; probed {tried}: no wall {fail}, not flat {notFlat}, blocked {blocked}, too near a fixture {crowded}).");
                return false;
            }
            Plugin.Log.LogInfo("Ship Medbay: pod on the " + Where);
            // The spot is stored in elevator space so it moves with the ship.
            pos = elevator.InverseTransformPoint(pos);
            normal = elevator.InverseTransformDirection(normal);
            return true;
        }

        private static bool Hits(Vector3 c, Vector3 half, Quaternion rot, int mask)
        {
            // Triggers and the pod's own colliders never count as a hit.
            foreach (var col in Physics.OverlapBox(c, half, rot, mask, QueryTriggerInteraction.Ignore))
                if (!Medbay.IsOurs(col.transform)) return true;
            return false;
        }

        /// <summary>
        /// Behind the pod is a flat wall: rays across its footprint all hit a
        /// surface facing it, at about the same distance.
        /// </summary>
        private static bool WallBehind(Vector3 origin, Vector3 n, Quaternion face, int walls, float podH)
        {
            float? first = null;
            foreach (float x in new[] { -0.55f, 0f, 0.55f })
            foreach (float y in new[] { 0.5f, 1.4f, podH - 0.3f })
            {
                // Nine rays start 0.45 m behind the pod's origin and run 0.4 m toward the wall.
                // Each must hit a surface facing the pod, and all must land within 0.1 m of the
                // first hit's distance.
                if (!Physics.Raycast(origin + face * new Vector3(x, y, -0.45f), -n,
                        out var h, 0.4f, walls, QueryTriggerInteraction.Ignore)
                    || Vector3.Dot(h.normal, n) < 0.85f) return false;
                float d = h.distance;
                if (first == null) first = d;
                else if (Mathf.Abs(d - first.Value) > 0.1f) return false; // an opening, not a wall
            }
            return true;
        }

        /// <summary>The pod's footprint is floor: the ground where it comes to
        /// rest agrees with the ground under the room.</summary>
        private static bool FloorUnder(Vector3 origin, Quaternion face, float floorY, int walls)
        {
            // The five points are the centre and four corners, ±0.6 m sideways and from 0.45 m
            // back to 0.4 m forward.
            foreach (var d in new[] {
                new Vector3(0, 0, 0), new Vector3(-0.6f, 0, -0.45f), new Vector3(0.6f, 0, -0.45f),
                new Vector3(-0.6f, 0, 0.4f), new Vector3(0.6f, 0, 0.4f) })
            {
                var p = origin + face * d + Vector3.up * 0.5f;
                if (!Physics.Raycast(p, Vector3.down, out var h, 1f, walls, QueryTriggerInteraction.Ignore)) return false;
                // Each hit must be within 0.06 m of the room's floor level and nearly horizontal.
                if (Mathf.Abs(h.point.y - floorY) > 0.06f || h.normal.y < 0.95f) return false;
            }
            return true;
        }
    }
}
