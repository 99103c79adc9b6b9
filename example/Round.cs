/*
 * Builds a small game scene from nothing and plays it by text lines, so a test can run a round
 * against the loaded plug-in. The constructor first wipes every object except the plug-in and
 * creates a host peer and a client peer. It gives the client its own StartOfRound, then spawns the
 * teleporter, facility nodes, players, phone and terminal. The host's StartOfRound is filled while
 * inactive and woken last. Play either acts out hold, drop, wait or end, or types the line into
 * the terminal and delivers what was ordered. Status reports the outcome.
 */
using System;
using System.Globalization;
using System.Linq;
using EmergencyPhone;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

/// <summary>The host's part: a round as the game sets it up, on the stand-ins.</summary>
public class Round
{
    /// <summary>Seconds a frame lasts.</summary>
    private const float Frame = 0.1f;

    /// <summary>
    /// Peer with client id 1; a test makes it NetworkManager.Singleton to act from the teammate's
    /// game.
    /// </summary>
    public readonly NetworkManager Client;
    public readonly PlayerControllerB Player, Teammate;
    public readonly Item Phone, Flashlight;
    public readonly GrabbableObject Found;
    /// <summary>
    /// Null until a terminal order delivers the phone item; if several arrive in one line, the last
    /// one is kept.
    /// </summary>
    public GrabbableObject Bought;
    public readonly ShipTeleporter Teleporter;
    public readonly Terminal Terminal;

    /// <summary>As BepInEx does; the config file is under the current folder.</summary>
    public static void LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<EmergencyPhonePlugin>();

    public Round()
    {
        // Each round starts from an empty scene.
        foreach (var t in Object.FindObjectsOfType<Transform>().Where(t => t.GetComponent<EmergencyPhonePlugin>() == null))
        {
            Object.Destroy(t.gameObject);
        }

        var host = new NetworkManager(NetworkManager.ServerClientId);
        Client = new NetworkManager(1);
        // The teammate's game starts its round too: the plug-in's handler on the client.
        NetworkManager.Singleton = Client;
        new GameObject("StartOfRound (teammate)").AddComponent<StartOfRound>();
        // Set back to the host before anything else is built; the host's StartOfRound, woken
        // below, then replaces the teammate's as StartOfRound.Instance.
        NetworkManager.Singleton = host;

        Teleporter = Spawn<ShipTeleporter>("Teleporter", Vector3.zero);
        Spawn<RoundManager>("RoundManager", Vector3.zero).insideAINodes = new[]
        {
            new GameObject("AINode") { transform = { position = new Vector3(40, -100, 0) } },
            new GameObject("AINode") { transform = { position = new Vector3(60, -100, 20) } },
        };
        Player = Spawn<PlayerControllerB>("Player", new Vector3(20, -100, 0));
        Teammate = Spawn<PlayerControllerB>("Teammate", new Vector3(24, -100, 0));
        // Id 1 matches the client peer, so an explosion handled in the client's game hurts the
        // teammate rather than the player.
        Teammate.playerClientId = 1;

        Phone = new Item { itemName = "Old phone", isScrap = true };
        Flashlight = new Item { itemName = "Flashlight" };
        // The prefab is an ordinary prop at the origin. Switching it off keeps it out of
        // FindObjectsOfType, so frames give it no Start or Update and the end-of-round despawn
        // never reaches it.
        Phone.spawnPrefab = Prop(Phone, Vector3.zero, 0).gameObject;
        Phone.spawnPrefab.SetActive(false);
        Found = Prop(Phone, new Vector3(30, -100, 0), 24);

        // Built inactive so AddComponent doesn't run Awake before the item list and players are
        // set; SetActive(true) below then wakes it with them in place.
        var round = new GameObject("StartOfRound") { activeSelf = false };
        var start = round.AddComponent<StartOfRound>();
        start.allItemsList = new AllItemsList { itemsList = { Phone, Flashlight } };
        start.localPlayerController = Player;
        start.allPlayerScripts = new[] { Player, Teammate };
        round.SetActive(true);

        TerminalKeyword Word(string word, bool verb = false) => new TerminalKeyword { word = word, isVerb = verb };
        TerminalNode Node(string text, int index = -1) => new TerminalNode { displayText = text, buyItemIndex = index, itemCost = 15 };
        TerminalKeyword buy = Word("buy", true), info = Word("info", true), confirm = Word("confirm"), deny = Word("deny"), flashlight = Word("flashlight");
        flashlight.defaultVerb = buy;
        // The question node carries index 0 but is a confirmation node, so the terminal charges
        // nothing for it. Only the confirm answer charges 15 and orders buyableItemsList[0], the
        // flashlight.
        var order = Node("Order [variableAmount] flashlight for [totalCost]? CONFIRM or DENY.\n", 0);
        order.isConfirmationNode = true;
        order.terminalOptions = new[] { new CompatibleNoun(confirm, Node("Ordered. Balance: [playerCredits].\n", 0)), new CompatibleNoun(deny, Node("Cancelled order.\n")) };
        buy.compatibleNouns = new[] { new CompatibleNoun(flashlight, order) };
        info.compatibleNouns = new[] { new CompatibleNoun(flashlight, Node("FLASHLIGHT\n")) };
        Terminal = Spawn<Terminal>("Terminal", Vector3.zero);
        // The terminal recognises only words in allKeywords; any other word gets the no-action
        // reply.
        Terminal.terminalNodes = new TerminalNodesList { allKeywords = new[] { buy, info, confirm, deny, flashlight } };
        Terminal.buyableItemsList = new[] { Flashlight };
        Terminal.itemSalesPercentages = new[] { 100 };
        Terminal.groupCredits = 1000;
        // A zero-length frame runs Start on every active behaviour, Terminal.Start included,
        // without advancing time.
        MonoBehaviour.RunFrame(0f);
    }

