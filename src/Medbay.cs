/*
 * Builds a medical pod under the ship's elevator transform from the spot held in Host.State, and
 * drives its look, sound and console every frame. Check and StateChanged build, rebuild or remove
 * the pod as that spot appears, moves or goes. Build creates the meshes, colliders, console
 * trigger and audio sources and caches them in static fields. Tick reads those fields, animates
 * the ring, glow and glass from the state's mode, and sends visit or revive requests through Net.
 * Remove destroys the hierarchy and clears the cached references, so Tick's null checks skip them
 * until the next Build.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using GameNetcodeStuff;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace ShipMedbay
{
    // The pod aboard the ship: placement, interaction, the healing ring and its glow,
    // the glass, the hum, and the console's hover text.
    internal static class Medbay
    {
        /// <summary>
        /// The pod's top object; null means no pod. Built, IsOurs, Near and Solid all depend on it.
        /// </summary>
        internal static GameObject Root;

        /// <summary>
        /// Values of MedState.Mode as read here; Tick, OnConsole and UpdateConsole compare the
        /// state's mode against them.
        /// </summary>
        private const byte Idle = 0;
        private const byte Healing = 1;
        private const byte Reviving = 2;

        /// <summary>
        /// Request codes for Net.Request: Tick sends AskVisit with subject -1, and OnConsole sends
        /// AskRevive with the dead player's index.
        /// </summary>
        private const int AskVisit = 1;
        private const int AskRevive = 2;

        private static Transform _ring;
        private static Material _glowMat;
        private static Material _ringGlowMat;
        private static Material _glassMat;
        private static AudioSource _hum;
        private static AudioSource _fx;
        private static InteractTrigger _console;
        /// <summary>
        /// The spot the pod was built at, kept so Check can see when the state's spot has moved.
        /// </summary>
        private static Vector3 _builtPos;
        private static Vector3 _builtNormal;

        /// <summary>
        /// The ring's current local height, eased towards its target each frame by Tick.
        /// </summary>
        private static float _ringY = Art.RingHigh;
        private static float _inPodFor;
        /// <summary>
        /// Extra glow brightness set by Healed or Revived and drained at 1.5 per second in Tick.
        /// </summary>
        private static float _glow;
        /// <summary>
        /// Glass alpha: 1 is fully sealed and 0.12 is fully cleared.
        /// </summary>
        private static float _seal = 1f;
        private static bool _askedThisVisit;
        /// <summary>
        /// The mode and subject Tick last reacted to. Subject -1 makes the first real state count
        /// as a change.
        /// </summary>
        private static byte _shownMode;
        private static int _shownSubject = -1;
        /// <summary>
        /// The hover text last written to the console; null forces UpdateConsole to write on its
        /// first pass.
        /// </summary>
        private static string _tip = null;

        private static readonly Color GlowIdle = new Color(0.16f, 0.42f, 0.80f);
        private static readonly Color GlowHeal = new Color(0.50f, 0.85f, 1.0f);
        private static readonly Color GlowRevive = new Color(1.0f, 0.85f, 0.55f);

        internal static bool Built => Root != null;

        // Builds the pod once there is a spot, and rebuilds it when the spot moves.
        internal static void Check()
        {
            // Unity's Vector3 inequality compares approximately, so tiny float drift in the spot
            // does not cause a rebuild.
            MedState s = Host.State;
            if (Built && (s.Pos != _builtPos || s.Normal != _builtNormal))
                Remove();
            if (!Built)
                Build(s);
        }

        /// <summary>
        /// Object.Destroy takes effect at the end of the frame, but the references are cleared at
        /// once, so nothing here touches the dying objects.
        /// </summary>
        internal static void Remove()
        {
            if (Root != null) Object.Destroy(Root);
            Root = null;
            _ring = null;
            _glassMat = null;
            _hum = null;
            _fx = null;
            _console = null;
            _shownMode = Idle;
            _shownSubject = -1;
            _tip = null;
        }

        /// <summary>
        /// IsChildOf is also true for Root itself, so the pod's top object counts as ours.
        /// </summary>
        internal static bool IsOurs(Transform t) => Root != null && t != null && t.IsChildOf(Root.transform);

        // Builds the pod under the ship at the spot the state holds.
        private static void Build(MedState s)
        {
            // Bails out without building when there is no ship, no spot, or no Frame mesh. Root
            // stays null, so the next Check tries again.
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.elevatorTransform == null || !s.HasSpot || !Art.Meshes.ContainsKey("Frame"))
                return;

            // Sounds are made before Sounds.Hum is assigned to the hum source below.
            Sounds.Make();

            Material body = Mat(LitSource(sor), "Body", Art.Palette);
            _glowMat = UnlitMat("Glow", GlowIdle);
            _ringGlowMat = UnlitMat("RingGlow", GlowIdle);

            Root = new GameObject("ShipMedbay.Pod");
            Root.transform.SetParent(sor.elevatorTransform, false);
            Root.transform.localPosition = s.Pos;
            // LookRotation points the pod's +z along the stored normal, so +z is the pod's front
            // in InPod and Near.
            Root.transform.localRotation = Quaternion.LookRotation(s.Normal, Vector3.up);
            _builtPos = s.Pos;
            _builtNormal = s.Normal;

            Part("Frame", Root.transform, Vector3.zero, body);
            Part("Glow", Root.transform, Vector3.zero, _glowMat, ShadowCastingMode.Off);

            // Glass is skipped when the body material cannot take a surface type; Tick then skips
            // the glass fade because _glassMat is null.
            _glassMat = GlassMat(body);
            if (_glassMat != null)
                Part("Glass", Root.transform, Vector3.zero, _glassMat, ShadowCastingMode.Off);

            _seal = 1f;
            _ringY = Art.RingHigh;
            // The ring starts at RingHigh, matching _ringY, so Tick's easing does not jump on the
            // first frame.
            _ring = Part("Ring", Root.transform, new Vector3(0, _ringY, 0), body);
            Part("RingGlow", _ring, Vector3.zero, _ringGlowMat, ShadowCastingMode.Off);

            // Falls back to layer 0 if the game has no layer named Colliders.
            int layer = LayerMask.NameToLayer("Colliders");
            if (layer < 0) layer = 0;
            float height = 2.82f;
            // Each box is centred at half its height, so it spans from the pod floor up to 2.82.
            Solid("Back", layer, new Vector3(0, height * 0.5f, -0.455f), new Vector3(1.20f, height, 0.09f));
            foreach (int side in new[] { -1, 1 })
            {
                // a is the inner edge and b the outer edge of one side wall. For example, with an
                // inner half of 0.5 and an outer half of 0.6, side -1 gives a box centred at x
                // -0.55 that is 0.1 wide.
                float a = side * Art.InnerHalf, b = side * Art.HalfWidth;
                Solid(side < 0 ? "WallR" : "WallL", layer,
                    new Vector3((a + b) * 0.5f, height * 0.5f, 0.045f), new Vector3(Mathf.Abs(b - a), height, 0.91f));
            }
            Solid("Canopy", layer, new Vector3(0, 2.74f, 0), new Vector3(1.24f, 0.20f, 1.00f));

            // The console gets its own box.
            Solid("Console", layer, Art.Console + new Vector3(0.005f, -0.02f, -0.04f), new Vector3(0.15f, 0.44f, 0.16f));

            // The trigger parents itself to Root, so it is made only after Root exists.
            _console = ConsoleTrigger();

            // The hum sits on the ring, so the sound moves with the ring as it sweeps.
            _hum = Audio(_ring.gameObject, 1.0f, 12f);
            _hum.loop = true;
            _hum.clip = Sounds.Hum;
            // Find relies on Part having named the frame object after its mesh.
            _fx = Audio(Root.transform.Find("Frame").gameObject, 2.0f, 25f);

            // Resets the display state so the first Tick re-evaluates the hum, the tip and the
            // console text for the new pod.
            _shownMode = Idle;
            _shownSubject = -1;
            _tip = null;
            _glow = 0f;

            Plugin.Debug($"pod built at {s.Pos} facing {s.Normal} (ship local)");
        }

        /// <summary>
        /// Creates the object even when the mesh is missing, so callers such as the ring still get
        /// a transform to position and parent under.
        /// </summary>
        private static Transform Part(string mesh, Transform parent, Vector3 at, Material mat,
            ShadowCastingMode shadows = ShadowCastingMode.On)
        {
            GameObject g = new GameObject(mesh);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = at;
            if (!Art.Meshes.TryGetValue(mesh, out Mesh m)) return g.transform;
            g.AddComponent<MeshFilter>().sharedMesh = m;
            var r = g.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = shadows;
            return g.transform;
        }

        /// <summary>
        /// Solid, non-trigger boxes parented to Root, with centres and sizes in the pod's own
        /// frame.
        /// </summary>
        private static void Solid(string name, int layer, Vector3 centre, Vector3 size)
        {
            GameObject g = new GameObject("Solid" + name) { layer = layer };
            g.transform.SetParent(Root.transform, false);
            var c = g.AddComponent<BoxCollider>();
            c.center = centre;
            c.size = size;
        }

        /// <summary>
        /// Fully 3D with linear rolloff: full volume within min metres, fading to silence at max.
        /// </summary>
        private static AudioSource Audio(GameObject on, float min, float max)
        {
            AudioSource a = on.AddComponent<AudioSource>();
            a.spatialBlend = 1f;
            a.rolloffMode = AudioRolloffMode.Linear;
            a.minDistance = min;
            a.maxDistance = max;
            a.playOnAwake = false;
            a.dopplerLevel = 0f;
            return a;
        }

        // --- interaction -----------------------------------------------------------------

        private static InteractTrigger ConsoleTrigger()
        {
            GameObject g = new GameObject("Console");
            g.transform.SetParent(Root.transform, false);
            g.transform.localPosition = Art.Console + new Vector3(-0.02f, -0.02f, 0.02f);
            int layer = LayerMask.NameToLayer("InteractableObject");
            // If the named layer is missing, falls back to layer 9.
            g.layer = layer >= 0 ? layer : 9;
            g.tag = "InteractTrigger";

            var box = g.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(0.30f, 0.50f, 0.30f);

            var t = g.AddComponent<InteractTrigger>();
            // A trigger added from code has no events yet; fill in every null one.
            foreach (FieldInfo f in typeof(InteractTrigger).GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (typeof(UnityEventBase).IsAssignableFrom(f.FieldType) && f.GetValue(t) == null)
                    f.SetValue(t, Activator.CreateInstance(f.FieldType));
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            t.hoverTip = "";
            t.disabledHoverTip = "";
            // Without a local player yet, the trigger gets no hover icon.
            t.hoverIcon = local != null ? local.grabItemIcon : null;
            // Starts disabled; UpdateConsole enables it only when a revive can actually start.
            t.interactable = false;
            t.oneHandedItemAllowed = true;
            t.twoHandedItemAllowed = true;
            t.holdInteraction = false;
            t.interactCooldown = true;
            t.cooldownTime = 0.6f;

            // The listener ignores which player pressed; OnConsole re-checks the mode and the body
            // itself.
            t.onInteract.AddListener(_ => OnConsole());
            return t;
        }

        // Whether a world point lies inside the pod. With feet set, only the lower part
        // counts, for a standing player's position.
        internal static bool InPod(Vector3 world, float margin, bool feet = false)
        {
            // Builds the pod frame from the state and the elevator rather than from Root, so it
            // works even when the pod is not built.
            MedState s = Host.State;
            StartOfRound sor = StartOfRound.Instance;
            if (!s.HasSpot || sor == null) return false;
            Transform e = sor.elevatorTransform;
            Vector3 rel = Quaternion.Inverse(Quaternion.LookRotation(e.TransformDirection(s.Normal), Vector3.up)) * (world - e.TransformPoint(s.Pos));
            // The margin widens each side by half its value but extends the front by all of it.
            // With margin 0.3, the sides grow by 0.15 and the front by 0.3.
            if (Mathf.Abs(rel.x) > Art.InnerHalf + margin * 0.5f) return false;
            if (rel.z < -0.51f || rel.z > Art.Front + margin) return false;
            // Feet mode accepts heights from -0.40 to 1.0 above the pod origin; otherwise heights
            // up to 2.35 count.
            return feet ? rel.y > -0.40f && rel.y < 1.0f : rel.y > -0.40f && rel.y < 2.35f;
        }

        // The player's dead body, if at least half of its parts lie inside the pod.
        internal static DeadBodyInfo BodyInPod(PlayerControllerB p, float margin)
        {
            // A player Host cannot index gets no body.
            int subject = Host.Index(p);
            if (subject < 0) return null;
            // Scans every dead body in the scene on each call, which is why BodyHere throttles how
            // often it runs.
            foreach (DeadBodyInfo d in Object.FindObjectsOfType<DeadBodyInfo>())
            {
                if (d == null || d.playerObjectId != subject || !d.gameObject.activeInHierarchy || d.bodyParts == null)
                    continue;
                int inside = 0;
                foreach (Rigidbody part in d.bodyParts)
                    if (part != null && InPod(part.position, margin)) inside++;
                // Half rounds up: 6 of 11 parts are needed, or 5 of 10. An empty parts array
                // passes this test.
                if (inside * 2 >= d.bodyParts.Length) return d;
            }
            return null;
        }

        // The dead player whose body lies in the pod, looked up at most every quarter
        // second; a cached player who is alive again is looked up at once.
        private static float _bodyCheckedAt = -1f;
        private static PlayerControllerB _bodyHere;

        private static PlayerControllerB BodyHere()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return null;
            // The cache answers within 0.25 s unless the cached player has been revived; in that
            // case it looks again at once.
            if (Time.time - _bodyCheckedAt < 0.25f && (_bodyHere == null || _bodyHere.isPlayerDead))
                return _bodyHere;
            _bodyCheckedAt = Time.time;
            // Picks the first dead player, in allPlayerScripts order, whose body lies in the pod
            // with a 0.3 margin.
            _bodyHere = sor.allPlayerScripts.FirstOrDefault(p => p != null && p.isPlayerDead && BodyInPod(p, 0.3f) != null);
            return _bodyHere;
        }

        internal static void StateChanged(MedState old, MedState s)
        {
            // Every state change ends here, so the pod follows the spot: built, rebuilt or gone.
            if (s.HasSpot) Check(); else Remove();
        }

        internal static void Denied(string why)
        {
            // A null or empty reason shows nothing and plays no buzz.
            if (string.IsNullOrEmpty(why)) return;
            HUDManager.Instance?.DisplayTip("Ship Medbay", why, true, false, "LC_Tip1");
            Play(Sounds.Buzz, 0.8f);
        }

        internal static void Healed(PlayerControllerB p)
        {
            Play(Sounds.Chime, 1f);
            // A flare of 1.5 fades at 1.5 per second, so it lasts one second; Revived's 2.5 lasts
            // about 1.7 s.
            _glow = 1.5f;
        }

        internal static void Revived(PlayerControllerB p)
        {
            Play(Sounds.Surge, 1f);
            Play(Sounds.Chime, 0.8f);
            _glow = 2.5f;
        }

        private static void OnConsole()
        {
            // Presses only count while the pod is idle, so a revive cannot be asked for during a
            // visit.
            if (Host.State.Mode != Idle) return;
            PlayerControllerB body = BodyHere();
            if (body != null) Net.Request(AskRevive, Host.Index(body));
        }

        // --- per frame (local) -----------------------------------------------------------

        internal static void Tick()
        {
            MedState s = Host.State;
            PlayerControllerB me = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;

            // The hum and the tip change only when the visit changes.
            if (s.Mode != _shownMode || s.Subject != _shownSubject)
            {
                if (s.Mode != Idle)
                {
                    if (_hum != null && !_hum.isPlaying) { _hum.volume = Plugin.Volume.Value; _hum.Play(); }
                    // The scanning tip shows only on the client of the player being healed.
                    if (me != null && s.Subject == Host.Index(me) && s.Mode == Healing)
                        HUDManager.Instance?.DisplayTip("Ship Medbay",
                            "Scanning. Stay in the pod.", false, false, "LC_Tip1");
                }
                else if (_hum != null) _hum.Stop();
                _shownMode = s.Mode;
                _shownSubject = s.Subject;
            }
            // Re-reads the volume every frame, so a settings change applies to a running hum at
            // once.
            if (_hum != null && _hum.isPlaying) _hum.volume = Plugin.Volume.Value;

            // During a visit the ring sweeps between the top and the bottom; it eases
            // towards its target rather than snapping.
            float target = Art.RingHigh;
            if (s.Mode != Idle)
            {
                // PingPong runs t from 0 to 1 and back; each sweep takes 1.4 s, so a full cycle
                // takes 2.8 s.
                float t = Mathf.PingPong(Time.time / 1.4f, 1f);
                // A revive sweeps down to RingLow; a heal only goes down to 0.35.
                target = Mathf.Lerp(Art.RingHigh, s.Mode == Reviving ? Art.RingLow : 0.35f, Mathf.SmoothStep(0f, 1f, t));
            }
            // Frame-rate-independent easing. At 60 fps, k is about 0.064 when idle (rate 4) and
            // about 0.28 during a visit (rate 20).
            float k = 1f - Mathf.Exp(-(s.Mode == Idle ? 4f : 20f) * Time.deltaTime);
            _ringY = Mathf.Lerp(_ringY, target, k);
            if (_ring != null)
                _ring.localPosition = new Vector3(0, _ringY, 0);

            // The glow flares after a heal or revive and fades; during a visit it pulses.
            _glow = Mathf.Max(0f, _glow - Time.deltaTime * 1.5f);
            Color col = s.Mode == Healing ? GlowHeal
                : s.Mode == Reviving ? GlowRevive : GlowIdle;
            // During a visit the pulse swings between 0.85 and 1.35 about 1.4 times a second.
            float pulse = s.Mode == Idle ? 1.0f : 1.10f + 0.25f * Mathf.Sin(Time.time * 9f);
            SetUnlit(_glowMat, col * (pulse + _glow));
            SetUnlit(_ringGlowMat, col * (s.Mode == Idle ? 0.6f : 1.6f) * (1f + _glow));

            // The glass clears while a living player stands near the idle pod.
            bool clearing = false;
            // Only while idle and built; during a visit the glass closes.
            if (s.Mode == Idle && Built)
                foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                    if (p != null && p.isPlayerControlled && !p.isPlayerDead && Near(p.transform.position))
                    { clearing = true; break; }
            // Clearing runs at 3 per second, so going from 1 to 0.12 takes about 0.29 s; sealing
            // runs at 1.2 per second and takes about 0.73 s.
            _seal = Mathf.MoveTowards(_seal, clearing ? 0.12f : 1f, Time.deltaTime * (clearing ? 3f : 1.2f));
            // The alpha of _BaseColor is what the transparent glass material shows.
            if (_glassMat != null) _glassMat.SetColor("_BaseColor", new Color(1f, 1f, 1f, _seal));

            // A hurt local player who stays in the pod for a moment asks for a visit,
            // once per stay.
            if (me != null && !me.isPlayerDead && me.isPlayerControlled && InPod(me.transform.position, 0f, true))
            {
                _inPodFor += Time.deltaTime;
                // Full health that is not critically injured needs nothing, so a healthy player
                // never triggers a request.
                bool needs = me.health < 100 || me.criticallyInjured;
                // The player must stay in the pod for 0.8 s; _askedThisVisit limits it to one
                // request until they step out.
                if (!_askedThisVisit && needs && s.Mode == Idle && _inPodFor > 0.8f)
                {
                    _askedThisVisit = true;
                    Net.Request(AskVisit, -1);
                }
            }
            else
            {
                _inPodFor = 0f;
                _askedThisVisit = false;
            }

            UpdateConsole(s, me);
        }

        // The console's hover text, and whether pressing it starts a revive.
        private static void UpdateConsole(MedState s, PlayerControllerB me)
        {
            if (_console == null) return;
            bool can = false;
            string text;
            // A dead local player, or no local player, sees no text and cannot press.
            if (me == null || me.isPlayerDead)
                text = "";
            else if (s.Mode == Healing)
                text = "Healing " + Name(s.Subject) + "...";
            else if (s.Mode == Reviving)
                text = "Reviving " + Name(s.Subject) + "...";
            else
            {
                // While idle, checks run in order: no body shows the daily summary, then used-up
                // revives, then the orbit rule, and only then is a revive offered.
                PlayerControllerB body = BodyHere();
                StartOfRound sor = StartOfRound.Instance;
                if (body == null)
                    text = "Medbay: " + Plural(s.FreeLeft, "free heal") + ", " + Plural(s.RevivesLeft, "revive") + " left today\nLay a body in the pod to revive";
                else if (s.RevivesLeft <= 0)
                    text = s.RevivesPerDay > 0 ? "Today's revive is used" : "Revives are switched off";
                else if (!s.ReviveInOrbit && sor != null && sor.inShipPhase)
                    text = "Revives only work landed on a moon";
                else
                {
                    can = true;
                    // Reads like "Revive <name> ($<cost>) : [E]", using the state's revive cost.
                    text = $"Revive {body.playerUsername} (${s.ReviveCost}) : [E]";
                }
            }
            // Writes to the trigger only when the text or enabled state changed.
            if (text == _tip && _console.interactable == can) return;
            _tip = text;
            _console.hoverTip = text;
            _console.disabledHoverTip = text;
            _console.interactable = can;
        }

        private static string Name(int i)
        {
            PlayerControllerB p = Host.Player(i);
            return p != null ? p.playerUsername : "a crewmate";
        }

        /// <summary>
        /// 1 gives "1 free heal", while 0 or 2 give "0 free heals" or "2 revives".
        /// </summary>
        private static string Plural(int n, string what) => n == 1 ? "1 " + what : $"{n} {what}s";

        private static void Play(AudioClip clip, float vol)
        {
            if (clip == null || _fx == null) return;
            // One-shots can overlap, so Revived's surge and chime play together.
            _fx.PlayOneShot(clip, vol * Plugin.Volume.Value);
        }

        // --- materials -------------------------------------------------------------------

        // A lit material to copy: one of the map screen's other materials, then any
        // HDRP/Lit material on the ship, then a fresh HDRP/Lit one.
        private static Material LitSource(StartOfRound sor)
        {
            ManualCameraRenderer scr = sor.mapScreen;
            if (scr != null && scr.mesh != null)
            {
                // Skips the material at the screen's own materialIndex, and matches shader names
                // that contain Lit but not Unlit.
                Material m = scr.mesh.sharedMaterials
                    .Where((x, i) => i != scr.materialIndex && x != null && x.shader != null
                        && x.shader.name.Contains("Lit") && !x.shader.name.Contains("Unlit"))
                    .FirstOrDefault();
                if (m != null) return m;
            }
            // The true argument includes inactive children in the search.
            Material lit = sor.elevatorTransform.GetComponentsInChildren<MeshRenderer>(true)
                .Select(r => r.sharedMaterial).FirstOrDefault(x => x != null && x.shader != null && x.shader.name == "HDRP/Lit");
            if (lit != null) return lit;
            // Can return null; Mat then falls back to a Standard material.
            return Shader.Find("HDRP/Lit") is Shader s ? new Material(s) : null;
        }

        // A copy of the source with its maps stripped and the given texture as its base.
        private static Material Mat(Material src, string name, Texture tex)
        {
            Material m = src != null ? new Material(src) : new Material(Shader.Find("Standard"));
            m.name = "ShipMedbay." + name;
            // Dropping the copied maps and their keywords leaves only the base texture, so the
            // source's normal, mask and height maps do not apply to the pod's UVs.
            foreach (string kw in new[] { "_NORMALMAP", "_NORMALMAP_TANGENT_SPACE", "_MASKMAP", "_DETAIL_MAP",
                "_EMISSIVE_COLOR_MAP", "_BENTNORMALMAP", "_HEIGHTMAP" })
                m.DisableKeyword(kw);
            foreach (string map in new[] { "_NormalMap", "_MaskMap", "_DetailMap", "_EmissiveColorMap", "_BentNormalMap", "_HeightMap" })
                if (m.HasProperty(map)) m.SetTexture(map, null);
            // A leftover emissive colour would paint flat glow over the albedo.
            if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", Color.black);
            // A white tint shows the texture in its own colours.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.15f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.5f);
            // Sets both the HDRP and the built-in texture names, so either kind of shader gets the
            // palette.
            if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", tex);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            return m;
        }

        /// <summary>
        /// Reads Root, so it must only be called while the pod is built, as Tick's Built check
        /// ensures. It accepts more than InPod: x up to 0.9 and z up to 1.8 in front of the pod.
        /// </summary>
        private static bool Near(Vector3 world)
        {
            // A box around the pod and the space in front of it, in the pod's own frame.
            Vector3 p = Root.transform.InverseTransformPoint(world);
            return Mathf.Abs(p.x) < 0.9f && p.z > -0.51f && p.z < 1.8f && p.y > -0.5f && p.y < 1.5f;
        }

        private static Material GlassMat(Material body)
        {
            // Returns no glass for a material without an HDRP surface-type property.
            if (body == null || !body.HasProperty("_SurfaceType")) return null;
            Material m = new Material(body);
            m.name = "ShipMedbay.Glass";
            m.SetFloat("_SurfaceType", (float)SurfaceType.Transparent);
            m.SetFloat("_BlendMode", 0f);  // Alpha
            m.SetFloat("_AlphaCutoffEnable", 0f);
            m.SetFloat("_DoubleSidedEnable", 1f);
            m.SetFloat("_TransparentZWrite", 0f);
            m.SetFloat("_EnableFogOnTransparent", 1f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.92f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            // ValidateMaterial sets the keywords that go with the new surface type.
            try { HDMaterial.ValidateMaterial(m); }
            catch (Exception e) { Plugin.Debug("glass material: " + e.Message); }
            // Forces at least the transparent queue, so the glass draws after opaque geometry.
            if (m.renderQueue < (int)RenderQueue.Transparent) m.renderQueue = (int)RenderQueue.Transparent;
            return m;
        }

        // Plain HDRP/Unlit, so the glow does not depend on the scene's lighting.
        private static Material UnlitMat(string name, Color c)
        {
            Shader sh = Shader.Find("HDRP/Unlit");
            // With no HDRP/Unlit shader the glow material stays null, and SetUnlit ignores it.
            if (sh == null) return null;
            Material m = new Material(sh);
            m.name = "ShipMedbay." + name;
            try { HDMaterial.ValidateMaterial(m); }
            catch (Exception e) { Plugin.Debug("unlit material: " + e.Message); }
            SetUnlit(m, c);
            return m;
        }

        private static void SetUnlit(Material m, Color c)
        {
            if (m == null) return;
            // Channels are clamped to 0..1 before the gamma conversion, so flares beyond full
            // brightness saturate. For example, GlowHeal's blue of 1.0 times a pulse of 1.35 still
            // ends at 1.
            m.SetColor("_UnlitColor", new Color(Mathf.LinearToGammaSpace(Mathf.Clamp01(c.r)),
                Mathf.LinearToGammaSpace(Mathf.Clamp01(c.g)), Mathf.LinearToGammaSpace(Mathf.Clamp01(c.b)), 1f));
        }
    }
}
