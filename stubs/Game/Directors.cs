// Stand-in for the host game's directors and managers (game, run, round, valuables, colours, assets, chat,
// gameplay settings), written from how the mod calls them. RunManager restarts the level when every player is dead
// unless its check is disabled.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameDirector : MonoBehaviour
{
    public enum gameState
    {
        Play,
        Win,
    }

    public static GameDirector instance;

    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public gameState currentState;
    public Camera MainCamera;

    private void Awake() { instance = this; }
}

/// <summary>The level the run is on: a plain level, the shop or the lobby.</summary>
public class Level
{
    public const string KindLevel = "level", KindShop = "shop", KindLobby = "lobby";
    public string kind;
    public string name;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public Level levelCurrent;
    public bool allPlayersDeadCheckDisabled;
    public bool restarting;

    private void Awake() { instance = this; }

    public const float RestartDelay = 3f;
    private float restartTimer;

    /// <summary>Restarts the level once every player is dead, unless the check is disabled.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        // Only the host (or a single player) decides; the guests follow the level it loads.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (restarting)
        {
            restartTimer -= Time.deltaTime;
            if (restartTimer <= 0f) HostGame.LoadLevel(levelCurrent.kind);
            return;
        }
        List<PlayerAvatar> players = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
        if (allPlayersDeadCheckDisabled || players == null || players.Count == 0) return;
        foreach (PlayerAvatar player in players)
            if (player != null && !player.isDisabled) return;
        restarting = true;
        restartTimer = RestartDelay;
        Debug.Log("All players are dead: restarting the level.");
    }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;

    public int extractionPointsCompleted;
    public int extractionPoints;
    public bool allExtractionPointsCompleted;
    public bool extractionPointActive;
    public ExtractionPoint extractionPointCurrent;
    public List<GameObject> extractionPointList = new List<GameObject>();

    private void Awake() { instance = this; }
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;

    public List<ValuableObject> valuableList = new List<ValuableObject>();

    private void Awake() { instance = this; }
}

[System.Serializable]
public class SemiColor
{
    public Color color;
}

public class MetaManager : MonoBehaviour
{
    public static MetaManager instance;

    public List<SemiColor> colors = new List<SemiColor>();

    private void Awake() { instance = this; }
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;

    public Vector3 physDisabledPosition;

    private void Awake() { instance = this; }
}

public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;

    public bool chatActive;

    private void Awake() { instance = this; }
}

public class GameplayManager : MonoBehaviour
{
    public static GameplayManager instance;

    public bool aimInvertVertical;

    private void Awake() { instance = this; }
}
