// Starts the plug-in in the stand-in host, as BepInEx loads it into the game: a room whose master
// is the local player (plus remote players when a player count is given), the run leaving the
// lobby, and a few seconds of frames. Prints the log, what the host sent to the other players,
// and the text the plug-in drew on screen.
using System;
using System.Linq;
using FenriVia;
using Photon.Pun;
using TMPro;
using UnityEngine;

int players = args.Length > 0 ? int.Parse(args[0]) : 1;
World.Build(players);
new GameObject("BepInEx_Manager").AddComponent<FenriViaPlugin>();
RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
Engine.Step(0.1f);

// The other players' clients report ready over the network.
var view = PunManager.instance.GetComponent<PhotonView>();
foreach (var player in PhotonNetwork.PlayerList.Skip(1)) view.Receive(player, "VellazaReportReady");
for (int frame = 0; frame < 30; frame++) Engine.Step(0.1f);

Console.WriteLine("Run stage: " + RunManager.instance.stage);
foreach (var sent in PhotonNetwork.Sent.Where(sent => sent.Method == "VellazaReceiveRole"))
    Console.WriteLine(sent.Target.NickName + " is sent the role: " + ((byte)sent.Args[0] == 2 ? "impostor" : "crew"));
Console.WriteLine("On screen:");
foreach (var text in Engine.Labels) Console.WriteLine("  " + text);
foreach (var text in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().Where(text => text.gameObject.activeInHierarchy && text.text != string.Empty))
    Console.WriteLine("  " + text.text);
