// Stand-in for the host game's own start-up: the managers that live for the whole run, and loading a level
// (the scene is dropped, the level generated and the local player spawned). HostGame.Start and HostGame.LoadLevel
// are the host entries the example and the tests call.
using UnityEngine;
using UnityEngine.AI;

public static class HostGame
{
    private static GameObject managers;
    /// <summary>Levels ended by the truck so far.</summary>
    public static int LevelsCompleted;

    /// <summary>Creates the run's managers once, then loads the level of the given kind.</summary>
    public static void Start(string kind = Level.KindLevel)
    {
        if (managers == null)
        {
            managers = new GameObject("Game Managers");
            Object.DontDestroyOnLoad(managers);
            managers.AddComponent<RunManager>();
            managers.AddComponent<ChatManager>();
            managers.AddComponent<GameplayManager>();
            managers.AddComponent<AssetManager>().physDisabledPosition = new Vector3(0f, -1000f, 0f);
            managers.AddComponent<Materials>();
            managers.AddComponent<NetworkGame>();
            managers.AddComponent<CameraAim>().AimSpeedMouse = 1f;
            managers.AddComponent<CameraNoise>();
            managers.AddComponent<CameraGlitch>();
            managers.AddComponent<CameraZoom>().playerZoomDefault = 70f;
            var listener = new GameObject("Audio Listener");
            listener.transform.SetParent(managers.transform, false);
            managers.AddComponent<AudioManager>().AudioListener = listener.AddComponent<AudioListenerFollow>();
            RegisterVoice();
            var meta = managers.AddComponent<MetaManager>();
            foreach (Color c in new[]
                     {
                         new Color(0.85f, 0.85f, 0.85f), new Color(0.9f, 0.3f, 0.3f), new Color(0.3f, 0.6f, 0.95f),
                         new Color(0.35f, 0.85f, 0.4f), new Color(0.95f, 0.85f, 0.3f), new Color(0.7f, 0.4f, 0.9f),
                     })
                meta.colors.Add(new SemiColor { color = c });
        }
        LoadLevel(kind);
    }

    // The "Voice" resource: the voice chat whose TTS prefab carries the game's voice, its synth and audio.
    private static void RegisterVoice()
    {
        var tts = new GameObject("TTS Voice");
        tts.AddComponent<AudioSource>();
        tts.AddComponent<AudioLowPassLogic>();
        var speech = tts.AddComponent<Strobotnik.Klattersynth.Speech>();
        tts.AddComponent<TTSVoice>().voices = new[] { speech };
        Resources.Register("Voice/TTS", tts);
        var voice = new GameObject("Voice");
        voice.AddComponent<PlayerVoiceChat>().TTSprefab = tts;
        Resources.Register("Voice", voice);
    }

    /// <summary>Drops the current level and everything in it, and generates the named one.</summary>
    public static void LoadLevel(string kind)
    {
        Engine.LoadScene();
        NavMesh.Clear();
        RunManager.instance.levelCurrent = new Level { kind = kind, name = kind };
        RunManager.instance.restarting = false;

        var director = new GameObject("Game Director").AddComponent<GameDirector>();
        new GameObject("Enemy Director").AddComponent<EnemyDirector>();
        var camera = new GameObject("Main Camera");
        camera.tag = "MainCamera";
        director.MainCamera = camera.AddComponent<Camera>();

        new GameObject("Level Generator").AddComponent<LevelGenerator>().Generate(kind);
        var sign = new GameObject("Sign").AddComponent<TMPro.TextMeshPro>();
        sign.font = new TMPro.TMP_FontAsset { name = "Game Font" };
        sign.text = kind;

        int actor = Photon.Pun.PhotonNetwork.InRoom ? Photon.Pun.PhotonNetwork.LocalActor : 0;
        PlayerAvatar player = PlayerAvatar.Spawn(actor > 0 ? "Player " + actor : "Player", new Vector3(0f, 0f, 0f), Quaternion.identity, true, actor);
        director.PlayerList.Add(player);
        var controller = new GameObject("Player Controller").AddComponent<PlayerController>();
        controller.playerAvatarScript = player;
        var spectate = new GameObject("Spectate Camera").AddComponent<SpectateCamera>();
        spectate.MainCamera = director.MainCamera;
        var top = new GameObject("Top Camera");
        top.transform.SetParent(spectate.transform, false);
        spectate.TopCamera = top.AddComponent<Camera>();
        director.currentState = GameDirector.gameState.Play;
        NetworkGame.LevelLoaded(kind);
    }

    /// <summary>A box with a box collider, sized by its collider (scale 1), on the given layer.</summary>
    public static GameObject Box(string name, Transform parent, Vector3 center, Vector3 size, int layer, bool trigger = false)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent, false);
        go.transform.position = center;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = trigger;
        return go;
    }
}
