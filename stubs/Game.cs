// Stand-in for the climbing game: its characters, spawn code, map, fog and Void that the plug-in patches and reads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public enum Segment : byte { }

public struct ReconnectData
{
    public Vector3 position;
    public Segment mapSegment;
    public bool dead;
}

public class CharacterData
{
    public bool dead, passedOut, fullyPassedOut, isGrounded, isClimbingAnything, isInFog;
}

public class Bodypart : UnityEngine.Object
{
    public Rigidbody Rig;
}

public class CharacterAfflictions
{
    public enum STATUSTYPE { Cold, Hunger, Curse }

    readonly Dictionary<STATUSTYPE, float> statuses = new();

    public float GetCurrentStatus(STATUSTYPE type) => statuses.GetValueOrDefault(type);
    internal void AddStatus(STATUSTYPE type, float amount) => statuses[type] = GetCurrentStatus(type) + amount;
}

public class CharacterStats
{
    public bool justDied, justRevived;
    public readonly List<(bool, float)> recorded = new();

    public void Record(bool revived, float height) => recorded.Add((revived, height));
}

public class CharacterRagdoll
{
    public readonly List<Bodypart> partList = new();
}

public class CharacterRefs
{
    public readonly CharacterRagdoll ragdoll = new();
    public readonly CharacterAfflictions afflictions = new();
    public readonly CharacterStats stats = new();
}

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static readonly List<Character> AllCharacters = new();

    public readonly CharacterData data = new();
    public readonly CharacterRefs refs = new();
    public bool warping;
    public PhotonView photonView { get; private set; }
    public bool IsPlayerControlled => photonView.Owner != null;

    public Vector3 Center
    {
        get
        {
            Vector3 sum = Vector3.zero;
            foreach (var part in refs.ragdoll.partList)
                sum += part.Rig.position;
            return sum * (1f / refs.ragdoll.partList.Count);
        }
    }

    // How the host (and the spawner) brings a player's character into the scene.
    public static Character Spawn(Player owner, Vector3 position, bool isLocal)
    {
        var go = new GameObject("Character " + owner.NickName);
        go.AddComponent<PhotonView>().Owner = owner;
        var character = go.AddComponent<Character>();
        go.AddComponent<CharacterClimbing>();
        foreach (var (part, height) in new[] { ("Legs", -0.5f), ("Torso", 0f), ("Head", 0.5f) })
            character.refs.ragdoll.partList.Add(new Bodypart { name = part, Rig = new Rigidbody { position = position + Vector3.up * height } });
        if (isLocal)
            localCharacter = character;
        return character;
    }

    void Awake()
    {
        photonView = GetComponentInChildren<PhotonView>();
        AllCharacters.Add(this);
    }

    void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (ReferenceEquals(localCharacter, this))
            localCharacter = null;
    }

    void RPCA_Die()
    {
        data.dead = true;
        refs.stats.justDied = true;
    }

    void ReviveCharacter(bool applyStatus)
    {
        data.dead = data.passedOut = data.fullyPassedOut = false;
        if (!applyStatus)
            return;
        refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.3f);
        refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Curse, 0.05f);
    }

    void RPCA_ReviveAtPosition(Vector3 position, bool applyStatus, int segment)
    {
        Console.WriteLine($"[Game] Revive smoke and sound at {position} (segment {segment}).");
        ReviveCharacter(applyStatus);
        WarpPlayerRPC(position, true);
    }

    void WarpPlayerRPC(Vector3 position, bool poof)
    {
        Vector3 delta = position - Center;
        foreach (var part in refs.ragdoll.partList)
            part.Rig.position += delta;
    }

    void StartPassedOutOnTheBeach()
    {
        data.passedOut = true;
        StartCoroutine(WakeUp());
    }

    IEnumerator WakeUp()
    {
        yield return new WaitForSeconds(3f);
        data.passedOut = false;
    }
}

public static class PlayerHandler
{
    public static bool TryGetCharacter(int actorNumber, out Character character)
    {
        character = Character.AllCharacters.FirstOrDefault(c => c.photonView.Owner?.ActorNumber == actorNumber);
        return character != null;
    }
}

