// Stand-in for the host game's extraction points and truck (the safety spawn point and the truck screen that
// ends the level), written from how the mod calls them; plain data for now.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class ExtractionPoint : MonoBehaviour
{
    public enum State
    {
        Idle,
        Active,
        Success,
        Extracting,
        Complete,
    }

    public bool isShop;
    public bool isLocked;
    public int haulGoal;
    public int haulCurrent;

    public bool StateIs(State state) => false;

    public void OnClick() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyAllPhysObjectsInHaulList() { }
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    private void Awake() { instance = this; }
}

public class TruckScreenText : MonoBehaviour
{
    public enum PlayerChatBoxState
    {
        Idle,
    }

    public static TruckScreenText instance;

    public PlayerChatBoxState playerChatBoxState;
    public PhotonView photonView;

    private void Awake() { instance = this; }

    public void ChatMessageSend(string message) { }

    [PunRPC]
    public void ChatMessageSendRPC(string message) { }
}
