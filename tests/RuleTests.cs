/*
 * Tests that build a fresh scene with the World helper, then spawn, late-join or reconnect the
 * local player and check where it ends up and whether it is alive. Config text in INI form is
 * passed to World.NewScene to switch settings, and some tests call it twice to check two cases in
 * turn. Time moves only through Engine.Run, RunUntil or Frame, so timed waits and guards play out
 * inside the test. Position checks mostly accept a distance of 1 to 2.5 from a scout's center,
 * meaning next to that scout rather than inside it.
 */
using UnityEngine;
using Xunit;

namespace LateJoinWithYourFriends.Tests;

// The rules, branches and error paths that the jobs rest on.
public class RuleTests
{
    [Fact]
    public void LateJoin_DeadHost_FallsBackToTheHighestScoutThatCounts()
    {
        World.NewScene();
        // The host is dead, so it cannot be the target and a scout has to be chosen instead.
        World.Host(new Vector3(0f, 1f, 0f)).data.dead = true;
        World.Platform(new Vector3(40f, 10f, 40f));
        // This scout stands highest, but being fully passed out keeps it from counting.
        World.Scout(new Vector3(40f, 11f, 40f)).data.fullyPassedOut = true;
        World.Platform(new Vector3(-40f, 5f, -40f));
        var passedOut = World.Scout(new Vector3(-40f, 6f, -40f));
        // A merely passed-out scout still counts, so at height 6 it beats the standing scout at
        // height 1.
        passedOut.data.passedOut = true;
        World.Scout(new Vector3(20f, 1f, -20f));
        Assert.InRange(World.JoinLate().From(passedOut.Center), 1f, 2.5f);
    }

    [Fact]
    public void LateJoin_Lowest_RevivesNextToTheLowestScout()
    {
        World.NewScene("[General]\nSpawnTarget = Lowest");
        World.Platform(new Vector3(0f, 5f, 0f));
        World.Host(new Vector3(0f, 6f, 0f));
        var lowest = World.Scout(new Vector3(30f, 1f, 30f));
        Assert.InRange(World.JoinLate().From(lowest.Center), 1f, 2.5f);
    }

    [Fact]
    public void LateJoin_PreferredTargetNotOnTheGroundInTime_TakesAnyScoutThatIs()
    {
        // A one-second wait for the preferred target is set here so the fallback comes quickly.
        World.NewScene("[Timing]\nPreferredTargetWaitSeconds = 1");
        var host = World.Host(new Vector3(0f, 10f, 0f));
        // Climbing and not grounded makes the host an unusable target until the wait runs out.
        host.data.isGrounded = false;
        host.data.isClimbingAnything = true;
        var grounded = World.Scout(new Vector3(30f, 1f, 30f));
        World.Spawner.SpawnDeadAtBaseCamp(true);
        // After 1.2 seconds the player is expected to stay dead while the code is still waiting.
        Engine.Run(1.2f);
        Assert.True(Character.localCharacter.data.dead);
        // By 3.2 seconds in total the wait has run out and the grounded scout is taken.
        Engine.Run(2f);
        Assert.InRange(Character.localCharacter.From(grounded.Center), 1f, 2.5f);
    }

    [Fact]
    public void MapStart_CoveredByFog_RevivesNextToTheHighestScout()
    {
        World.NewScene("[General]\nSpawnTarget = MapStart");
        World.Map.previousCampfire = World.Place<Campfire>("Campfire", new Vector3(-50f, 0f, -50f));
        // The fog sphere at the origin, with these ID and size values, is expected to cover the
        // previous campfire, so the map start is refused.
        var fog = World.Place<OrbFogHandler>("Fog", Vector3.zero);
        fog.currentID = 1;
        fog.currentSize = 60f;
        fog.gameObject.AddComponent<FogSphere>();
        World.Host(new Vector3(0f, 1f, 0f));
        World.Platform(new Vector3(30f, 5f, 30f));
        var highest = World.Scout(new Vector3(30f, 6f, 30f));
        Assert.InRange(World.JoinLate().From(highest.Center), 1f, 2.5f);
    }

    [Fact]
    public void NobodyAlive_InTheVoid_StaysDeadEvenWhenTheGameWouldRevive()
    {
        World.NewScene();
        // Only the joiner is in the scene, placed inside the void biome, so nobody alive is there
        // to revive next to.
        World.Place<Peak.VoidBiome>("Void", new Vector3(0f, 1f, 0f));
        Assert.True(World.Reconnect(new Vector3(0f, 1f, 0f), canRevive: true).data.dead);
    }

