// Stand-in for the networking library's PUN layer (network facade, views, RPC targets and the RPC marker),
// written from how the mod calls it; offline and plain for now.
using System;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static Room CurrentRoom;
        public static bool InRoom;
        public static bool IsMasterClient;
        public static Player MasterClient;
        public static LoadBalancingClient NetworkingClient = new LoadBalancingClient();

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions,
            SendOptions sendOptions) => false;

        public static bool AllocateViewID(PhotonView view) => false;
    }

    public class PhotonView : MonoBehaviour
    {
        private int viewIdField;

        public int ViewID
        {
            get => viewIdField;
            set => viewIdField = value;
        }

        public int sceneViewId;

        public static PhotonView Find(int viewID) => null;

        public void RPC(string methodName, RpcTarget target, params object[] parameters) { }
    }

    public enum RpcTarget
    {
        All,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPCAttribute : Attribute
    {
    }
}
