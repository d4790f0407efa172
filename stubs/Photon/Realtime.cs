// Stand-in for the networking library's realtime layer (room, player, client with its event stream, event
// options and receiver groups), written from how the mod calls it; plain data for now.
using System;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class Room
    {
        public int PlayerCount;
    }

    public class Player
    {
        public int ActorNumber;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public enum ReceiverGroup
    {
        Others,
        All,
        MasterClient,
    }
}
