// Stand-in for the game that loads the plug-in: its run and level flow, avatars, HUD parts,
// managers and enemies, with only the members that the plug-in calls. World.Build makes what the
// game's scene and a room join would: the room and its players, the managers, the HUD, a main
// camera, one avatar per player and a few enemy setups.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, RunLevel, Shop }

    public enum Stage { Lobby, Level, Shop }

    public static RunManager instance;
    public int levelsCompleted;
    public Stage stage;

    private void Awake() { instance = this; }

    // A completed level leads to the shop; the lobby and the shop lead to the next level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        if (_changeLevelType == ChangeLevelType.Shop) stage = Stage.Shop;
        else if (stage == Stage.Level && _completedLevel) { levelsCompleted++; stage = Stage.Shop; }
        else stage = Stage.Level;
    }
}

public static class SemiFunc
{
    public static bool RunIsLevel() => RunManager.instance != null && RunManager.instance.stage == RunManager.Stage.Level;
    public static bool RunIsShop() => RunManager.instance != null && RunManager.instance.stage == RunManager.Stage.Shop;

    // The stand-in has no chat or other text field.
    public static bool NoTextInputsActive() => true;

    public static void CursorUnlock(float _time) { Cursor.visible = true; }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    private void Awake() { instance = this; }
}

public class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
#pragma warning disable CS0414, CS0169 // read by reflection, as the plug-in reads the game's
    private bool deadSet;
#pragma warning restore CS0414, CS0169

    private void Awake() { photonView = GetComponent<PhotonView>(); }
    public void PlayerDeath(int enemyIndex) { deadSet = true; }
    public void Revive(bool _revivedByTruck) { deadSet = false; }
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    private void Awake() { instance = this; }
}

public class EnergyUI : MonoBehaviour
{
    public static EnergyUI instance;
    public TextMeshProUGUI Text;
    private void Awake() { instance = this; }
}

public class HUD : MonoBehaviour
{
    public static HUD instance;
#pragma warning disable CS0169 // read by reflection, as the plug-in reads the game's
    private bool hidden;
#pragma warning restore CS0169
    private void Awake() { instance = this; }
}

public class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;
    private void Awake() { instance = this; }
}

public class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;
    private void Awake() { instance = this; }
}

public class EnemySetup : ScriptableObject
{
    public List<GameObject> spawnObjects = new List<GameObject>();
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    private void Awake() { instance = this; }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    private void Awake() { Instance = this; }

    /// <summary>Spawns one object for each of the setup's spawn objects at the position.</summary>
    public void EnemySpawn(EnemySetup enemySetup, Vector3 position)
    {
        foreach (var prefab in enemySetup.spawnObjects) new GameObject(prefab.name + "(Clone)").transform.position = position;
    }
}

public static class World
{
    /// <summary>
    /// Builds a new world in a room whose master is the local player, actor 1, with the given
    /// number of players in all. The run starts in the lobby.
    /// </summary>
    public static void Build(int players)
    {
        Engine.Reset();
        PhotonNetwork.Sent.Clear();
        PhotonNetwork.CurrentRoom = new Room("Room") { MasterClientId = 1 };
        new GameObject("RunManager", typeof(RunManager));
        new GameObject("GameDirector", typeof(GameDirector));
        new GameObject("PunManager", typeof(PhotonView), typeof(PunManager));
        new GameObject("LevelGenerator", typeof(LevelGenerator));
        new GameObject("LoadingUI", typeof(LoadingUI)).SetActive(false);

        var hud = new GameObject("HUD Canvas", typeof(RectTransform), typeof(Canvas), typeof(HUDCanvas));
        new GameObject("HUD", typeof(HUD)).transform.SetParent(hud.transform);
        var energy = new GameObject("Energy", typeof(RectTransform), typeof(EnergyUI));
        energy.transform.SetParent(hud.transform);
        var text = new GameObject("Energy Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        text.transform.SetParent(energy.transform);
        text.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        energy.GetComponent<EnergyUI>().Text = text;

        var director = new GameObject("EnemyDirector", typeof(EnemyDirector)).GetComponent<EnemyDirector>();
        director.enemiesDifficulty1.Add(Enemy("Drifter", 1));
        director.enemiesDifficulty1.Add(Enemy("Mites", 3));
        director.enemiesDifficulty2.Add(Enemy("Stalker", 1));
        director.enemiesDifficulty3.Add(Enemy("Warden", 1));

        for (int actor = 1; actor <= players; actor++) Join(actor);
        PhotonNetwork.LocalPlayer = PhotonNetwork.CurrentRoom.GetPlayer(1);
        var camera = new GameObject("Main Camera", typeof(Camera)).transform;
        camera.SetParent(GameDirector.instance.PlayerList[0].transform, false);
        camera.localPosition = new Vector3(0f, 1.6f, 0f);
        camera.forward = new Vector3(0f, -0.5f, 1f);
    }

    /// <summary>Adds a player to the room, with an avatar 3 m along x from the previous actor's.</summary>
    public static Player Join(int actor)
    {
        var player = new Player(actor, "Player " + actor);
        PhotonNetwork.CurrentRoom.AddPlayer(player);
        var avatar = new GameObject("Avatar " + actor, typeof(PhotonView), typeof(PlayerAvatar)).GetComponent<PlayerAvatar>();
        avatar.photonView.Owner = player;
        avatar.transform.position = new Vector3((actor - 1) * 3f, 0f, 0f);
        GameDirector.instance.PlayerList.Add(avatar);
        return player;
    }

    private static EnemySetup Enemy(string name, int spawnObjects)
    {
        var setup = ScriptableObject.CreateInstance<EnemySetup>();
        setup.name = name;
        for (int i = 0; i < spawnObjects; i++)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            setup.spawnObjects.Add(prefab);
        }
        return setup;
    }
}
