/*
 * Tests for each job of the mode, driven from the host's seat (actor 1). Each test calls Start or
 * Load to build a room of the given size with a chosen impostor actor and optional config text,
 * then moves to the level with ToLevel. Inputs come in as key presses, clicks or RPCs received on
 * View. The assertions read back the RPCs sent to each actor (Sent), the notices, the labels and
 * the scene objects. Role bytes are 1 for crew and 2 for impostor, and the outcome's first byte
 * uses the same values for the winning side.
 */
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

/// <summary>One test for each job of the mode, played as the host (actor 1) would see it.</summary>
public class JobTests : PluginTest
{
    [Fact]
    public void SettingsComeFromTheConfigFileAndMissingOnesAreWritten()
    {
        // The config sets only KillRange, so the file the plugin writes must keep that value and
        // add defaults such as MeetingDuration = 60.
        Start(2, impostor: 1, config: "[Kill]\nKillRange = 5\n");
        string written = File.ReadAllText("BepInEx/config/FenriVia.Vellaza.cfg");
        Assert.Contains("KillRange = 5", written);
        Assert.Contains("MeetingDuration = 60", written);
        ToLevel();
        // At 4 units the target is outside a default reach but inside the configured range of 5,
        // so the kill proves the file was read.
        Avatar(2).transform.position = new Vector3(4f, 0f, 0f);
        Press(KeyCode.G);
        Assert.True(Dead(2));
    }

    [Fact]
    public void SessionStartsOnceEveryoneIsReadyAndTheRoleShowsWithTheHud()
    {
        Load(3);
        Assert.Contains("Waiting until every player is ready...", Engine.Labels);
        // The role label must wait until the loading screen is hidden again, even though roles are
        // already sent.
        LoadingUI.instance.gameObject.SetActive(true);
        View.Receive(P(2), "VellazaReportReady");
        Step();
        // With only actor 2 ready, no role goes out, because assignment waits until every remote
        // player has reported ready.
        Assert.Empty(Sent("VellazaReceiveRole", 2));
        View.Receive(P(3), "VellazaReportReady");
        Step();
        // The first argument of each role message is the role byte, and 2 counts as impostor.
        var remoteImpostors = new[] { 2, 3 }.Count(actor => (byte)Sent("VellazaReceiveRole", actor).Single()[0] == 2);
        Assert.DoesNotContain(Engine.Labels, label => label.StartsWith("You are"));
        LoadingUI.instance.gameObject.SetActive(false);
        Step();
        bool hostImpostor = Engine.Labels.Contains("You are the impostor");
        Assert.True(hostImpostor || Engine.Labels.Contains("You are crew"));
        // Exactly one of the three players is the impostor, whether that is the host or a remote
        // player.
        Assert.Equal(1, remoteImpostors + (hostImpostor ? 1 : 0));
    }

    [Fact]
    public void RunLeavingTheLobbyOpensInTheShopUntilASessionRuns()
    {
        Load(1);
        // Loading alone leaves the run in the shop, and only a lobby stage turns into a level when
        // the level starts.
        Assert.Equal(RunManager.Stage.Shop, RunManager.instance.stage);
        RunManager.instance.stage = RunManager.Stage.Lobby;
        ToLevel();
        Assert.Equal(RunManager.Stage.Level, RunManager.instance.stage);
    }

