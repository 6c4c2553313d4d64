/*
 * Checks the rules the jobs rest on: how votes are counted and resolved, the host's checks on trap
 * requests, and a client that follows the host's RPCs. The first two tests run on the host. The
 * last one makes actor 2 the master, so the plugin acts as a client.
 */
using System.Linq;
using FenriVia;
using Photon.Pun;
using UnityEngine;
using Xunit;

/// <summary>The rules that the jobs rest on, and the client's side of them.</summary>
public class RuleTests : PluginTest
{
    [Fact]
    public void VotesCountOncePerVoterTiesAndSkipsEjectNoOneAndAWrongEjectionKillsCrew()
    {
        Start(3, impostor: 3, config: "[Meeting]\nMeetingDuration = 10\n");
        Meeting();
        // Only a voter's first vote counts: actor 2's second vote is ignored, so it is 1 skip
        // against 1 vote for actor 1, a tie.
        View.Receive(P(2), "VellazaRequestVote", -1);
        View.Receive(P(2), "VellazaRequestVote", 1);
        View.Receive(P(3), "VellazaRequestVote", 1);
        Step(5f);
        Assert.Empty(Sent("VellazaMeetingResolved", 2));
        // The host has not voted, so resolution waits for the 10 second meeting: nothing at 5
        // seconds, then a tie with no one ejected at 10.5.
        Step(5.5f);
        Assert.Equal(new object[] { -1, false, "tie" }, Sent("VellazaMeetingResolved", 2).Single());

        Meeting();
        foreach (var voter in new[] { 1, 2, 3 }) View.Receive(P(voter), "VellazaRequestVote", voter == 2 ? -1 : 2);
        Assert.Equal(new object[] { 2, false, "wrong" }, Sent("VellazaMeetingResolved", 3).Last());
        // Ejecting crew kills them, but with crew and the impostor both still alive, no outcome is
        // sent.
        Assert.True(Dead(2));
        Assert.Empty(Sent("VellazaReceiveOutcome", 3));

        Meeting();
        Assert.Equal(new[] { 1, 3 }, Sent("VellazaMeetingStarted", 3).Last()[1]);
        foreach (var voter in new[] { 1, 3 }) View.Receive(P(voter), "VellazaRequestVote", -1);
        // Only the living actors 1 and 3 take part, and skips alone resolve as "none", which is
        // kept apart from a tie.
        Assert.Equal(new object[] { -1, false, "none" }, Sent("VellazaMeetingResolved", 3).Last());
    }

    [Fact]
    public void HostChecksTrapRequestsForDistanceNaNSurfaceCooldownAndCost()
    {
        Start(2, impostor: 2, config: "[Traps]\nTrapEnergyCost = 40\nTrapCooldown = 1\n[Energy]\nAnomalousEnergyRegen = 0\n");
        ToLevel();
        void Place(int kind, float x, float y, float z) => View.Receive(P(2), "VellazaRequestPlaceTrap", kind, new Vector3(x, y, z));
        // In order, these test: too far away, a NaN coordinate counted as far, a height off the
        // surface, an accepted spot, and an immediate repeat.
        Place(0, 3f, 0.07f, 10f);
        Place(0, float.NaN, 0.07f, 0f);
        Place(0, 3f, 3f, 0f);
        Place(0, 3f, 0.07f, 2f);
        Place(0, 3f, 0.07f, 2f);
        // 2 seconds is still inside the cooldown even though TrapCooldown = 1, so the floor is
        // above 2 seconds.
        Step(2f);
        Place(0, 3f, 0.07f, 2f);
        Step(3.5f);
        // A kind 1 trap needs more than the 60 energy left after the 40 spent, and its refusal
        // carries "65".
        Place(1, 3f, 0.07f, 2f);
        Assert.Equal(new[] { "notice_trap_far", "notice_trap_far", "notice_trap_surface", "notice_trap_placed",
            "notice_trap_cooldown", "notice_trap_cooldown", "notice_not_enough" }, Notices(2));
        Assert.Equal(new[] { "65" }, Sent("VellazaReceiveNotice", 2).Last()[1]);
        Assert.Equal(new Vector3(3f, 0.07f, 2f), (Vector3)Sent("VellazaTrapPlaced", 2).Single()[1]);
    }

    [Fact]
    public void ClientReportsReadyVotesThroughTheHostAndShowsItsResults()
    {
        World.Build(2);
        // Making actor 2 the master turns the plugin into a client, so it reports ready to actor 2
        // instead of handing out roles.
        PhotonNetwork.CurrentRoom.MasterClientId = 2;
        new GameObject("BepInEx_Manager").AddComponent<FenriViaPlugin>();
        Step();
        Assert.Single(Sent("VellazaReportReady", 2));
        View.Receive(P(2), "VellazaReceiveRole", (byte)1);
        Step();
        Assert.Contains("You are crew", Engine.Labels);
        // The meeting message carries a deadline and the living actors, and the buttons are built
        // from that list plus Skip.
        View.Receive(P(2), "VellazaMeetingStarted", PhotonNetwork.Time + 30, new[] { 1, 2 });
        Step();
        var buttons = VoteButtons;
        Assert.Equal(new[] { "Player 1 (you)", "Player 2", "Skip" }, Captions(buttons));
        buttons[2].onClick.Invoke();
        // Skip is sent to the host as -1.
        Assert.Equal(-1, Sent("VellazaRequestVote", 2).Single()[0]);
        View.Receive(P(2), "VellazaMeetingResolved", -1, false, "none");
        Step();
        Assert.Empty(VoteButtons);
        Assert.Contains("No one was ejected", Engine.Labels);
        View.Receive(P(2), "VellazaReceiveOutcome", (byte)1, "victory_crew_caught");
        Step(4f);
        Assert.Contains("Crew victory", Engine.Labels);
    }
}
