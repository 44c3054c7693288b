using System;
using System.IO;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The stand-in world is static, and the plug-in's patches are global: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LateJoinWithYourFriends.Tests;

// Loads the plug-in once, as the loader does, and builds each test's scene with the game's own calls.
static class World
{
    public static readonly Plugin Plugin;
    public static readonly string LoadLog;
    public static SpawnPoint Plane;
    public static MapHandler Map;
    public static CharacterSpawner Spawner;
    static int actors = 1;
    static string settingsFolder;

    static World()
    {
        UseSettings("[General]\nSpawnTarget = Highest");
        Plugin plugin = null;
        LoadLog = Capture(() =>
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            plugin = manager.AddComponent<Plugin>();
        });
        Plugin = plugin;
    }

    public static string SaveFile => Path.Combine(Paths.ConfigPath, PluginInfo.PLUGIN_GUID + ".lastpos.txt");

    // A fresh settings folder with these options, flat ground at height 0, the plane, the map at segment 1, and a new room.
    public static void NewScene(string options = "")
    {
        UseSettings(options);
        Plugin.Config.Reload();
        PhotonNetwork.LeaveRoom();
        // Long enough for the previous scene's routines and reconnect arming to run out.
        Engine.Run(31f);
        SceneManager.LoadScene("Level_1");
        Physics.AddBox(new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f));
        Plane = Place<SpawnPoint>("Plane", new Vector3(0f, 1f, -60f));
        Map = Place<MapHandler>("Map", Vector3.zero);
        Map.currentSegment = (Segment)1;
        Spawner = Place<CharacterSpawner>("CharacterSpawner", Vector3.zero);
        PhotonNetwork.LocalPlayer = new Player(1, "Late Joiner");
        PhotonNetwork.JoinRoom("Room " + Guid.NewGuid());
    }

    // The previous test's folder goes, so runs leave no folders behind but the last one.
    static void UseSettings(string options)
    {
        if (settingsFolder != null)
            Directory.Delete(settingsFolder, true);
        Paths.ConfigPath = settingsFolder = Directory.CreateTempSubdirectory("latejoin").FullName;
        File.WriteAllText(Path.Combine(Paths.ConfigPath, PluginInfo.PLUGIN_GUID + ".cfg"), options);
    }

    public static T Place<T>(string name, Vector3 position) where T : Component, new()
    {
        var go = new GameObject(name);
        go.transform.position = position;
        return go.AddComponent<T>();
    }

    // A ten-metre square platform whose top is at that point.
    public static void Platform(Vector3 top) => Physics.AddBox(top + Vector3.down * 0.5f, new Vector3(10f, 1f, 10f));

    public static Character Scout(Vector3 at, bool grounded = true)
    {
        actors++;
        var scout = Character.Spawn(new Player(actors, "Scout " + actors), at, false);
        scout.data.isGrounded = grounded;
        return scout;
    }

    public static Character Host(Vector3 at)
    {
        var host = Scout(at);
        PhotonNetwork.SetMasterClient(host.photonView.Owner);
        return host;
    }

    public static Character JoinLate(bool andRevive = true)
    {
        Spawner.SpawnDeadAtBaseCamp(andRevive);
        Engine.Run(3f);
        return Character.localCharacter;
    }

    // The group is at segment 1, so a player stored at segment 0 is behind it.
    public static Character Reconnect(Vector3 at, bool dead = false, Segment stored = 0, bool canRevive = true)
    {
        Spawner.ReconnectingPlayerSpawn(MapHandler.CurrentSegmentNumber, new ReconnectData { position = at, mapSegment = stored, dead = dead }, canRevive);
        Engine.Run(3f);
        return Character.localCharacter;
    }

    // Leaves the room (the character goes with it) and comes back to the same room.
    public static void Rejoin()
    {
        string room = PhotonNetwork.CurrentRoom.Name;
        Player master = PhotonNetwork.MasterClient;
        PhotonNetwork.LeaveRoom();
        UnityEngine.Object.Destroy(Character.localCharacter.gameObject);
        Engine.Frame();
        PhotonNetwork.JoinRoom(room);
        PhotonNetwork.SetMasterClient(master);
    }

    // A save of this room, scene and segment from now; a later line overrides an earlier one.
    public static void WriteSave(Vector3 at, string overrideLine = "")
        => File.WriteAllText(SaveFile, string.Join("\n", "room=" + PhotonNetwork.CurrentRoom.Name,
            "scene=" + SceneManager.GetActiveScene().name, "segment=1", FormattableString.Invariant($"x={at.x}"),
            FormattableString.Invariant($"y={at.y}"), FormattableString.Invariant($"z={at.z}"),
            "savedAtUtc=" + DateTime.UtcNow.Ticks, overrideLine));

    public static string Capture(Action action)
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    public static float From(this Character c, Vector3 point) => Vector3.Distance(c.Center, point);
}
