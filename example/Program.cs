// The start: does the loader's and the game's part around the plug-in, as in a run that a player joins late.
using System;
using System.IO;
using BepInEx;
using LateJoinWithYourFriends;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

// The loader: the plug-in lives on a kept object; its options come from BepInEx/config/LateJoinWithYourFriends.cfg.
var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<Plugin>();

// The game: ground, a wall to climb, the plane, the campfire that started the biome, the map and the fog.
SceneManager.LoadScene("Level_0");
Physics.AddBox(new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f));
Physics.AddBox(new Vector3(31f, 15f, 0f), new Vector3(2f, 30f, 20f));
var plane = new GameObject("Plane").AddComponent<SpawnPoint>();
plane.transform.position = new Vector3(0f, 1f, -100f);
var campfire = new GameObject("Campfire").AddComponent<Campfire>();
campfire.transform.position = new Vector3(0f, 0f, 50f);
var map = new GameObject("Map").AddComponent<MapHandler>();
map.currentSegment = (Segment)1;
map.previousCampfire = campfire;
map.biomes.AddRange(new[] { "Shore", "Tropics", "Alpine" });
var fog = new GameObject("Fog").AddComponent<OrbFogHandler>();
fog.currentID = 1;
fog.currentSize = 1000f;
fog.gameObject.AddComponent<FogSphere>().fogPoint = campfire.transform.position;

// The room: the host stands on the ground, another scout climbs higher up the wall.
var host = new Player(1, "Host");
string room = "Run-" + Guid.NewGuid().ToString("N")[..6];
PhotonNetwork.LocalPlayer = new Player(3, "Late Joiner");
PhotonNetwork.JoinRoom(room);
PhotonNetwork.SetMasterClient(host);
var hostCharacter = Character.Spawn(host, new Vector3(10f, 1f, 10f), false);
hostCharacter.data.isGrounded = true;
Character.Spawn(new Player(2, "Climber"), new Vector3(29.5f, 12f, 0f), false).data.isClimbingAnything = true;

var spawner = new GameObject("CharacterSpawner").AddComponent<CharacterSpawner>();
spawner.SpawnDeadAtBaseCamp(true);
Engine.RunUntil(() => !Character.localCharacter.data.dead, 30f);
Character player = Character.localCharacter;
Report("After joining late", player, "the host", hostCharacter.Center);

// Playing on: the player lands and stands until the plug-in has saved the position.
player.data.isGrounded = true;
string saveFile = Path.Combine(Paths.ConfigPath, PluginInfo.PLUGIN_GUID + ".lastpos.txt");
bool written = Engine.RunUntil(() => File.Exists(saveFile) && File.ReadAllText(saveFile).Contains("room=" + room), 60f);
Vector3 saved = player.Center;
Console.WriteLine(written ? $"Position saved to {saveFile}: {saved}." : "The position was not saved.");

// Leaving while the host walks on, then rejoining the same room, stored one segment behind the group: the game kills on arrival.
PhotonNetwork.LeaveRoom();
UnityEngine.Object.Destroy(player.gameObject);
Engine.Frame();
hostCharacter.photonView.RPC("WarpPlayerRPC", RpcTarget.All, new Vector3(60f, 1f, 40f), false);
PhotonNetwork.JoinRoom(room);
PhotonNetwork.SetMasterClient(host);
spawner.ReconnectingPlayerSpawn((Segment)1, new ReconnectData { position = plane.transform.position, mapSegment = (Segment)0 }, true);
Engine.RunUntil(() => !Character.localCharacter.data.dead, 30f);
Report("After rejoining", Character.localCharacter, "the saved position", saved);
return written && !Character.localCharacter.data.dead && Vector3.Distance(Character.localCharacter.Center, saved) < 1.5f ? 0 : 1;

static void Report(string moment, Character player, string what, Vector3 where)
    => Console.WriteLine($"{moment}: {(player.data.dead ? "dead" : "alive")} at {player.Center}, "
        + $"{Vector3.Distance(player.Center, where):0.0} m from {what}.");
