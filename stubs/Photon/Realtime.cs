// Stand-in for the networking library's realtime layer: the room, its players, the client whose EventReceived
// delivers events, event options and receiver groups.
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
        public Player(int actorNumber) { ActorNumber = actorNumber; }
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        /// <summary>Hands an arrived event to the listeners (the transport calls it on the main thread).</summary>
        public void Deliver(EventData data) => EventReceived?.Invoke(data);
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
