// Stand-in for Photon PUN 2 (Photon.Pun) and Photon Realtime (Photon.Realtime): a room with its
// players and master client, and PhotonView RPCs. An RPC for the local player runs at once on the
// view's [PunRPC] methods; one for a remote player is recorded in PhotonNetwork.Sent, and
// PhotonView.Receive runs one that arrives from another client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        public int ActorNumber { get; }
        public string NickName { get; set; }
    }

    public class Room
    {
        private readonly Dictionary<int, Player> _players = new Dictionary<int, Player>();

        public Room(string name) { Name = name; }

        public string Name { get; }
        public int MasterClientId { get; set; }
        public IEnumerable<Player> Players => _players.Values;
        public Player GetPlayer(int id) => _players.TryGetValue(id, out var player) ? player : null;
        public void AddPlayer(Player player) { _players[player.ActorNumber] = player; }
        public void RemovePlayer(Player player) { _players.Remove(player.ActorNumber); }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender) { Sender = sender; }
        public Player Sender { get; }
    }

    public static class PhotonNetwork
    {
        public static Player LocalPlayer { get; set; }
        public static Room CurrentRoom { get; set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
        public static Player[] PlayerList => InRoom ? CurrentRoom.Players.OrderBy(player => player.ActorNumber).ToArray() : new Player[0];
        /// <summary>
        /// Local Unity time in this stub; PUN's PhotonNetwork.Time is the room's server clock, the
        /// same on every client.
        /// </summary>
        public static double Time => UnityEngine.Time.time;

        /// <summary>The RPCs sent to remote players, in order: the target, the method and its arguments.</summary>
        public static List<(Player Target, string Method, object[] Args)> Sent { get; } = new List<(Player, string, object[])>();
    }

    public class PhotonView : MonoBehaviour
    {
        /// <summary>
        /// Fewer types than PUN accepts; PUN also serializes Quaternion and its Hashtable, among
        /// others.
        /// </summary>
        private static readonly Type[] Serializable =
        {
            typeof(bool), typeof(byte), typeof(short), typeof(int), typeof(long), typeof(float), typeof(double),
            typeof(string), typeof(Vector2), typeof(Vector3), typeof(Player)
        };

        private MonoBehaviour[] _rpcTargets;

        public Player Owner { get; set; }

        public void RefreshRpcMonoBehaviourCache() { _rpcTargets = gameObject.GetComponents<MonoBehaviour>(); }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Check(parameters);
            foreach (var player in PhotonNetwork.PlayerList)
                if (target == RpcTarget.All || target == RpcTarget.Others && player != PhotonNetwork.LocalPlayer ||
                    target == RpcTarget.MasterClient && player == PhotonNetwork.MasterClient)
                    Deliver(player, methodName, parameters);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            Check(parameters);
            Deliver(targetPlayer, methodName, parameters);
        }

        /// <summary>Runs an RPC that arrives from another client.</summary>
        public void Receive(Player sender, string methodName, params object[] args)
        {
            if (_rpcTargets == null) RefreshRpcMonoBehaviourCache();
            foreach (var target in _rpcTargets)
            {
                var method = target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null || !method.IsDefined(typeof(PunRPC))) continue;
                var parameters = method.GetParameters();
                if (parameters.Length > 0 && parameters[parameters.Length - 1].ParameterType == typeof(PhotonMessageInfo))
                    args = args.Append(new PhotonMessageInfo(sender)).ToArray();
                method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
                return;
            }
            // This stub throws, where PUN logs an error when no component has the named RPC
            // method.
            throw new MissingMethodException("No [PunRPC] method " + methodName + " on the PhotonView's components.");
        }

        private void Deliver(Player target, string methodName, object[] parameters)
        {
            if (target == PhotonNetwork.LocalPlayer) Receive(target, methodName, parameters);
            else PhotonNetwork.Sent.Add((target, methodName, parameters));
        }

        // Photon's serializer refuses any other type, enums included.
        private static void Check(object[] parameters)
        {
            foreach (var type in parameters.Where(value => value != null).Select(value => value.GetType()))
                if (!Serializable.Contains(type.IsArray ? type.GetElementType() : type))
                    throw new ArgumentException("Photon cannot serialize " + type + ".");
        }
    }
}
