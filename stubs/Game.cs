// Stand-in for the game's own classes that the plug-in and its host touch.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public int creditsWorth;
    public bool isScrap;
    public string[] toolTips;
    public Sprite itemIcon;
    public GameObject spawnPrefab;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new();
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public AllItemsList allItemsList;
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts;

    private void Awake() => Instance = this;
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    public GameObject[] insideAINodes;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound()
    {
        foreach (var prop in FindObjectsOfType<GrabbableObject>().Where(p => p.itemProperties.isScrap && !p.isInShipRoom))
        {
            Destroy(prop.gameObject);
        }
    }
}

public class GrabbableObject : MonoBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool isInShipRoom;
    public PlayerControllerB playerHeldBy;

    /// <summary>
    /// Does nothing in this stub, unlike the game's GrabbableObject.Start, which sets the object
    /// up.
    /// </summary>
    public virtual void Start() { }
    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
}

public class ShipTeleporter : MonoBehaviour
{
    public bool isInverseTeleporter;

    public void BeamUpPlayer(PlayerControllerB player)
    {
        player.TeleportPlayer(transform.position);
        player.isInHangarShipRoom = true;
    }
}

public class Landmine : MonoBehaviour
{
    // Hurts the running peer's own player.
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect, float killRange, float damageRange)
    {
        ulong id = NetworkManager.Singleton == null ? NetworkManager.ServerClientId : NetworkManager.Singleton.LocalClientId;
        var player = StartOfRound.Instance.allPlayerScripts.First(p => p.playerClientId == id);
        float distance = (player.transform.position - explosionPosition).magnitude;
        if (distance < killRange) player.KillPlayer();
        else if (distance < damageRange) player.DamagePlayer(50);
    }
}

public class Terminal : MonoBehaviour
{
    public Item[] buyableItemsList;
    public int[] itemSalesPercentages;
    public TerminalNodesList terminalNodes;
    public int groupCredits;
    public List<int> orderedItemsFromTerminal = new();
    public TerminalNode currentNode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    // Runs a typed line and returns the text shown.
    public string ParsePlayerSentence(string sentence)
    {
        var words = sentence.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        TerminalKeyword Word(int i) => i < words.Length ? terminalNodes.allKeywords.FirstOrDefault(k => k.word == words[i]) : null;
        var first = Word(0);
        // A confirmation node waits for one of its options.
        var node = currentNode != null && currentNode.isConfirmationNode ? currentNode.terminalOptions.FirstOrDefault(o => o.noun == first)?.result : null;
        if (node == null && first != null)
        {
            var verb = first.isVerb ? first : first.defaultVerb;
            var noun = first.isVerb ? Word(1) : first;
            node = verb?.compatibleNouns.FirstOrDefault(n => n.noun == noun)?.result;
        }
        currentNode = node;
        if (node == null) return "[There was no action supplied with the word.]";
        if (node.buyItemIndex >= 0 && !node.isConfirmationNode)
        {
            groupCredits -= node.itemCost;
            orderedItemsFromTerminal.Add(node.buyItemIndex);
        }
        return node.displayText.Replace("[variableAmount]", "1").Replace("[totalCost]", "$" + node.itemCost).Replace("[playerCredits]", "$" + groupCredits);
    }
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords;
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText, isConfirmationNode, overrideOptions;
    public int maxCharactersToType, itemCost, playSyncedClip;
    public int buyItemIndex = -1;
    public CompatibleNoun[] terminalOptions;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public TerminalKeyword defaultVerb;
    public CompatibleNoun[] compatibleNouns;
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
    public CompatibleNoun(TerminalKeyword noun, TerminalNode result) { this.noun = noun; this.result = result; }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public ulong playerClientId;
        public int health = 100;
        public bool isPlayerDead, isInHangarShipRoom;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[5];

        // Scrap fits the first four slots only.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int FirstEmptyItemSlot(GrabbableObject attemptingGrab) =>
            Array.FindIndex(ItemSlots, 0, attemptingGrab.itemProperties.isScrap ? 4 : ItemSlots.Length, slot => slot == null);

        public void GrabObject(GrabbableObject item)
        {
            int slot = FirstEmptyItemSlot(item);
            if (slot < 0) return;
            ItemSlots[slot] = currentlyHeldObjectServer = item;
            item.playerHeldBy = this;
            item.transform.SetParent(transform, false);
            item.transform.localPosition = Vector3.zero;
        }

        public void DiscardHeldObject()
        {
            var item = currentlyHeldObjectServer;
            ItemSlots[Array.IndexOf(ItemSlots, item)] = currentlyHeldObjectServer = null;
            item.playerHeldBy = null;
            item.transform.SetParent(null, true);
        }

        public void DespawnHeldObject()
        {
            Destroy(currentlyHeldObjectServer.gameObject);
            DiscardHeldObject();
        }

        public void TeleportPlayer(Vector3 pos) => transform.position = pos;
        public void DamagePlayer(int damageNumber) { if ((health -= damageNumber) <= 0) KillPlayer(); }
        public void KillPlayer() { health = 0; isPlayerDead = true; }
    }
}