public static class HelperFunctions
{
    const int CharacterLayer = 9;
    public static readonly int AllPhysicalExceptCharacter = ~(1 << CharacterLayer);
}

// The game's spawn code, which the plug-in patches; the patched methods are kept from being inlined.
public class CharacterSpawner : MonoBehaviour
{
    public static Vector3 RandomBaseCampOffset
    {
        get
        {
            Vector2 offset = UnityEngine.Random.insideUnitCircle * 3f;
            return new Vector3(offset.x, 0f, offset.y);
        }
    }

    // A player joining a run in progress.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnDeadAtBaseCamp(bool andRevive)
    {
        Character.Spawn(PhotonNetwork.LocalPlayer, SpawnPoint.LocalSpawnPoint.transform.position, true);
        DeathOnArrival();
        if (andRevive)
            ReviveAtBaseCamp();
    }

    // A player coming back: too far behind the group, or stored dead, means dead on arrival.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReconnectingPlayerSpawn(Segment currentMapStage, ReconnectData reconnectData, bool canRevive)
    {
        Character.Spawn(PhotonNetwork.LocalPlayer, reconnectData.position, true);
        if (!reconnectData.dead && reconnectData.mapSegment >= currentMapStage)
            return;
        DeathOnArrival();
        if (canRevive)
            ReviveAtBaseCamp();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void DeathOnArrival() => Character.localCharacter.photonView.RPC("RPCA_Die", RpcTarget.All);

    static void ReviveAtBaseCamp()
    {
        RespawnChest statue = MapHandler.BaseCampScoutStatue;
        Character.localCharacter.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All,
            SpawnPoint.LocalSpawnPoint.transform.position + RandomBaseCampOffset, true, statue != null ? (int)statue.SegmentNumber : 0);
    }
}

public class CharacterClimbing : MonoBehaviour
{
    Character character;

    void Awake() => character = GetComponentInChildren<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopAnyClimbing() => character.data.isClimbingAnything = false;
}

public class MapHandler : Singleton<MapHandler>
{
    public Segment currentSegment;
    public Campfire previousCampfire;
    public RespawnChest previousScoutStatue, baseCampScoutStatue;
    public readonly List<string> biomes = new();

    public static Segment CurrentSegmentNumber => Instance.currentSegment;
    public static Campfire PreviousCampfire => Instance.previousCampfire;
    public static RespawnChest PreviousScoutStatue => Instance.previousScoutStatue;
    public static RespawnChest BaseCampScoutStatue => Instance.baseCampScoutStatue;

    public static string GetBiomeForSegment(int segment)
        => segment < Instance.biomes.Count ? Instance.biomes[segment] : "unknown";
}

public class Campfire : MonoBehaviour { }

public class RespawnChest : MonoBehaviour
{
    public Segment SegmentNumber;
}

public class SpawnPoint : MonoBehaviour
{
    public static SpawnPoint LocalSpawnPoint;

    void Awake() => LocalSpawnPoint = this;
}

public class OrbFogHandler : Singleton<OrbFogHandler>
{
    public int currentID = -1;
    public float currentSize;
    public bool isMoving;

    public static bool IsFoggingCurrentSegment
        => Instance != null && MapHandler.Instance != null && Instance.currentID == (int)MapHandler.CurrentSegmentNumber;
}

public class FogSphere : MonoBehaviour
{
    public Vector3 fogPoint;
}

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake() => Instance = (T)this;
    }
}

namespace Peak
{
    public class VoidBiome : MonoBehaviour
    {
        public static VoidBiome instance;
        public static bool VoidBiomeActive => instance != null && instance.gameObject.activeInHierarchy;

        void Awake() => instance = this;

        // Each seat gets its own spot, two metres apart.
        public Vector3 GetSpawnPosition(int seat) => transform.position + new Vector3(seat * 2f, 0f, 0f);
    }
}

namespace Peak.Network
{
    public static class NetCode
    {
        public static NetSession Session { get; } = new();
    }

    public sealed class NetSession
    {
        public int SeatNumber => PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;
    }
}
