/*
 * Each fact builds a fresh world with World.NewScene, sometimes passing .cfg text in the [Section]
 * and Key = Value form that ConfigFile reads, and places a host or scouts. It then drives the
 * game's spawn paths and advances the frame loop with Engine.Run or Engine.Frame, so that the
 * plug-in's waits can act. The results are read from the spawned Character: its dead flag, Center,
 * stats and afflictions, and any console text captured around a call.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace LateJoinWithYourFriends.Tests;

// One short test for each job in the plug-in's list.
public class JobTests
{
    [Fact]
    public void Load_BindsTheUsersOptions_PatchesTheGame_AndSaysSo()
    {
        Assert.Contains("Late Join With Your Friends v1.0.0 loaded (target: Highest)", World.LoadLog);
        // GetAllPatchedMethods covers every Harmony instance in the process. The four names are
        // the game methods marked NoInlining, because a method inlined into its caller would
        // bypass its patch.
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.Name).ToList();
        Assert.Contains("SpawnDeadAtBaseCamp", patched);
        Assert.Contains("ReconnectingPlayerSpawn", patched);
        Assert.Contains("DeathOnArrival", patched);
        Assert.Contains("StopAnyClimbing", patched);
    }

    [Fact]
    public void LateJoin_RevivesNextToTheHostOnceItStandsOnTheGround()
    {
        World.NewScene();
        var host = World.Host(new Vector3(10f, 1f, 10f));
        // Neither the airborne host nor the climbing scout is on the ground, so the late joiner
        // must still be dead after two seconds.
        host.data.isGrounded = false;
        World.Scout(new Vector3(-10f, 8f, -10f), grounded: false).data.isClimbingAnything = true;
        World.Spawner.SpawnDeadAtBaseCamp(true);
        Engine.Run(2f);
        Assert.True(Character.localCharacter.data.dead);

        host.data.isGrounded = true;
        Engine.Run(2f);
        Assert.False(Character.localCharacter.data.dead);
        Assert.InRange(Character.localCharacter.From(host.Center), 1f, 2.5f);
    }

    [Fact]
    public void MapStart_RevivesOnTheGroundNearTheBiomeCampfire_OrThePlaneWithoutOne()
    {
        World.NewScene("[General]\nSpawnTarget = MapStart");
        World.Host(new Vector3(0f, 1f, 80f));
        var campfire = World.Place<Campfire>("Campfire", new Vector3(20f, 0f, 20f));
        World.Map.previousCampfire = campfire;
        var player = World.JoinLate();
        Assert.False(player.data.dead);
        Assert.InRange(player.From(campfire.transform.position), 1.7f, 2.8f);
        // Character.Spawn sets the parts 0.5 below, at, and 0.5 above one point, and WarpPlayerRPC
        // shifts all three together, so Center is that point. A Center.y of 1.2 therefore means
        // the revive point lay 1.2 above the campfire's y of 0.
        Assert.Equal(1.2f, player.Center.y, 0.01f);

        World.NewScene("[General]\nSpawnTarget = MapStart");
        World.Host(new Vector3(0f, 1f, 80f));
        // No previousCampfire is set in this scene, so the plane is the expected fallback.
        Assert.InRange(World.JoinLate().From(World.Plane.transform.position), 1.7f, 2.8f);
    }

    [Fact]
    public void NobodyAlive_RevivesAtTheBaseCampOnlyWhenTheGameWould()
    {
        World.NewScene();
        var player = World.JoinLate(andRevive: true);
        Assert.False(player.data.dead);
        Assert.InRange(player.From(World.Plane.transform.position), 1.7f, 2.8f);

        World.NewScene();
        // With andRevive false the game sends only RPCA_Die, so with no host placed the player
        // stays dead.
        Assert.True(World.JoinLate(andRevive: false).data.dead);
    }

    [Fact]
    public void Reconnect_BehindTheGroup_RevivesNextToATargetInsteadOfAtTheBaseCamp()
    {
        World.NewScene();
        var host = World.Host(new Vector3(30f, 1f, 30f));
        var player = World.Reconnect(new Vector3(0f, 1f, 0f));
        Assert.False(player.data.dead);
        Assert.InRange(player.From(host.Center), 1f, 2.5f);
    }

    [Fact]
    public void ReturnToLastPosition_SavesOnTheGround_AndRevivesThereAfterARejoin()
    {
        World.NewScene("[Return To Last Position]\nSaveIntervalSeconds = 2");
        var host = World.Host(new Vector3(10f, 1f, 10f));
        var player = World.JoinLate();
        Engine.Run(5f);
        // isGrounded starts false, so five seconds pass without any position being saved.
        Assert.False(File.Exists(World.SaveFile));

        player.data.isGrounded = true;
        Engine.Run(3f);
        Assert.True(File.Exists(World.SaveFile));
        Vector3 saved = player.Center;

        World.Rejoin();
        // This moves the host's Center to (60, 1, 40), far from the saved point, so a revive next
        // to the host would fail the last check.
        host.photonView.RPC("WarpPlayerRPC", Photon.Pun.RpcTarget.All, new Vector3(60f, 1f, 40f), false);
        var back = World.Reconnect(new Vector3(0f, 1f, 0f));
        Assert.False(back.data.dead);
        Assert.True(back.From(saved) < 1.5f);
    }

    [Fact]
    public void PoofEffect_OnPlaysTheReviveSmoke_OffRevivesSilentlyAndRecordsTheStats()
    {
        World.NewScene("[General]\nPoofEffect = true");
        World.Host(new Vector3(10f, 1f, 10f));
        // Only RPCA_ReviveAtPosition prints that text, so its presence shows that the game's own
        // revive RPC ran.
        Assert.Contains("Revive smoke and sound", World.Capture(() => World.JoinLate()));

        World.NewScene();
        World.Host(new Vector3(10f, 1f, 10f));
        Character player = null;
        Assert.DoesNotContain("Revive smoke and sound", World.Capture(() => player = World.JoinLate()));
        Assert.False(player.data.dead);
        Assert.True(player.refs.stats.justRevived);
        Assert.Contains((true, player.Center.y), player.refs.stats.recorded);
        // ReviveCharacter with applyStatus adds 0.3 Hunger, so a zero here shows that the silent
        // revive skipped that path.
        Assert.Equal(0f, player.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger));
    }

    [Fact]
    public void Guard_StopsABodyPartLaunchedRightAfterSpawning()
    {
        World.NewScene();
        World.Host(new Vector3(10f, 1f, 10f));
        Rigidbody torso = World.JoinLate().refs.ragdoll.partList[1].Rig;
        torso.linearVelocity = new Vector3(0f, 30f, 0f);
        Engine.Frame();
        Assert.Equal(0f, torso.linearVelocity.magnitude);
    }

    [Fact]
    public void ClimbGuard_DoesNothingWhenTheCharacterIsGone_AndStillStopsALiveOne()
    {
        World.NewScene();
        // Awake finds no Character on this object, so the field stays null, and the call must
        // return without throwing for the fact to pass.
        World.Place<CharacterClimbing>("Climbing without a character", Vector3.zero).StopAnyClimbing();

        var scout = World.Scout(new Vector3(0f, 1f, 0f));
        scout.data.isClimbingAnything = true;
        scout.GetComponentInChildren<CharacterClimbing>().StopAnyClimbing();
        Assert.False(scout.data.isClimbingAnything);
    }

    [Fact]
    public void EnabledOff_LeavesTheGamesOwnSpawn()
    {
        World.NewScene("[General]\nEnabled = false");
        World.Host(new Vector3(20f, 1f, 20f));
        Assert.True(World.JoinLate(andRevive: false).data.dead);

        World.NewScene("[General]\nEnabled = false");
        World.Host(new Vector3(20f, 1f, 20f));
        var player = World.JoinLate(andRevive: true);
        Assert.False(player.data.dead);
        // The game's ReviveAtBaseCamp adds RandomBaseCampOffset, which lies at most 3 from the
        // spawn point in x and z, and the 3.1 bound allows for that.
        Assert.True(player.From(World.Plane.transform.position) < 3.1f);
    }
}
