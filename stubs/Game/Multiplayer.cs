// Stand-in for the host game's own multiplayer replication, plainly: each client streams its player's position,
// crouch and death ten times a second and keeps a stand-in avatar for every other player in GameDirector.PlayerList;
// the host tells the guests which level to load, revives their players when a cash-out brings their heads back,
// and moves every death head for everyone.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public class NetworkGame : MonoBehaviour
{
    public const byte AvatarEvent = 200, LevelEvent = 201, ReviveEvent = 202, HeadEvent = 203;
    public const float SendInterval = 0.1f;

    private readonly Dictionary<int, PlayerAvatar> remote = new Dictionary<int, PlayerAvatar>();
    // When the host last revived each guest's player: reports of its death sent before that are stale.
    private static readonly Dictionary<int, float> revivedAt = new Dictionary<int, float>();
    private float sendTimer;

    private void Awake()
    {
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        PhotonNetwork.PlayerLeft += actor =>
        {
            if (remote.TryGetValue(actor, out PlayerAvatar avatar) && avatar != null) Leave(avatar);
            remote.Remove(actor);
        };
    }

    private static void Raise(byte code, object[] data, bool reliable) =>
        PhotonNetwork.RaiseEvent(code, data, new RaiseEventOptions { Receivers = ReceiverGroup.Others },
            reliable ? SendOptions.SendReliable : SendOptions.SendUnreliable);

    /// <summary>The host has loaded a level: the guests load the same.</summary>
    public static void LevelLoaded(string kind)
    {
        if (PhotonNetwork.IsMasterClient) Raise(LevelEvent, new object[] { kind }, true);
    }

    /// <summary>The host revived another client's player: that client revives its own.</summary>
    public static void Revived(PlayerAvatar player, Vector3 at)
    {
        if (!PhotonNetwork.IsMasterClient || player.isLocal) return;
        revivedAt[player.actorNumber] = Time.time;
        Raise(ReviveEvent, new object[] { player.actorNumber, at.x, at.y, at.z }, true);
    }

    private void Update()
    {
        if (!PhotonNetwork.InRoom) return;
        sendTimer -= Time.deltaTime;
        if (sendTimer > 0f) return;
        sendTimer = SendInterval;
        PlayerAvatar me = PlayerAvatar.instance;
        if (me != null)
        {
            Vector3 p = me.transform.position;
            Raise(AvatarEvent, new object[] { me.playerName, p.x, p.y, p.z, me.transform.eulerAngles.y, me.isDisabled, me.isCrouching }, false);
        }
        if (!PhotonNetwork.IsMasterClient) return;
        foreach (PlayerDeathHead head in FindObjectsOfType<PlayerDeathHead>())
        {
            var view = head.GetComponent<PhotonView>();
            if (view == null || view.ViewID == 0 || !head.triggered) continue;
            Vector3 p = head.transform.position;
            Raise(HeadEvent, new object[] { view.ViewID, p.x, p.y, p.z }, false);
        }
    }

    private void OnEvent(EventData e)
    {
        if (!(e.CustomData is object[] d)) return;
        switch (e.Code)
        {
            case AvatarEvent:
                Avatar(e.Sender, (string)d[0], new Vector3((float)d[1], (float)d[2], (float)d[3]), (float)d[4], (bool)d[5], (bool)d[6]);
                break;
            case LevelEvent:
                if (!PhotonNetwork.IsMasterClient) HostGame.LoadLevel((string)d[0]);
                break;
            case ReviveEvent:
                if ((int)d[0] == PhotonNetwork.LocalActor && PlayerAvatar.instance != null)
                    PlayerAvatar.instance.Revive(new Vector3((float)d[1], (float)d[2], (float)d[3]));
                break;
            case HeadEvent:
                PhotonView view = PhotonView.Find((int)d[0]);
                if (view != null && !PhotonNetwork.IsMasterClient)
                    view.GetComponent<PhysGrabObject>()?.Teleport(new Vector3((float)d[1], (float)d[2], (float)d[3]), view.transform.rotation);
                break;
        }
    }

    // Another player's avatar here follows what their client reports.
    private void Avatar(int actor, string playerName, Vector3 at, float yaw, bool dead, bool crouching)
    {
        if (GameDirector.instance == null || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return;
        if (!remote.TryGetValue(actor, out PlayerAvatar avatar) || avatar == null)
        {
            avatar = PlayerAvatar.Spawn(playerName, at, Quaternion.Euler(0f, yaw, 0f), false, actor);
            remote[actor] = avatar;
            GameDirector.instance.PlayerList.Add(avatar);
        }
        bool stale = revivedAt.TryGetValue(actor, out float revived) && Time.time - revived < 1f;
        if (dead && stale) return;
        if (dead && !avatar.isDisabled) avatar.Die();
        else if (!dead && avatar.isDisabled) avatar.Revive(at);
        if (dead) return;
        avatar.Teleport(at, yaw);
        avatar.Crouch(crouching);
    }

    private static void Leave(PlayerAvatar avatar)
    {
        GameDirector.instance?.PlayerList.Remove(avatar);
        Destroy(avatar.playerAvatarVisuals.gameObject);
        Destroy(avatar.playerDeathHead.gameObject);
        Destroy(avatar.gameObject);
        Debug.Log($"{avatar.playerName} left.");
    }
}
