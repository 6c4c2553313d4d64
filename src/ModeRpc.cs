/*
 * Carries the mode's messages over Photon. Each internal send method packs its values into an RPC
 * addressed by method name, and the matching [PunRPC] handler on the receiving client unpacks them
 * and calls ModeRuntime. Requests travel to the master client, whose handlers pass the sender's
 * actor number on to the runtime. Replies go either to one chosen player (role, progress, catalog,
 * notices) or to the other clients (meetings, outcome, cooldowns, traps). Nothing can be sent
 * until Bind has supplied the view and the runtime.
 */
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace FenriVia
{
    /// <summary>
    /// The mode's network side, added to the object that holds PunManager's PhotonView. Requests
    /// go to the master client, which takes the acting actor from the message's sender, never from
    /// an argument. Enums travel as bytes.
    /// </summary>
    internal sealed class ModeRpc : MonoBehaviour
    {
        /// <summary>
        /// Null until Bind runs; every send method dereferences it.
        /// </summary>
        private PhotonView _view;
        private ModeRuntime _runtime;

        /// <summary>
        /// PUN looks for [PunRPC] methods on the components of the PhotonView's own GameObject, so
        /// this component only receives calls when it sits on the same object as the view passed
        /// here.
        /// </summary>
        internal void Bind(PhotonView view, ModeRuntime runtime)
        {
            _view = view;
            _runtime = runtime;
        }

        /// <summary>
        /// Each string must equal the name of a handler below; a mismatch only shows up when the
        /// message arrives. When the local player is the master client, PUN runs the handler
        /// locally.
        /// </summary>
        internal void ReportReady() { _view.RPC("VellazaReportReady", RpcTarget.MasterClient); }
        internal void RequestVote(int candidate) { _view.RPC("VellazaRequestVote", RpcTarget.MasterClient, candidate); }
        internal void RequestKill(int target) { _view.RPC("VellazaRequestKill", RpcTarget.MasterClient, target); }
        internal void RequestPlaceTrap(int kind, Vector3 position) { _view.RPC("VellazaRequestPlaceTrap", RpcTarget.MasterClient, kind, position); }
        internal void RequestSpawnMonster(string name) { _view.RPC("VellazaRequestSpawnMonster", RpcTarget.MasterClient, name); }
        internal void RequestMonsterCatalog() { _view.RPC("VellazaRequestMonsterCatalog", RpcTarget.MasterClient); }

        /// <summary>
        /// Sent to that one player only, so no other client learns the role. The byte cast is
        /// needed because PUN cannot serialize the enum, and VellazaReceiveRole casts it back.
        /// </summary>
        internal void AssignRole(Player player, PlayerRole role) { _view.RPC("VellazaReceiveRole", player, (byte)role); }

        /// <summary>
        /// The argument order must match VellazaReceiveProgress's parameter list exactly, because
        /// PUN matches RPC arguments by position and type.
        /// </summary>
        internal void SendProgress(Player player, PlayerRole role, int points, float energy, float energyMax, int voteWeight, int shields, int meetingBonus, int knifeLevel)
        {
            _view.RPC("VellazaReceiveProgress", player, (byte)role, points, energy, energyMax, voteWeight, shields, meetingBonus, knifeLevel);
        }

        /// <summary>
        /// Three parallel arrays: index i of names, costs and categories describes the same
        /// monster, so all three need the same length.
        /// </summary>
        internal void SendMonsterCatalog(Player player, string[] names, int[] costs, int[] categories)
        {
            _view.RPC("VellazaReceiveMonsterCatalog", player, names, costs, categories);
        }

        internal void NotifyPlayer(Player player, string key, string[] args) { _view.RPC("VellazaReceiveNotice", player, key, args); }

        // The host applies these itself; the trap placement alone reaches it through the RPC.
        internal void StartMeeting(double deadline, int[] eligible) { _view.RPC("VellazaMeetingStarted", RpcTarget.Others, deadline, eligible); }
        internal void ResolveMeeting(int ejected, bool correct, string resultKey) { _view.RPC("VellazaMeetingResolved", RpcTarget.Others, ejected, correct, resultKey); }
        internal void SetOutcome(SessionOutcome outcome, string messageKey) { _view.RPC("VellazaReceiveOutcome", RpcTarget.Others, (byte)outcome, messageKey); }
        internal void BroadcastCooldown(byte ability, float duration) { _view.RPC("VellazaReceiveCooldown", RpcTarget.Others, ability, duration); }
        internal void BroadcastTrapTriggered(int trapId, int actor) { _view.RPC("VellazaTrapTriggered", RpcTarget.Others, trapId, actor); }
        internal void BroadcastTrapRemoved(int trapId) { _view.RPC("VellazaTrapRemoved", RpcTarget.Others, trapId); }
        internal void BroadcastTrapPlaced(int id, Vector3 position, double expiresAt, int kind) { _view.RPC("VellazaTrapPlaced", RpcTarget.All, id, position, expiresAt, kind); }

        /// <summary>
        /// PUN fills in the trailing PhotonMessageInfo parameter, which must come last, so the
        /// sender's actor number cannot be set by any argument the caller passes.
        /// </summary>
        [PunRPC] private void VellazaReportReady(PhotonMessageInfo info) { _runtime.OnClientReady(info.Sender.ActorNumber); }
        [PunRPC] private void VellazaRequestVote(int candidate, PhotonMessageInfo info) { _runtime.OnVoteReceived(info.Sender.ActorNumber, candidate); }
        [PunRPC] private void VellazaRequestKill(int target, PhotonMessageInfo info) { _runtime.HostHandleKill(info.Sender.ActorNumber, target); }
        [PunRPC] private void VellazaRequestPlaceTrap(int kind, Vector3 position, PhotonMessageInfo info) { _runtime.HostHandlePlaceTrap(info.Sender.ActorNumber, kind, position); }
        [PunRPC] private void VellazaRequestSpawnMonster(string name, PhotonMessageInfo info) { _runtime.HostHandleSpawnMonster(info.Sender.ActorNumber, name); }
        [PunRPC] private void VellazaRequestMonsterCatalog(PhotonMessageInfo info) { _runtime.HostSendMonsterCatalog(info.Sender.ActorNumber); }

        [PunRPC] private void VellazaReceiveRole(byte role) { _runtime.ReceiveRole((PlayerRole)role); }

        [PunRPC]
        private void VellazaReceiveProgress(byte role, int points, float energy, float energyMax, int voteWeight, int shields, int meetingBonus, int knifeLevel)
        {
            _runtime.ReceiveProgress((PlayerRole)role, points, energy, energyMax, voteWeight, shields, meetingBonus, knifeLevel);
        }

        [PunRPC] private void VellazaReceiveMonsterCatalog(string[] names, int[] costs, int[] categories) { _runtime.ReceiveMonsterCatalog(names, costs, categories); }
        [PunRPC] private void VellazaReceiveNotice(string key, string[] args) { _runtime.ReceiveNotice(key, args); }
        [PunRPC] private void VellazaMeetingStarted(double deadline, int[] eligible) { _runtime.ReceiveMeetingStarted(deadline, eligible); }
        [PunRPC] private void VellazaMeetingResolved(int ejected, bool correct, string resultKey) { _runtime.ReceiveMeetingResolved(ejected, correct, resultKey); }
        [PunRPC] private void VellazaReceiveOutcome(byte outcome, string messageKey) { _runtime.ReceiveOutcome((SessionOutcome)outcome, messageKey); }
        [PunRPC] private void VellazaReceiveCooldown(byte ability, float duration) { _runtime.ReceiveCooldown(ability, duration); }
        [PunRPC] private void VellazaTrapTriggered(int trapId, int actor) { _runtime.ReceiveTrapTriggered(trapId, actor); }
        [PunRPC] private void VellazaTrapRemoved(int trapId) { _runtime.ReceiveTrapRemoved(trapId); }
        [PunRPC] private void VellazaTrapPlaced(int id, Vector3 position, double expiresAt, int kind) { _runtime.ReceiveTrapPlaced(id, position, expiresAt, kind); }
    }
}