    private static T Spawn<T>(string name, Vector3 at) where T : Component, new()
    {
        var thing = new GameObject(name);
        thing.transform.position = at;
        return thing.AddComponent<T>();
    }

    /// <summary>An item in the world: grab script, model and scan node.</summary>
    public GrabbableObject Prop(Item item, Vector3 at, int scrapValue)
    {
        var prop = Spawn<GrabbableObject>(item.itemName, at);
        prop.itemProperties = item;
        prop.scrapValue = scrapValue;
        prop.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        prop.gameObject.AddComponent<MeshRenderer>();
        prop.gameObject.AddComponent<ScanNodeProperties>().headerText = item.itemName;
        return prop;
    }

    /// <summary>Plays one input line; returns the terminal's text for a typed line.</summary>
    public string Play(string line)
    {
        // "hold 3" gives the words ["hold", "3"] and 3 seconds. With no second word, or one that
        // isn't a number, TryParse leaves seconds at 0 and Wait runs no frame. The invariant
        // culture makes "1.5" parse in any locale.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        float.TryParse(words.ElementAtOrDefault(1), CultureInfo.InvariantCulture, out var seconds);
        switch (words.FirstOrDefault())
        {
            case "hold":
                // Uses the bought phone when there is one, else the found one. A grab happens only
                // with empty hands, and GrabObject adds nothing when no slot is free.
                var phone = Bought != null ? Bought : Found;
                if (Player.currentlyHeldObjectServer == null && phone != null) Player.GrabObject(phone);
                // The right button stays pressed through every frame of the wait, so each Update
                // sees it held, and is released afterwards.
                Mouse.current.rightButton.isPressed = true;
                Wait(seconds);
                Mouse.current.rightButton.isPressed = false;
                return null;
            case "drop":
                if (Player.currentlyHeldObjectServer != null) Player.DiscardHeldObject();
                Player.transform.position += new Vector3(10, 0, 0);
                return null;
            case "wait":
                Wait(seconds);
                return null;
            case "end":
                RoundManager.Instance.DespawnPropsAtEndOfRound();
                return null;
        }
        var text = Terminal.ParsePlayerSentence(line);
        // Orders arrive next to the local player.
        foreach (var index in Terminal.orderedItemsFromTerminal)
        {
            // Each order appears 1 unit beside the local player with scrap value 0, built from the
            // item at the ordered index.
            var delivered = Prop(Terminal.buyableItemsList[index], Player.transform.position + new Vector3(1, 0, 0), 0);
            if (delivered.itemProperties == Phone) Bought = delivered;
        }
        Terminal.orderedItemsFromTerminal.Clear();
        MonoBehaviour.RunFrame(0f);
        return text;
    }

    public void Wait(float seconds)
    {
        // Frames last 0.1 s: 1 s runs 10 frames and 3 s runs 30, while 0.04 s rounds to 0 and runs
        // none.
        for (int i = 0; i < Math.Round(seconds / Frame); i++) MonoBehaviour.RunFrame(Frame);
    }

    /// <summary>The state of the round: credits, both players, both phones.</summary>
    public string[] Status() => new[]
    {
        "credits: " + Terminal.groupCredits,
        Describe("you", Player),
        Describe("teammate", Teammate),
        Describe("found phone", Found),
        Describe("bought phone", Bought),
    };

    private static string Describe(string who, PlayerControllerB player) =>
        $"{who}: at {player.transform.position}, health {player.health}, in the ship: {player.isInHangarShipRoom}";

    /// <summary>
    /// `is null` catches a phone never set, while the overloaded == also treats a destroyed object
    /// as null; so an unset phone reads "none" and a destroyed one reads "gone".
    /// </summary>
    private static string Describe(string what, GrabbableObject phone) =>
        phone is null ? what + ": none" : phone == null ? what + ": gone" :
        $"{what}: {(phone.playerHeldBy != null ? "held" : "lying at " + phone.transform.position)}, scrap value {phone.scrapValue}";
}