    [Fact]
    public void CompletedLevelAwardsPointsOnceAndOpensAMeetingInTheShop()
    {
        Start(3, impostor: 2);
        ToLevel();
        RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.RunLevel);
        // The level end and the shop change both fire, yet points are given only once: actor 2,
        // the impostor, gets 2 and actor 3 gets 1.
        RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Shop);
        Assert.Equal(2, Points(2));
        Assert.Equal(1, Points(3));
        Step(2f);
        // The meeting starts between 2 and 2.6 seconds after the shop opens.
        Assert.Empty(Sent("VellazaMeetingStarted", 2));
        Step(0.6f);
        Assert.Single(Sent("VellazaMeetingStarted", 2));
    }

    [Fact]
    public void MeetingVoteEjectsTheImpostorAndTheCrewWins()
    {
        Start(3, impostor: 2);
        Meeting();
        var buttons = VoteButtons;
        // Buttons follow actor order with the host marked "(you)", and Skip comes last, so index 1
        // is Player 2.
        Assert.Equal(new[] { "Player 1 (you)", "Player 2", "Player 3", "Skip" }, Captions(buttons));
        buttons[1].onClick.Invoke();
        // Once the host has voted, every button is locked, so a second vote cannot be cast from
        // this screen.
        Assert.All(buttons, button => Assert.False(button.interactable));
        View.Receive(P(2), "VellazaRequestVote", 3);
        View.Receive(P(3), "VellazaRequestVote", 2);
        // All three votes are in, so the meeting resolves at once: 2 of the 3 votes eject actor 2,
        // the impostor, flagged "correct".
        Assert.Equal(new object[] { 2, true, "correct" }, Sent("VellazaMeetingResolved", 3).Single());
        Assert.Equal(new object[] { (byte)1, "victory_crew_caught" }, Sent("VellazaReceiveOutcome", 3).Single());
        Step();
        Assert.Empty(VoteButtons);
        Assert.Contains("Player 2 was the impostor", Engine.Labels);
    }

    [Fact]
    public void KillWithGCostsEnergyAndStartsAtLeastAnEightSecondCooldown()
    {
        // KillCooldown = 1 is set below the floor, and regen 0 keeps the energy reading exact.
        Start(3, impostor: 1, config: "[Kill]\nKillCooldown = 1\n[Energy]\nAnomalousEnergyRegen = 0\n");
        ToLevel();
        // The first G press only happens once 5 seconds have passed.
        Step(5f);
        Press(KeyCode.G);
        Assert.Contains("No crew member is in reach.", Engine.Labels);
        Avatar(2).transform.position = new Vector3(2f, 0f, 0f);
        Press(KeyCode.G);
        Assert.True(Dead(2));
        // The kill costs 35 energy: 100 minus 35 leaves 65.
        Assert.Equal("Energy 65/100", EnergyText);
        Avatar(3).transform.position = new Vector3(0f, 0f, 2f);
        // At 7 seconds after the kill the second kill is refused, and it succeeds at 8, so the
        // configured 1 second is raised to 8.
        Step(7f);
        Press(KeyCode.G);
        Assert.False(Dead(3));
        Step(1f);
        Press(KeyCode.G);
        Assert.True(Dead(3));
    }

    [Fact]
    public void AbilityMenuLeadsToTrapsAndMonsterCategoriesAndBack()
    {
        Start(1);
        ToLevel();
        Step(5f);
        Press(KeyCode.F);
        Assert.Contains("Abilities", Engine.Labels);
        // Clicks left of centre open Traps, clicks right of centre open Monsters, and 960,640 is
        // the back button.
        Click(648f, 540f);
        Assert.Contains("Small trap", Engine.Labels);
        Assert.Contains("45 energy", Engine.Labels);
        Click(960f, 640f);
        Assert.Contains("Abilities", Engine.Labels);
        Click(1272f, 540f);
        Assert.Contains("Dangerous", Engine.Labels);
        Click(960f, 330f);
        Assert.Contains("Mites", Engine.Labels);
        Assert.Contains("60 energy", Engine.Labels);
        Click(960f, 640f);
        Assert.Contains("Easy", Engine.Labels);
        Click(960f, 330f);
        // Choosing Easy and then the first entry summons a Drifter and closes the menu.
        Click(960f, 294f);
        Assert.True(Exists("Drifter(Clone)"));
        Assert.DoesNotContain("Mites", Engine.Labels);
        Press(KeyCode.F);
        RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.RunLevel);
        Step();
        // After a level change the cursor is hidden even though the menu had shown it.
        Assert.False(Cursor.visible);
    }

    [Fact]
    public void TrapIsPlacedFromTheMenuKillsCrewThatStepInAndExpires()
    {
        Start(3, impostor: 1, config: "[Traps]\nTrapLifetime = 1\n");
        ToLevel();
        Step(5f);
        // F opens the menu; Traps, then Small trap sit left of its centre; a left click places it.
        void PlaceTrap()
        {
            Press(KeyCode.F);
            Click(648f, 540f);
            Click(648f, 540f);
            Click(960f, 540f);
        }
        PlaceTrap();
        // Trap ids start at 1 and are announced to the other players.
        Assert.Equal(1, Sent("VellazaTrapPlaced", 2).Single()[0]);
        Assert.Contains("Trap placed.", Engine.Labels);
        Avatar(2).transform.position = new Vector3(0.5f, 0f, 3.2f);
        Step();
        Assert.True(Dead(2));
        Assert.Equal(new object[] { 1, 2 }, Sent("VellazaTrapTriggered", 3).Single());
        Assert.Contains("notice_trap_killed", Notices(2));
        // A trap that kills is removed at once.
        Assert.False(Exists("VellazaAnomalousTrap_1"));
        // The 20 second wait lets the next placement go through.
        Step(20f);
        PlaceTrap();
        Step(9f);
        // TrapLifetime = 1 is raised: after 9 seconds the second trap still stands, and at 10.5 it
        // has been removed and announced.
        Assert.True(Exists("VellazaAnomalousTrap_2"));
        Step(1.5f);
        Assert.Equal(2, Sent("VellazaTrapRemoved", 3).Single()[0]);
        Assert.False(Exists("VellazaAnomalousTrap_2"));
    }

    [Fact]
    public void MonsterCatalogReachesTheImpostorAndASummonSpawnsAheadOfTheNearestCrew()
    {
        // Regen 0 keeps the energy at exactly 100 minus what is spent.
        Start(2, impostor: 2, config: "[Energy]\nAnomalousEnergyRegen = 0\n[Monsters]\nMonsterEnergyCost = 30\n");
        ToLevel();
        View.Receive(P(2), "VellazaRequestMonsterCatalog");
        var catalog = Sent("VellazaReceiveMonsterCatalog", 2).Single();
        Assert.Equal(new[] { "Drifter", "Mites", "Stalker", "Warden" }, catalog[0]);
        // The second array holds the costs, and Drifter uses the configured 30.
        Assert.Equal(new[] { 30, 50, 55, 80 }, catalog[1]);
        Assert.Equal(new[] { 1, 1, 2, 3 }, catalog[2]);
        View.Receive(P(2), "VellazaRequestSpawnMonster", "Warden");
        var spawned = Resources.FindObjectsOfTypeAll<GameObject>().Single(obj => obj.name == "Warden(Clone)");
        // The expected spawn point is 8 units along z and 0.5 up from the origin.
        Assert.Equal(new Vector3(0f, 0.5f, 8f), spawned.transform.position);
        Assert.Equal(20f, Sent("VellazaReceiveProgress", 2).Last()[2]);
        // Warden costs 80, which leaves 20 energy, and it starts a 45 second cooldown.
        Assert.Equal(new object[] { (byte)1, 45f }, Sent("VellazaReceiveCooldown", 2).Single());
        View.Receive(P(2), "VellazaRequestSpawnMonster", "Drifter");
        Step(45.1f);
        View.Receive(P(2), "VellazaRequestSpawnMonster", "Stalker");
        // Drifter is refused during the cooldown, and after 45.1 seconds Stalker, at 55, is
        // refused because only 20 energy is left.
        Assert.Equal(new[] { "notice_monster_summoned", "notice_monster_cooldown", "notice_monster_energy" }, Notices(2));
    }

    [Fact]
    public void EnergyRegeneratesOnTheHostAtMostThreePerSecondAndTheHudShowsIt()
    {
        Start(1, config: "[Energy]\nAnomalousEnergyRegen = 10\n");
        ToLevel();
        View.Receive(P(1), "VellazaRequestSpawnMonster", "Drifter");
        Step(5f);
        // "Energy 65/100" splits on space and slash into Energy, 65 and 100, so index 1 is the
        // current value, which must fall between 71 and 75.
        Assert.InRange(int.Parse(EnergyText.Split(' ', '/')[1]), 71, 75);
    }

    [Fact]
    public void ImpostorWinsWhenNoCrewIsLeftAndTheNextRoundKeepsPoints()
    {
        Start(2, impostor: 2);
        ToLevel();
        Avatar(2).transform.position = new Vector3(1f, 0f, 0f);
        // Actor 2 is 1 unit away, so the host accepts its kill request on actor 1, the only crew
        // left.
        View.Receive(P(2), "VellazaRequestKill", 1);
        Assert.True(Dead(1));
        Assert.Equal(new object[] { (byte)2, "victory_impostor" }, Sent("VellazaReceiveOutcome", 2).Single());
        Assert.Equal(1, Points(2));
        Step(1f);
        Assert.Contains("Impostor victory", Engine.Labels);
        Step(5f);
        // 5 seconds after the victory label, a new round begins in the shop: the host is alive
        // again, a second role is sent and the point stays.
        Assert.Equal(RunManager.Stage.Shop, RunManager.instance.stage);
        Assert.False(Dead(1));
        Assert.Equal(2, Sent("VellazaReceiveRole", 2).Length);
        Assert.Equal(1, Points(2));
    }

    [Fact]
    public void LateJoinerIsCrewAndTheImpostorLeavingGivesTheCrewTheWin()
    {
        Start(2, impostor: 2);
        var late = World.Join(3);
        View.Receive(late, "VellazaReportReady");
        // A player who joins after roles are given is always made crew.
        Assert.Equal((byte)1, Sent("VellazaReceiveRole", 3).Single()[0]);
        Object.Destroy(Avatar(2).gameObject);
        // When the impostor leaves and no impostor is left, the crew wins with the reason
        // "victory_crew_left".
        PhotonNetwork.CurrentRoom.RemovePlayer(P(2));
        Step();
        Assert.Equal(new object[] { (byte)1, "victory_crew_left" }, Sent("VellazaReceiveOutcome", 3).Single());
    }

    [Fact]
    public void LeavingTheRoomResetsTheSession()
    {
        Start(1);
        Step(5.5f);
        Assert.DoesNotContain("You are the impostor", Engine.Labels);
        var room = PhotonNetwork.CurrentRoom;
        // Clearing the room tears down the session, so the energy object disappears.
        PhotonNetwork.CurrentRoom = null;
        Step();
        Assert.False(Exists("VellazaAnomalousEnergy"));
        PhotonNetwork.CurrentRoom = room;
        Step(0.2f);
        // Restoring the room starts a new session, and the role shows within 0.2 seconds.
        Assert.Contains("You are the impostor", Engine.Labels);
    }
}
