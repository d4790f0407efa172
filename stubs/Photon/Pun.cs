// Stand-in for the networking library's PUN layer. Offline unless the host opens a room (HostRoom: a loopback TCP
// port, actor 1, master) or joins one (JoinRoom: the next actor). RaiseEvent reaches the receivers its options name,
// through the host's relay, and arrives through NetworkingClient.EventReceived on the receiver's next frame. View ids
// are allocated per actor (actor * 1000 + n) and found with PhotonView.Find; RPC calls the [PunRPC] method by name on
// the view's object, here at once and on the others when their next frame runs.
using System;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        /// <summary>The address the host listens on and guests connect to: this machine unless set otherwise.</summary>
        public static string ServerAddress = "localhost";

        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && LocalActor == MasterActor;
        public static Player MasterClient => InRoom ? new Player(MasterActor) : null;
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        public static int LocalActor { get; private set; }
        public static int MasterActor { get; private set; } = 1;
        /// <summary>The actors in the room, this one included.</summary>
        public static readonly List<int> Actors = new List<int>();
        /// <summary>Raised on the main thread when another actor joins or leaves the room.</summary>
        public static event Action<int> PlayerJoined, PlayerLeft;
        /// <summary>Every event this client raises: code, content, options.</summary>
        public static event Action<byte, object, RaiseEventOptions> Sent;

        private static Transport transport;
        private static int nextViewId;

        /// <summary>Host entry: opens a room on the port, as its first actor and master.</summary>
        public static void HostRoom(int port)
        {
            transport = Transport.Host(ServerAddress, port);
            Enter(1, new[] { 1 });
        }

        /// <summary>Host entry: joins the room on the port as the next actor.</summary>
        public static void JoinRoom(int port)
        {
            transport = Transport.Join(ServerAddress, port, out int actor, out int[] actors);
            Enter(actor, actors);
        }

        /// <summary>Host entry: a room without a transport, for playing one side of a session in tests.</summary>
        public static void Simulate(int localActor, params int[] actors)
        {
            transport?.Close();
            transport = null;
            Enter(localActor, actors);
        }

        /// <summary>Host entry: leaves the room and goes offline.</summary>
        public static void LeaveRoom()
        {
            transport?.Close();
            transport = null;
            CurrentRoom = null;
            Actors.Clear();
        }

        private static void Enter(int actor, int[] actors)
        {
            LocalActor = actor;
            MasterActor = 1;
            Actors.Clear();
            Actors.AddRange(actors);
            if (!Actors.Contains(actor)) Actors.Add(actor);
            CurrentRoom = new Room { PlayerCount = Actors.Count };
            nextViewId = 0;
        }

        // Runs on the main thread each frame: room changes, events and RPCs that arrived.
        internal static void Pump()
        {
            if (transport == null) return;
            foreach (Transport.Message m in transport.Drain())
            {
                switch (m.kind)
                {
                    case Transport.Kind.Joined:
                        if (!Actors.Contains(m.actor)) Actors.Add(m.actor);
                        CurrentRoom.PlayerCount = Actors.Count;
                        PlayerJoined?.Invoke(m.actor);
                        break;
                    case Transport.Kind.Left:
                        // The relay runs in the host's process: when the host leaves, a guest is left alone in the
                        // room, and the master role passes to it as the library hands it to a player still there.
                        foreach (int gone in m.actor == MasterActor ? Actors.FindAll(a => a != LocalActor) : new List<int> { m.actor })
                        {
                            Actors.Remove(gone);
                            CurrentRoom.PlayerCount = Actors.Count;
                            PlayerLeft?.Invoke(gone);
                        }
                        if (!Actors.Contains(MasterActor)) MasterActor = LocalActor;
                        break;
                    case Transport.Kind.Event:
                        NetworkingClient.Deliver(new EventData { Code = m.code, CustomData = m.data, Sender = m.actor });
                        break;
                    case Transport.Kind.Rpc:
                        PhotonView.Find(m.viewId)?.Invoke(m.method, (object[])m.data);
                        break;
                }
            }
        }

        static PhotonNetwork() => Engine.AfterUpdate += _ => Pump();

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions,
            SendOptions sendOptions)
        {
            if (!InRoom) return false;
            ReceiverGroup to = raiseEventOptions != null ? raiseEventOptions.Receivers : ReceiverGroup.Others;
            Sent?.Invoke(eventCode, eventContent, raiseEventOptions);
            if (to == ReceiverGroup.All || (to == ReceiverGroup.MasterClient && IsMasterClient))
                transport?.Loopback(new Transport.Message { kind = Transport.Kind.Event, code = eventCode, data = eventContent, actor = LocalActor });
            if (to != ReceiverGroup.MasterClient || !IsMasterClient)
                transport?.Send(new Transport.Message { kind = Transport.Kind.Event, code = eventCode, data = eventContent, actor = LocalActor, to = to });
            return true;
        }

        public static bool AllocateViewID(PhotonView view)
        {
            if (!InRoom) return false;
            view.ViewID = LocalActor * 1000 + 100 + ++nextViewId;
            return true;
        }

        internal static void SendRpc(PhotonView view, string method, object[] args) =>
            transport?.Send(new Transport.Message { kind = Transport.Kind.Rpc, viewId = view.ViewID, method = method, data = args, actor = LocalActor, to = ReceiverGroup.Others });
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        private int viewIdField;

        public int ViewID
        {
            get => viewIdField;
            set
            {
                if (viewIdField != 0 && views.TryGetValue(viewIdField, out PhotonView old) && old == this) views.Remove(viewIdField);
                viewIdField = value;
                if (value != 0) views[value] = this;
            }
        }

        public int sceneViewId;

        /// <summary>The actor whose view this is (from its id).</summary>
        public int OwnerActorNr => viewIdField / 1000;

        public static PhotonView Find(int viewID) =>
            views.TryGetValue(viewID, out PhotonView view) && view != null && view.viewIdField == viewID ? view : null;

        private void OnDestroy()
        {
            if (viewIdField != 0 && views.TryGetValue(viewIdField, out PhotonView v) && v == this) views.Remove(viewIdField);
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.All) Invoke(methodName, parameters);
            if (PhotonNetwork.InRoom) PhotonNetwork.SendRpc(this, methodName, parameters);
        }

        // Calls the [PunRPC] method of that name on this view's object.
        internal void Invoke(string methodName, object[] args)
        {
            foreach (MonoBehaviour script in GetComponents<MonoBehaviour>())
            {
                MethodInfo m = script.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null || m.GetCustomAttribute<PunRPCAttribute>() == null) continue;
                m.Invoke(script, args);
                return;
            }
            Debug.LogError($"RPC {methodName} not found on {name}.");
        }
    }

    public enum RpcTarget
    {
        All,
        Others,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPCAttribute : Attribute
    {
    }
}
