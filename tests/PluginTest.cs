using System.IO;
using System.Linq;
using System.Reflection;
using FenriVia;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads the plug-in into the stand-in host as BepInEx would, and plays the other clients through
/// the stand-in network: what they send arrives through PhotonView.Receive, what the host sends
/// them is read from PhotonNetwork.Sent. The local player is actor 1.
/// </summary>
public abstract class PluginTest
{
    private const string ConfigPath = "BepInEx/config/FenriVia.Vellaza.cfg";

    protected static PhotonView View => PunManager.instance.GetComponent<PhotonView>();
    protected static Player P(int actor) => PhotonNetwork.CurrentRoom.GetPlayer(actor);
    protected static PlayerAvatar Avatar(int actor) => GameDirector.instance.PlayerList.First(avatar => avatar.photonView.Owner.ActorNumber == actor);
    protected static bool Dead(int actor) => (bool)typeof(PlayerAvatar).GetField("deadSet", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Avatar(actor));
    protected static object[][] Sent(string method, int actor) =>
        PhotonNetwork.Sent.Where(sent => sent.Method == method && sent.Target.ActorNumber == actor).Select(sent => sent.Args).ToArray();
    protected static string[] Notices(int actor) => Sent("VellazaReceiveNotice", actor).Select(args => (string)args[0]).ToArray();
    protected static int Points(int actor) => (int)Sent("VellazaReceiveProgress", actor).Last()[1];
    protected static Button[] VoteButtons => Resources.FindObjectsOfTypeAll<Button>();
    protected static string[] Captions(Button[] buttons) => buttons.Select(button => button.gameObject.GetComponentsInChildren<TextMeshProUGUI>()[0].text).ToArray();
    protected static string EnergyText => Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().Single(text => text.gameObject.name == "VellazaAnomalousEnergy").text;
    protected static bool Exists(string name) => Resources.FindObjectsOfTypeAll<GameObject>().Any(obj => obj.name == name);

    protected static void Step(float seconds = 0.1f)
    {
        for (float elapsed = 0.05f; elapsed < seconds; elapsed += 0.1f) Engine.Step(0.1f);
    }

    protected static void Click(float x, float y)
    {
        Engine.Click(new Vector2(x, y));
        Step(0.2f);
    }

    protected static void Press(KeyCode key)
    {
        Engine.PressKey(key);
        Step(0.2f);
    }

    /// <summary>Builds the world, loads the plug-in with the given config file and starts the run.</summary>
    protected static void Load(int players, string config = null)
    {
        World.Build(players);
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.Delete(ConfigPath);
        if (config != null) File.WriteAllText(ConfigPath, config);
        new GameObject("BepInEx_Manager").AddComponent<FenriViaPlugin>();
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
        Step();
    }

    /// <summary>Loads with every client ready; again until the given actor, if any, is the impostor.</summary>
    protected static void Start(int players, int impostor = 0, string config = null)
    {
        do
        {
            Load(players, config);
            foreach (var player in PhotonNetwork.PlayerList.Skip(1)) View.Receive(player, "VellazaReportReady");
            Step();
        } while (impostor != 0 && Impostor() != impostor);
    }

    protected static int Impostor()
    {
        int remote = PhotonNetwork.PlayerList.Skip(1).Select(player => player.ActorNumber)
            .FirstOrDefault(actor => (byte)Sent("VellazaReceiveRole", actor).Last()[0] == 2);
        return remote == 0 ? 1 : remote;
    }

    protected static void ToLevel()
    {
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
        Step();
    }

    /// <summary>Plays a level to its end; the meeting opens in the shop.</summary>
    protected static void Meeting()
    {
        ToLevel();
        RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.RunLevel);
        Step(3f);
    }
}