    [Fact]
    public void Reconnect_StoredDeadOrHandleReconnectsOff_IsLeftToTheGame_WithAnOutOfBoundsSpotMovedToThePlane()
    {
        World.NewScene();
        World.Host(new Vector3(10f, 1f, 10f));
        Assert.True(World.Reconnect(new Vector3(0f, 1f, 0f), dead: true, canRevive: false).data.dead);

        World.NewScene("[General]\nHandleReconnects = false");
        World.Host(new Vector3(10f, 1f, 10f));
        // A spot 1000 units down counts as out of bounds, and with HandleReconnects off the game
        // is left to handle it.
        var player = World.Reconnect(new Vector3(0f, -1000f, 0f), stored: (Segment)1, canRevive: false);
        Assert.True(player.data.dead);
        Assert.True(player.From(World.Plane.transform.position) < 0.01f);
    }

    [Theory]
    [InlineData("room=another room")]
    [InlineData("savedAtUtc=1")]
    [InlineData("segment=0")]
    [InlineData("x=not a number")]
    public void Return_IsRefused_ForAnotherRoom_TooOld_AnotherSegment_OrAnUnreadableFile(string wrongLine)
    {
        World.NewScene();
        var host = World.Host(new Vector3(10f, 1f, 10f));
        World.WriteSave(new Vector3(50f, 1f, 50f), wrongLine);
        // A refused save sends the player next to the host, not to the saved spot at (50, 1, 50).
        Assert.InRange(World.Reconnect(new Vector3(0f, 1f, 0f)).From(host.Center), 1f, 2.5f);
    }

    [Fact]
    public void Return_SpawnedAlive_IsWarpedToTheSavedSpot()
    {
        World.NewScene();
        World.Host(new Vector3(10f, 1f, 10f));
        World.WriteSave(new Vector3(50f, 1f, 50f));
        var player = World.Reconnect(new Vector3(0f, 1f, 0f), stored: (Segment)1);
        Engine.Run(2f);
        Assert.False(player.data.dead);
        // The saved spot is expected 0.2 higher than it was written.
        Assert.True(player.From(new Vector3(50f, 1.2f, 50f)) < 0.01f);
    }

    [Fact]
    public void ApplyRevivePenalty_RaisesHungerAndCurse()
    {
        World.NewScene("[General]\nApplyRevivePenalty = true");
        World.Host(new Vector3(10f, 1f, 10f));
        var afflictions = World.JoinLate().refs.afflictions;
        Assert.True(afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger) > 0f);
        Assert.True(afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse) > 0f);
    }

    [Fact]
    public void WakeUp_PassesOutAndWakesOnFlatGround_ButIsSkippedNearALedge()
    {
        World.NewScene();
        World.Host(new Vector3(10f, 1f, 10f));
        World.Spawner.SpawnDeadAtBaseCamp(true);
        Assert.True(Engine.RunUntil(() => Character.localCharacter.data.passedOut, 3f));
        Assert.True(Engine.RunUntil(() => !Character.localCharacter.data.passedOut, 5f));

        World.NewScene();
        // A small box puts the host on a raised top with a drop close by, so the wake-up sequence
        // should not start there.
        Physics.AddBox(new Vector3(50f, 4.5f, 50f), new Vector3(4f, 1f, 4f));
        World.Host(new Vector3(50f, 6f, 50f));
        World.Spawner.SpawnDeadAtBaseCamp(true);
        Assert.False(Engine.RunUntil(() => Character.localCharacter.data.passedOut, 3f));
        Assert.False(Character.localCharacter.data.dead);
    }

    [Fact]
    public void Guard_BrokenRagdoll_LeavesTheJoinerDeadBeforeTheRevive_AndKillsAfterIt()
    {
        World.NewScene();
        World.Host(new Vector3(10f, 1f, 10f));
        World.Spawner.SpawnDeadAtBaseCamp(true);
        // A non-unit rotation on one ragdoll part stands for a broken ragdoll.
        Character.localCharacter.refs.ragdoll.partList[2].Rig.rotation = new Quaternion(0f, 0f, 0f, 0.5f);
        Engine.Run(5f);
        // Before the revive, the broken ragdoll leaves the joiner dead.
        Assert.True(Character.localCharacter.data.dead);

        World.NewScene();
        World.Host(new Vector3(10f, 1f, 10f));
        var player = World.JoinLate();
        Assert.False(player.data.dead);
        player.refs.ragdoll.partList[2].Rig.rotation = new Quaternion(0f, 0f, 0f, 0.5f);
        Engine.Run(5f);
        // After the revive, the same broken ragdoll kills the player.
        Assert.True(player.data.dead);
    }

    [Fact]
    public void Guard_FallRightAfterSpawning_MovesThePlayerNextToTheHighestScout()
    {
        World.NewScene();
        World.Host(new Vector3(10f, 1f, 10f));
        World.Platform(new Vector3(40f, 5f, 40f));
        var highest = World.Scout(new Vector3(40f, 6f, 40f));
        var player = World.JoinLate();
        foreach (var part in player.refs.ragdoll.partList)
            part.Rig.position += Vector3.down * 31f;
        Engine.Frame();
        // A single frame is enough for the guard to move the player next to the highest scout.
        Assert.InRange(player.From(highest.Center), 1f, 2.5f);
    }
}
