/*
 * Tests the plug-in through Round: settings, round start, store, calls, each failure, the network
 * relay, inventory and end of round. The static constructor runs once per process. It moves into a
 * temporary folder, writes a config file as a user would, then loads the plug-in and a first round
 * while capturing the console into StartLog. xUnit builds a new instance for each test, so the
 * instance constructor resets the failure and store settings and builds a fresh Round, which
 * clears the previous round's scene.
 */
using System;
using System.IO;
using System.Linq;
using EmergencyPhone;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static EmergencyPhone.EmergencyPhonePlugin;

/// <summary>One test a job on the example's round, then the rules the jobs rest on.</summary>
public class JobTests
{
    private const string ConfigPath = "BepInEx/config/com.lanrevio.emergencyphone.cfg";

    /// <summary>Logged while the plug-in loaded and the first round began.</summary>
    private static readonly string StartLog;

    private readonly Round round;

    // Harmony patches are process-wide: the plug-in is loaded once, from a file a user edited.
    static JobTests()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Directory.CreateDirectory("BepInEx/config");
        // Values a user would edit. The tests expect Price 300 to reach the item's worth and the
        // store price, and UseRenderedIcon true to try the rendered icon.
        File.WriteAllText(ConfigPath, "[Shop]\nPrice = 300\n[Use]\nUseRenderedIcon = true\n");
        // The first round starts inside Logged, so round-start messages land in StartLog along
        // with the load message.
        StartLog = Logged(() =>
        {
            Round.LoadPlugin();
            new Round();
        });
    }

    public JobTests()
    {
        FailuresEnabled.Value = SellInStore.Value = true;
        LongerChance.Value = BreakChance.Value = WrongButtonChance.Value = ExplodeChance.Value = EveryoneChance.Value = 0f;
        round = new Round();
    }

    private static string Logged(Action action)
    {
        var log = new StringWriter();
        Console.SetOut(log);
        action();
        return log.ToString();
    }

    private void Play(params string[] lines) => Array.ForEach(lines, line => round.Play(line));

    [Fact]
    public void Load_BindsEverySettingAndUsesTheEditedFile()
    {
        Assert.Contains("Emergency Phone 1.2.1 loaded.", StartLog);
        Assert.Equal(300, round.Phone.creditsWorth);
        Assert.Contains("[Failures]\n\n## Master switch.", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void RoundStart_TurnsTheOldPhoneIntoTheEmergencyPhone_OrWarnsWithoutOne()
    {
        Assert.Equal("Emergency Phone", round.Phone.itemName);
        Assert.Equal("Call the ship : Hold [RMB]", round.Phone.toolTips.Single());
        Assert.Equal(64, round.Phone.itemIcon.texture.width);
        Assert.Equal("Emergency Phone", round.Phone.spawnPrefab.GetComponent<ScanNodeProperties>().headerText);
        Assert.NotNull(round.Phone.spawnPrefab.GetComponent<PhoneUse>());

        // Made inactive so StartOfRound wakes inside Logged, with a list holding only the
        // flashlight, and the warning can be caught. The flashlight's icon stays unset.
        var game = new GameObject { activeSelf = false };
        game.AddComponent<StartOfRound>().allItemsList = new AllItemsList { itemsList = { round.Flashlight } };
        Assert.Contains("Couldn't find the vanilla phone item.", Logged(() => game.SetActive(true)));
        Assert.Null(round.Flashlight.itemIcon);
    }

    [Fact]
    public void RenderedIcon_ComesOutEmpty_TheLogoIsUsed()
    {
        // Camera.Render draws nothing and the pixels read back are blank, so with UseRenderedIcon
        // true the expected path is the logo fallback.
        Assert.Contains("Rendered phone icon came out empty; using the logo instead.", StartLog);
    }

    [Fact]
    public void SpawnedPhone_CarriesPhoneUseAndReadsEmergencyPhone()
    {
        Assert.NotNull(round.Found.GetComponent<PhoneUse>());
        Assert.Equal("Emergency Phone", round.Found.GetComponent<ScanNodeProperties>().headerText);
    }

    [Fact]
    public void Store_BuyConfirmDenyAndInfo()
    {
        Assert.Contains("EMERGENCY PHONE", round.Play("info emergency-phone"));
        Assert.Contains("Total cost of items: $300", round.Play("buy emergency-phone"));
        Assert.Contains("Cancelled", round.Play("deny"));
        // Deny leaves no confirmation pending, so this buy starts over. Confirming takes 300 of
        // the 1000 credits, leaving 700 and a delivered phone.
        Play("buy emergency-phone", "confirm");
        Assert.Equal(700, round.Terminal.groupCredits);
        Assert.NotNull(round.Bought);
    }

    [Fact]
    public void Store_ALaterStartUpdatesTheEntry_AndSellInStoreFalseLeavesItOut()
    {
        int keywords = round.Terminal.terminalNodes.allKeywords.Length;
        round.Terminal.buyableItemsList = new[] { round.Flashlight, round.Flashlight };
        Price.Value = 120;
        // Start runs again with price 120 and two buyable items. The quote stays $120 after Price
        // returns to 300, credits fall to 1000 - 120 = 880, and the keyword count doesn't grow.
        round.Terminal.Start();
        Price.Value = 300;
        Assert.Contains("$120", round.Play("buy emergency-phone"));
        Play("confirm");
        Assert.Equal(keywords, round.Terminal.terminalNodes.allKeywords.Length);
        Assert.Equal(880, round.Terminal.groupCredits);
        Assert.NotNull(round.Bought);

        SellInStore.Value = false;
        Assert.Contains("no action", new Round().Play("buy emergency-phone"));
    }

    [Fact]
    public void ScrapValue_BoughtPhoneGetsOneFromTheSettings_FoundPhoneKeepsItsOwn()
    {
        SellValueMin.Value = SellValueMax.Value = 55;
        Play("buy emergency-phone", "confirm");
        Assert.Equal(55, round.Bought.scrapValue);
        Assert.Equal(24, round.Found.scrapValue);
    }

    [Fact]
    public void Call_HoldingForHoldSecondsBeamsTheCallerUpAndUsesThePhone()
    {
        // Hold 1 runs 10 frames and doesn't connect. Hold 3 runs 30 frames, puts the player on the
        // teleporter and destroys the found phone.
        Play("hold 1");
        Assert.False(round.Player.isInHangarShipRoom);
        Play("hold 3");
        Assert.Equal(round.Teleporter.transform.position, round.Player.transform.position);
        Assert.True(round.Player.isInHangarShipRoom && round.Found == null);
    }

    [Fact]
    public void Call_WithOnlyAnInverseTeleporter_WarnsAndKeepsThePhone()
    {
        round.Teleporter.isInverseTeleporter = true;
        Assert.Contains("the ship needs a regular Teleporter", Logged(() => Play("hold 3")));
        Assert.False(round.Player.isInHangarShipRoom || round.Found == null);
    }

    [Fact]
    public void Failure_CallTakesLonger_ConnectsLater()
    {
        LongerChance.Value = 100f;
        Play("hold 3", "wait 3");
        Assert.False(round.Player.isInHangarShipRoom);
        Play("wait 3");
        Assert.True(round.Player.isInHangarShipRoom);
    }

    [Fact]
    public void Failures_PhoneBreaksOrEveryoneTeleports_NoneWhenDisabled()
    {
        BreakChance.Value = 100f;
        Play("hold 3");
        Assert.False(round.Player.isInHangarShipRoom || round.Found != null);

        BreakChance.Value = 0f;
        EveryoneChance.Value = 100f;
        var everyone = new Round();
        everyone.Play("hold 3");
        Assert.True(everyone.Teammate.isInHangarShipRoom);

        FailuresEnabled.Value = false;
        LongerChance.Value = BreakChance.Value = WrongButtonChance.Value = ExplodeChance.Value = 100f;
        var none = new Round();
        none.Play("hold 3");
        Assert.True(none.Player.isInHangarShipRoom && !none.Teammate.isInHangarShipRoom);
    }

    [Fact]
    public void Failure_WrongButton_LandsInTheFacility_UnlessThereIsNone()
    {
        WrongButtonChance.Value = 100f;
        Play("hold 3");
        Assert.Contains(round.Player.transform.position, RoundManager.Instance.insideAINodes.Select(n => n.transform.position));
        Assert.False(round.Player.isInHangarShipRoom || round.Found != null);

        var noFacility = new Round();
        // RoundManager.Instance is noFacility's own manager, set by Awake during its construction.
        // Emptying its nodes leaves the wrong button nowhere to send the player, and the call
        // lands in the ship.
        RoundManager.Instance.insideAINodes = new GameObject[0];
        noFacility.Play("hold 3");
        Assert.True(noFacility.Player.isInHangarShipRoom);
    }

    [Fact]
    public void Failure_PhoneExplodesAfterAFuse_SparingWhoDroppedItAndRan()
    {
        ExplodeChance.Value = 100f;
        // Drop moves the player 10 units away before the 3-second wait ends.
        Play("hold 3", "drop", "wait 3");
        Assert.False(round.Player.isPlayerDead || round.Found != null);
    }

    [Fact]
    public void CoOp_TheExplosionSpawnsOnceInEachPlayersGame()
    {
        ExplodeChance.Value = 100f;
        // The teammate stands 5.8 units from the player, who held the phone. The player dies, and
        // health 50 shows the teammate was hit exactly once.
        round.Teammate.transform.position = round.Player.transform.position + new Vector3(5.8f, 0, 0);
        Play("hold 3", "wait 3");
        Assert.True(round.Player.isPlayerDead);
        Assert.Equal(50, round.Teammate.health);
    }

    [Fact]
    public void PhoneNet_OfflineRunsHere_FromAClientGoesThroughTheHostToEveryone()
    {
        // Both players are hurt, not killed, by an explosion between them.
        var between = round.Player.transform.position + new Vector3(5.8f, 0, 0);
        round.Teammate.transform.position = between + new Vector3(5.8f, 0, 0);
        // With no Singleton the explosion runs only here, and Landmine hurts the host's player, id
        // 0. The blast is 5.8 units from both players and costs 50.
        NetworkManager.Singleton = null;
        PhoneNet.Broadcast(PhoneNet.Kind.Explode, between);
        Assert.Equal(new[] { 50, 100 }, new[] { round.Player.health, round.Teammate.health });

        // Sent from the client, the explosion reaches both games, so the player drops from 50 to 0
        // and the teammate from 100 to 50.
        NetworkManager.Singleton = round.Client;
        PhoneNet.Broadcast(PhoneNet.Kind.Explode, between);
        Assert.Equal(new[] { 0, 50 }, new[] { round.Player.health, round.Teammate.health });
    }

    [Fact]
    public void InventorySlot_ThePhoneIsNotScrapWhileASlotIsLookedUp()
    {
        // With the four scrap slots filled, slot 4 is open only to non-scrap items. Getting 4
        // shows the phone counts as non-scrap during the lookup, while isScrap reads true
        // afterwards.
        for (int i = 0; i < 4; i++)
        {
            round.Player.ItemSlots[i] = round.Found;
        }
        Assert.Equal(4, round.Player.FirstEmptyItemSlot(round.Found));
        Assert.True(round.Phone.isScrap);
    }

    [Fact]
    public void EndOfRound_ThePhoneIsNotDespawnedWithTheScrap()
    {
        // End of round destroys scrap outside the ship, yet the found phone survives and is still
        // marked scrap.
        Play("end");
        Assert.True(round.Found != null && round.Phone.isScrap);
    }
}
