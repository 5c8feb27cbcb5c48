/*
 * Builds a small ship scene for the plug-ins to find, with everything placed in ship-local
 * coordinates under an elevator transform that is moved and turned, so local and world positions
 * differ. It then loads the plug-ins and turns text commands into calls on the players, terminal,
 * round and the medbay's host state. Program calls Build before Load, so the scene already exists
 * when each plug-in is created. Run and Show look up the pod and its console by name on every
 * call, since the plug-in creates them and they are absent until then.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using ModMenu;
using NewShip;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// The host's part: one ship with an inner room, its fixtures against some walls, two players,
    /// credits and the HUD; the plug-ins loaded through the loader; and the world's commands.
    /// </summary>
    public class Ship
    {
        /// <summary>
        /// Parent of every fixture. It sits at world (5, 0.5, -3), turned 90 degrees about Y, so
        /// ship-local (1, 0, 0) is world (5, 0.5, -4).
        /// </summary>
        public Transform Elevator;
        public StartOfRound Round;
        public Terminal Terminal;
        /// <summary>
        /// Indexed by the commands' player number: index 0 is Alex with client id 0, index 1 is Sam
        /// with id 1.
        /// </summary>
        public PlayerControllerB[] Players;
        public NetworkManager Net;

        /// <summary>The room runs from -4 to 4 across, -2.5 to 2.5 deep and 0 to 3 high, ship-local.</summary>
        public static Ship Build(int localPlayer)
        {
            var s = new Ship();
            s.Elevator = new GameObject("HangarShip").transform;
            s.Elevator.position = new Vector3(5f, 0.5f, -3f);
            s.Elevator.rotation = Quaternion.Euler(0, 90f, 0);
            s.Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            s.Round.elevatorTransform = s.Elevator;

            // Layer 8 is Room in the engine's layer table. Each slab is 0.2 thick and lies outside
            // the room, so the floor's top is at 0 and the walls' inner faces are at x = ±4 and z
            // = ±2.5.
            Box("Floor", 8, new Vector3(0, -0.1f, 0), new Vector3(8.4f, 0.2f, 5.4f));
            Box("Ceiling", 8, new Vector3(0, 3.1f, 0), new Vector3(8.4f, 0.2f, 5.4f));
            Box("WallRight", 8, new Vector3(4.1f, 1.5f, 0), new Vector3(0.2f, 3f, 5.4f));
            Box("WallLeft", 8, new Vector3(-4.1f, 1.5f, 0), new Vector3(0.2f, 3f, 5.4f));
            Box("WallFront", 8, new Vector3(0, 1.5f, 2.6f), new Vector3(8.4f, 3f, 0.2f));
            Box("WallBack", 8, new Vector3(0, 1.5f, -2.6f), new Vector3(8.4f, 3f, 0.2f));
            // Matches the room exactly, 8 by 3 by 5 about (0, 1.5, 0). As a trigger it is skipped
            // by queries that ignore triggers.
            s.Round.shipInnerRoomBounds = Box("ShipInnerRoomBounds", 8, new Vector3(0, 1.5f, 0), new Vector3(8f, 3f, 5f));
            s.Round.shipInnerRoomBounds.isTrigger = true;

            // The front wall is crowded: terminal, lever and monitors. The door is in the left wall,
            // the suit rack and the charger stand against the back wall, and the right wall is clear.
            Fixture<HangarShipDoor>("Door", new Vector3(-3.9f, 1f, 0));
            s.Terminal = Fixture<Terminal>("Terminal", new Vector3(-2.6f, 0, 2.2f));
            s.Terminal.groupCredits = 600;
            // Layer 6 is Props. Parented to the terminal, so the centre is terminal-local: a
            // 1.2-tall body standing from the floor up.
            Box("TerminalBody", 6, new Vector3(0, 0.6f, 0), new Vector3(0.8f, 1.2f, 0.6f), s.Terminal.transform);
            // The body's half depth is 0.3, so a trigger at z = -0.35 sits just in front of its
            // room-side face, 1.1 high.
            Trigger(s.Terminal.transform, new Vector3(0, 1.1f, -0.35f));
            Trigger(Fixture<StartMatchLever>("Lever", new Vector3(-0.8f, 1f, 2.4f)).transform, Vector3.zero);
            s.Round.mapScreen = Screen("MapScreen", new Vector3(1.2f, 1.6f, 2.45f), new Vector3(1.6f, 0.9f, 0.05f));
            s.Round.securityCameraScreen = Screen("CameraScreen", new Vector3(2.6f, 1.6f, 2.45f), new Vector3(0.6f, 0.5f, 0.05f));
            foreach (float x in new[] { -3f, -2.6f, -2.2f }) Fixture<UnlockableSuit>("Suit", new Vector3(x, 1.2f, -2.3f));
            Fixture<ItemCharger>("Charger", new Vector3(3f, 1.2f, -2.4f));

            s.Players = new[] { Player("Alex", 0, new Vector3(1f, 0, 0)), Player("Sam", 1, new Vector3(-1f, 0, 0.5f)) };
            s.Round.allPlayerScripts = s.Players;
            new GameObject("HUDManager").AddComponent<HUDManager>();
            // Chooses the player this process controls: 0 for the host, 1 for the client.
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = s.Players[localPlayer];
            s.Net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            return s;

            // Parents the object and sets its local position before adding the component, so the
            // Awake that AddComponent runs already sees it in place inside the ship.
            T Fixture<T>(string name, Vector3 at) where T : Component
            {
                var g = new GameObject(name);
                g.transform.SetParent(s.Elevator, false);
                g.transform.localPosition = at;
                return g.AddComponent<T>();
            }

            // The object sits at its parent's origin and the collider's centre carries the offset.
            // With no parent given, the parent is the elevator.
            BoxCollider Box(string name, int layer, Vector3 at, Vector3 size, Transform parent = null)
            {
                var g = new GameObject(name) { layer = layer };
                g.transform.SetParent(parent ?? s.Elevator, false);
                var c = g.AddComponent<BoxCollider>();
                c.center = at; c.size = size;
                return c;
            }

            // Adds a 0.6 by 0.4 by 0.2 trigger box on layer 9, InteractableObject, carrying an
            // InteractTrigger, as a child of on, with at in its local space.
            void Trigger(Transform on, Vector3 at)
            {
                var t = Box("Trigger", 9, at, new Vector3(0.6f, 0.4f, 0.2f), on);
                t.isTrigger = true;
                t.gameObject.AddComponent<InteractTrigger>();
            }

            // The mesh holds only two opposite corners and no triangles. That is enough for
            // RecalculateBounds to give a box of exactly size centred on the screen, which the
            // renderer's bounds then use.
            ManualCameraRenderer Screen(string name, Vector3 at, Vector3 size)
            {
                var scr = Fixture<ManualCameraRenderer>(name, at);
                var mesh = new Mesh { vertices = new[] { size * -0.5f, size * 0.5f } };
                mesh.RecalculateBounds();
                scr.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                scr.mesh = scr.gameObject.AddComponent<MeshRenderer>();
                return scr;
            }

            // Players stay unparented. Their world position is computed once from the ship-local
            // point and does not follow the elevator afterwards.
            PlayerControllerB Player(string name, ulong id, Vector3 at)
            {
                var p = new GameObject(name).AddComponent<PlayerControllerB>();
                p.playerUsername = name; p.actualClientId = id;
                p.transform.position = s.Elevator.TransformPoint(at);
                return p;
            }
        }

        /// <summary>Mod Menu and the hull plug-in are optional.</summary>
        public static void Load(bool menu = true, bool hull = true)
        {
            // A switched-off optional plug-in becomes null and is filtered out. The Chainloader
            // orders the rest by their dependencies.
            var plugins = new[] { menu ? typeof(ModMenuPlugin) : null, hull ? typeof(NewShipPlugin) : null, typeof(ShipMedbay.Plugin) };
            Chainloader.Load(plugins.Where(t => t != null).ToArray());
        }

        /// <summary>
        /// Searched by name on each read. Null until an active object of that name exists.
        /// </summary>
        public static Transform Pod => GameObject.Find("ShipMedbay.Pod")?.transform;
        /// <summary>
        /// Counts only active triggers. SingleOrDefault gives null when there is none and throws
        /// when the pod holds more than one.
        /// </summary>
        public static InteractTrigger Console => Pod?.GetComponentsInChildren<InteractTrigger>(false).SingleOrDefault();

        /// <summary>Runs one of the world's commands (all but wait) and returns what it prints.</summary>
        public string Run(string line)
        {
            // Empty entries are dropped, so repeated spaces are harmless and a blank line returns
            // an empty string.
            var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return "";
            int P(int i) => int.Parse(w[i]);
            // Uses the invariant culture, so '1.5' parses the same under every system locale.
            float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
            switch (w[0])
            {
                case "credits": Terminal.groupCredits = P(1); return "credits " + Terminal.groupCredits;
                case "buy": return Terminal.BuyUnlockable("Medbay");
                case "info": return Terminal.Info("Medbay");
                case "hurt": Players[P(1)].DamagePlayer(P(2)); return $"{Players[P(1)].playerUsername} has {Players[P(1)].health} HP";
                case "kill": Players[P(1)].KillPlayer(); return Players[P(1)].playerUsername + " died";
                // Must stay ahead of the plain goto case, which would read 'pod' as an x
                // coordinate.
                case "goto" when w.Length > 2 && w[2] == "pod":
                    if (Pod == null) return "there is no pod";
                    Players[P(1)].transform.position = Pod.TransformPoint(new Vector3(0, 0.02f, 0.05f));
                    return Players[P(1)].playerUsername + " stands in the pod";
                case "goto": Players[P(1)].transform.position = new Vector3(F(2), F(3), F(4)); return Players[P(1)].playerUsername + " moved";
                case "drag":
                    var body = Players[P(1)].deadBody;
                    if (body == null) return Players[P(1)].playerUsername + " has no body";
                    bool toPod = w.Length > 2 && w[2] == "pod";
                    var to = toPod ? Pod : null;
                    if (toPod && to == null) return "there is no pod";
                    // Into the pod, the parts stack three wide. i = 0 goes to pod-local (-0.1,
                    // 0.1, 0), i = 2 to (0.1, 0.4, 0), i = 5 to (0.1, 0.85, 0), and i = 6 starts
                    // again at (-0.1, 0.1, 0). Otherwise every part goes to the same world point.
                    for (int i = 0; i < body.bodyParts.Length; i++)
                        body.bodyParts[i].position = to != null ? to.TransformPoint(new Vector3(0.1f * (i % 3 - 1), 0.1f + 0.15f * (i % 6), 0)) : new Vector3(F(2), F(3), F(4));
                    return Players[P(1)].playerUsername + "'s body was moved";
                case "press":
                    if (Console == null) return "there is no pod";
                    // Interacts as this process's local player, the one chosen in Build.
                    return Console.Interact(GameNetworkManager.Instance.localPlayerController) ? "pressed the console" : "the console doesn't respond";
                case "phase":
                    // Both flags follow one word: 'orbit' sets inShipPhase, 'leave' sets
                    // shipIsLeaving, and 'land' clears both.
                    Round.inShipPhase = w[1] == "orbit";
                    Round.shipIsLeaving = w[1] == "leave";
                    return "the ship is " + (w[1] == "orbit" ? "in orbit" : w[1] == "land" ? "landed" : "leaving");
                // The remaining words are joined back with single spaces, so a row label may
                // contain spaces.
                case "menu": return MenuApi.Press(string.Join(' ', w.Skip(1)));
                case "set": return MenuApi.Set(w[1], w[2]);
                case "hull": Applier.Fit(); return "a new hull is fitted";
                case "show": return Show();
                default: return "unknown command: " + line;
            }
        }

        /// <summary>
        /// Player and pod positions are shown in ship-local terms, so Alex starts at (1.00, 0.00,
        /// 0.00) whatever the elevator's placement.
        /// </summary>
        private string Show()
        {
            var m = ShipMedbay.Host.State;
            var text = $"medbay: mode {m.Mode} subject {m.Subject}, spot {m.HasSpot} at {m.Pos} facing {m.Normal}, "
                + $"{m.FreeLeft} free heals and {m.RevivesLeft} revives left, price {m.Price}";
            foreach (var p in Players)
                text += $"\nplayer {Array.IndexOf(Players, p)} {p.playerUsername}: {p.health} HP, {(p.isPlayerDead ? "dead" : "alive")}, at {Elevator.InverseTransformPoint(p.transform.position)}";
            text += "\ncredits " + Terminal.groupCredits;
            // Read once, since each access of Console searches the scene again.
            var console = Console;
            text += Pod == null ? "\npod: not built" : $"\npod: built at {Elevator.InverseTransformPoint(Pod.position)} facing {Elevator.InverseTransformDirection(Pod.forward)}";
            if (console != null) text += $"\nconsole: \"{console.hoverTip}\"{(console.interactable ? " (press E)" : "")}";
            return text;
        }
    }
}
