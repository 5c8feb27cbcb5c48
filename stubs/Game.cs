// Stand-in for the game the plug-in runs in: the fields the plug-in reads and the few things a
// player does (take damage and die, leaving a body; move; press an interact trigger; buy a ship
// unlockable at the terminal; read its info text) and the ship's phase. It replicates nothing.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Events;

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public Transform elevatorTransform;
    public BoxCollider shipInnerRoomBounds;
    /// <summary>In orbit; false once landed on a moon.</summary>
    public bool inShipPhase = true;
    public bool shipIsLeaving;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public ManualCameraRenderer mapScreen, securityCameraScreen;
    public UnlockablesList unlockablesList = new UnlockablesList();
    private void Awake() { Instance = this; }
}

public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class UnlockableItem
{
    public string unlockableName;
    public bool hasBeenUnlockedByPlayer, alwaysInStock;
    /// <summary>The store's page for it: its price. The info page is shown by the terminal's info command.</summary>
    public TerminalNode shopSelectionNode, infoNode;
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public int itemCost;
}

public class Terminal : MonoBehaviour
{
    public int groupCredits, numberOfItemsInDropship;

    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits; numberOfItemsInDropship = numItemsInShip;
    }

    private static UnlockableItem Find(string name) =>
        StartOfRound.Instance?.unlockablesList.unlockables.Find(u => string.Equals(u.unlockableName, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Takes the price off the credits and unlocks it, or says why not.</summary>
    public string BuyUnlockable(string name)
    {
        var u = Find(name);
        if (u == null) return "There is no " + name + " in the store.";
        if (u.hasBeenUnlockedByPlayer) return "The " + u.unlockableName + " is already aboard.";
        int cost = u.shopSelectionNode?.itemCost ?? 0;
        if (groupCredits < cost) return $"You can't afford the {u.unlockableName} (${cost}; you have ${groupCredits}).";
        groupCredits -= cost;
        u.hasBeenUnlockedByPlayer = true;
        return $"Bought the {u.unlockableName} for ${cost}. ${groupCredits} left.";
    }

    public string Info(string name) => Find(name)?.infoNode?.displayText ?? "There is no " + name + " in the store.";
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    private void Awake() { Instance = this; }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        Console.WriteLine($"[tip{(isWarning ? ", warning" : "")}] {headerText}: {bodyText}");
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    private void Awake() { Instance = this; }
}

public class DeadBodyInfo : MonoBehaviour
{
    public int playerObjectId;
    public Rigidbody[] bodyParts;
}

public class InteractEvent : UnityEvent<PlayerControllerB> { }

public class InteractTrigger : MonoBehaviour
{
    public string hoverTip, disabledHoverTip;
    public Sprite hoverIcon;
    public bool interactable = true, oneHandedItemAllowed, twoHandedItemAllowed, holdInteraction, interactCooldown;
    public float cooldownTime;
    public InteractEvent onInteract, onInteractEarly, onStopInteract;

    /// <summary>A press runs onInteract only while the trigger is interactable.</summary>
    public bool Interact(PlayerControllerB player)
    {
        if (!interactable || onInteract == null) return false;
        onInteract.Invoke(player);
        return true;
    }
}

public class ManualCameraRenderer : MonoBehaviour
{
    public MeshRenderer mesh;
    public int materialIndex;
}

public class HangarShipDoor : MonoBehaviour { }
public class StartMatchLever : MonoBehaviour { }
public class ItemCharger : MonoBehaviour { }
public class ShipTeleporter : MonoBehaviour { }
public class PlaceableShipObject : MonoBehaviour { }
public class UnlockableSuit : MonoBehaviour { }

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public string playerUsername = "Player";
        public ulong actualClientId;
        public int health = 100;
        public bool isPlayerDead, isPlayerControlled = true, criticallyInjured;
        public Sprite grabItemIcon = new Sprite();
        public DeadBodyInfo deadBody;

        /// <summary>Health below 20 leaves the player critically injured; none left kills them.</summary>
        public void DamagePlayer(int damage)
        {
            if (isPlayerDead) return;
            health = Math.Max(0, health - damage);
            criticallyInjured = health < 20;
            if (health == 0) KillPlayer();
        }

        /// <summary>Leaves a body of ten parts where the player fell.</summary>
        public void KillPlayer()
        {
            if (isPlayerDead) return;
            isPlayerDead = true; isPlayerControlled = false; health = 0; criticallyInjured = false;
            var g = new GameObject("Body of " + playerUsername);
            deadBody = g.AddComponent<DeadBodyInfo>();
            deadBody.playerObjectId = Array.IndexOf(StartOfRound.Instance.allPlayerScripts, this);
            deadBody.bodyParts = new Rigidbody[10];
            for (int i = 0; i < 10; i++)
            {
                var part = new GameObject("part " + i);
                part.transform.SetParent(g.transform);
                part.transform.position = transform.position + new Vector3(0.05f * (i % 3 - 1), 0.12f * (i % 5), 0.05f * (i % 2));
                deadBody.bodyParts[i] = part.AddComponent<Rigidbody>();
            }
        }
    }
}
