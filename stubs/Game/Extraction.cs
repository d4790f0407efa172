// Stand-in for the host game's extraction points and truck. An extraction point is switched on by OnClick, counts
// the value of the valuables in its volume against its haul goal, and once the goal is met (and confirmed, where a
// mod asks for that) it cashes out: Success, then Extracting, which destroys the hauled valuables and revives the
// dead players whose heads lie in it, then Complete. The truck screen starts the truck once every point is
// complete, which ends the level.
using System;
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

    public const float SuccessTime = 3f, ExtractingTime = 2f;

    /// <summary>Set by a mod that makes a met goal wait: true while the point must not cash out yet.</summary>
    public static Func<ExtractionPoint, bool> HoldCashOut;

    public State currentState;
    public bool isShop;
    public bool isLocked;
    public int haulGoal;
    public int haulCurrent;
    public RoomVolume volume;

    private float stateTimer;

    public bool StateIs(State state) => currentState == state;

    public bool GoalMet => haulGoal > 0 && haulGoal - haulCurrent <= 0;

    private void SetState(State state)
    {
        currentState = state;
        Debug.Log($"Extraction point {name}: {state}.");
    }

    public void OnClick()
    {
        if (currentState != State.Idle || isLocked) return;
        SetState(State.Active);
        RoundDirector.instance.extractionPointCurrent = this;
        RoundDirector.instance.extractionPointActive = true;
    }

    private void Update()
    {
        if (currentState == State.Active)
        {
            int haul = 0;
            foreach (ValuableObject v in ValuableDirector.instance.valuableList)
                if (v != null && volume.Contains(v.transform.position)) haul += v.dollarValueCurrent;
            haulCurrent = haul;
            if (GoalMet && (HoldCashOut == null || !HoldCashOut(this)))
            {
                SetState(State.Success);
                stateTimer = SuccessTime;
            }
            return;
        }
        if (currentState != State.Success && currentState != State.Extracting) return;
        stateTimer -= Time.deltaTime;
        if (stateTimer > 0f) return;
        if (currentState == State.Success)
        {
            SetState(State.Extracting);
            stateTimer = ExtractingTime;
            return;
        }
        DestroyAllPhysObjectsInHaulList();
        SetState(State.Complete);
        // A finished point closes: what lies in it no longer counts as being in an extraction point.
        volume.gameObject.SetActive(false);
        RoundDirector director = RoundDirector.instance;
        director.extractionPointsCompleted++;
        director.extractionPointActive = false;
        director.allExtractionPointsCompleted = director.extractionPointsCompleted >= director.extractionPoints;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyAllPhysObjectsInHaulList()
    {
        foreach (ValuableObject v in ValuableDirector.instance.valuableList.ToArray())
        {
            if (v == null || !volume.Contains(v.transform.position)) continue;
            ValuableDirector.instance.valuableList.Remove(v);
            Destroy(v.gameObject);
        }
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            if (player != null && player.isDisabled && player.playerDeathHead != null
                && volume.Contains(player.playerDeathHead.transform.position))
                player.Revive(transform.position);
    }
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
        Typing,
    }

    public const float DepartTime = 3f;

    public static TruckScreenText instance;

    public PlayerChatBoxState playerChatBoxState;
    public PhotonView photonView;
    private float departTimer;

    private void Awake() { instance = this; }

    /// <summary>A chat message on the truck screen: with every extraction complete it starts the truck.</summary>
    public void ChatMessageSend(string message)
    {
        Debug.Log($"Truck screen: {message}");
        if (playerChatBoxState != PlayerChatBoxState.Idle || RoundDirector.instance == null
            || !RoundDirector.instance.allExtractionPointsCompleted) return;
        playerChatBoxState = PlayerChatBoxState.Typing;
        departTimer = DepartTime;
        Debug.Log("The truck is starting.");
    }

    [PunRPC]
    public void ChatMessageSendRPC(string message) => ChatMessageSend(message);

    private void Update()
    {
        if (playerChatBoxState != PlayerChatBoxState.Typing) return;
        departTimer -= Time.deltaTime;
        if (departTimer > 0f) return;
        Debug.Log("The truck left: level complete.");
        HostGame.LevelsCompleted++;
        HostGame.LoadLevel(Level.KindLevel);
    }
}
