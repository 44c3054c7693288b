/*
 * Revives a player who joins or reconnects into a run in progress, where the game kills them on
 * arrival, and spawns them near a living scout or at the current biome start instead. Harmony
 * prefixes on the spawner clear the game's own revive flag. They then start
 * ReviveNearTargetRoutine, either directly or through the armed fields, which the DeathOnArrival
 * finalizer consumes. That coroutine waits for the death, checks the ragdoll and tries a saved
 * position first. Otherwise it polls living scouts until one has stood on ground long enough,
 * revives through ReviveAt and starts the DampLaunchAfterSpawn and WatchAfterSpawn guards.
 * Separately, Update writes the player's position to a text file every few seconds and, after a
 * rejoin, decides whether that file may be used, which either the revive routine or
 * ReturnWhenSpawnedAlive then consumes once.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace LateJoinWithYourFriends;

/// <summary>
/// Read from config on each revive; Host, Highest and Lowest are resolved in PreferredTarget and
/// ByHeight, while MapStart is tried before the polling loop and falls back to Highest.
/// </summary>
enum SpawnTarget
{
    Host,
    Highest,
    Lowest,
    MapStart
}

[BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Set in Awake; the static Harmony patches and the static ReviveAt reach coroutines through it
    /// and skip that work while it is null.
    /// </summary>
    internal static Plugin Instance;
    internal static ManualLogSource Log;

    /// <summary>
    /// Bound in Awake and read through .Value at each use, so a changed setting applies to the next
    /// check rather than requiring a restart.
    /// </summary>
    static ConfigEntry<bool> Enabled;
    static ConfigEntry<SpawnTarget> Target;
    static ConfigEntry<bool> WakeUpAnimation;
    static ConfigEntry<bool> PoofEffect;
    static ConfigEntry<bool> HandleReconnects;
    static ConfigEntry<bool> ApplyRevivePenalty;
    static ConfigEntry<float> StableGroundSeconds;
    static ConfigEntry<float> PreferredTargetWaitSeconds;

    /// <summary>
    /// Set by the reconnect prefix and cleared by the DeathOnArrival finalizer;
    /// armedCampWouldRevive keeps the game's original revive flag for the fallback, and armedAt
    /// limits how late the finalizer may act.
    /// </summary>
    static bool armed;
    static bool armedCampWouldRevive;
    static float armedAt;
    /// <summary>
    /// Handle of the running ReviveNearTargetRoutine; every exit path of that coroutine resets it
    /// to null, and ReturnWhenSpawnedAlive backs off while it is set so the two never both move the
    /// character.
    /// </summary>
    Coroutine routine;

    /// <summary>
    /// Metres subtracted from the fog radius in IsInFog, and also the default wait in seconds for
    /// PreferredTargetWaitSeconds.
    /// </summary>
    const float FogSafetyMargin = 20f;
    /// <summary>
    /// WatchAfterSpawn runs no ragdoll checks for the first 3 seconds after spawning.
    /// </summary>
    const float RagdollGraceSeconds = 3f;
    /// <summary>
    /// A ragdoll problem must persist this long, both before the revive and while watching
    /// afterwards, before the player is left dead or killed.
    /// </summary>
    const float RagdollBrokenConfirmSeconds = 1.5f;
    /// <summary>
    /// SafeToLieDown probes eight points on a circle of this radius and needs ground within 0.6 m
    /// of the centre height at each; LieDownClearance is the radius of the free sphere centred 1.05
    /// m above the ground.
    /// </summary>
    const float LieDownRadius = 1.6f;
    const float LieDownClearance = 0.9f;
    /// <summary>
    /// Any body part at or above 25 m/s triggers DampLaunchAfterSpawn, which keeps checking for 15
    /// seconds of fixed steps.
    /// </summary>
    const float LaunchSpeed = 25f;
    const float LaunchGuardSeconds = 15f;

    // --- Return To Last Position --------------------------------------------
    // Leave and come back (rejoin or crash) and you spawn where you were.
    // Conditions: alive, same room as the saved data, same part of the map
    // (segment), not in the fog, there is still ground.

    static ConfigEntry<bool> ReturnToLastPosition;
    /// <summary>
    /// Update never saves more often than every 2 seconds, whatever this is set to.
    /// </summary>
    static ConfigEntry<float> ReturnSaveIntervalSeconds;
    /// <summary>
    /// Compared in LoadMatchingSave against the minutes elapsed since SavedAtUtc.
    /// </summary>
    static ConfigEntry<float> ReturnMaxAgeMinutes;

    /// <summary>
    /// Lives in the BepInEx config folder; TrySavePosition writes a sibling ".tmp" file first and
    /// then moves it over this path.
    /// </summary>
    static string LastPositionFile
        => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, PluginInfo.PLUGIN_GUID + ".lastpos.txt");

    /// <summary>
    /// Parsed from "key=value" lines by ReadSave; Segment holds the Segment enum cast to int so it
    /// can be compared with MapHandler.CurrentSegmentNumber.
    /// </summary>
    sealed class SavedPosition
    {
        public string Room;
        public string Scene;
        public int Segment;
        public Vector3 Position;
        public System.DateTime SavedAtUtc;
    }

    const float ReturnMinDistance = 8f;          // no point warping to where we already are
    const float ReturnDecisionTimeout = 45f;     // after this, give up and stay dead / normal spawn

    bool returnEligible;        // seen leaving the room; decide on first local-character event
    bool returnPending;         // decided: try to return once the character spawns
    /// <summary>
    /// Realtime stamp written by EvaluateReturn; Update drops returnPending once
    /// ReturnDecisionTimeout seconds have passed since it.
    /// </summary>
    float returnPendingSince;
    /// <summary>
    /// Previous frame's room state, so entering a room is detected as a false-to-true edge.
    /// </summary>
    bool wasInRoom;
    /// <summary>
    /// Compared with Unity's overloaded != so a destroyed or replaced character object counts as
    /// new; reset on joining so the first character in the room always triggers the decision.
    /// </summary>
    Character lastLocalCharacter;
    /// <summary>
    /// Accumulates unscaled seconds between save attempts and is reset before each attempt, even
    /// one that saves nothing.
    /// </summary>
    float saveTimer;

    /// <summary>
    /// Called from Awake before PatchAll, so these entries exist before Update or any patch reads
    /// them.
    /// </summary>
    void BindReturnConfig()
    {
        ReturnToLastPosition = Config.Bind("Return To Last Position", "Enabled", true,
            "If you leave (or the game crashes) and rejoin the same room, go back to where you were. "
          + "Only if the group is still on the same part of the map, the fog hasn't reached it and there "
          + "is still ground. Players who were dead stay dead.");
        ReturnSaveIntervalSeconds = Config.Bind("Return To Last Position", "SaveIntervalSeconds", 10f,
            "How often to save your position, in seconds (only while alive and standing on the ground).");
        ReturnMaxAgeMinutes = Config.Bind("Return To Last Position", "MaxAgeMinutes", 30f,
            "How many minutes the saved position stays valid.");
    }

    // Runs every frame: notices leaving the room, decides at (re)join, feeds the save.
    void Update()
    {
        // While either toggle is off, wasInRoom is not updated, so switching the feature on while
        // already in a room makes the next frame count as entering it.
        if (!Enabled.Value || !ReturnToLastPosition.Value)
            return;

        bool inRoom = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null;

        // Entered a room: clear leftovers. Do NOT decide yet: decide on the first
        // local-character event after joining (it has our dead state by then).
        if (inRoom && !wasInRoom)
        {
            // Defers the decision rather than making it here, and clears any pending return left
            // from a previous room.
            returnEligible = true;
            returnPending = false;
            lastLocalCharacter = null;
        }
        wasInRoom = inRoom;

        if (!inRoom)
            return;

        // Checked every frame in the room; with returnEligible already cleared by EvaluateReturn,
        // later character objects only update lastLocalCharacter.
        var local = Character.localCharacter;
        if (local != null && local != lastLocalCharacter)
        {
            // a new character object appeared
            lastLocalCharacter = local;
            if (returnEligible)
            {
                // A positive decision starts the alive-path watcher here, while the
                // death-on-arrival path reads the same flag in TryConsumeReturnPosition; both
                // clear returnPending, so at most one of them uses the save.
                EvaluateReturn();
                if (returnPending)
                    StartCoroutine(ReturnWhenSpawnedAlive(local));
            }
        }

        // Example: a decision made at realtime 100 s that is still pending at 145.1 s is dropped
        // here and the player continues with the normal spawn.
        if (returnPending && Time.realtimeSinceStartup - returnPendingSince > ReturnDecisionTimeout)
        {
            Log.LogInfo("Did not return to the saved position in time (still dead); continuing normally.");
            returnPending = false;
        }

        // ---- saving ----
        if (returnEligible || returnPending)
            return; // don't save while a return decision is pending

        // Unscaled time keeps saving on schedule when the game's time scale is changed.
        saveTimer += Time.unscaledDeltaTime;
        // Example: a configured 0.5 still saves only every 2 s, while the default 10 saves every
        // 10 s.
        if (saveTimer < Mathf.Max(2f, ReturnSaveIntervalSeconds.Value))
            return;
        saveTimer = 0f;
        TrySavePosition(local);
    }

    /// <summary>
    /// Saves only while the character is alive, awake, not warping, grounded and not climbing, on a
    /// gameplay map outside the Void and at a position within IsSanePosition's bounds; otherwise
    /// the previous save is left untouched.
    /// </summary>
    static void TrySavePosition(Character c)
    {
        if (c == null || c.data == null || c.data.dead || c.data.passedOut || c.data.fullyPassedOut || c.warping)
            return;
        if (!c.data.isGrounded || c.data.isClimbingAnything)
            return; // only save firm-ground positions; avoids saving mid-climb / mid-fall spots

        // don't save from non-gameplay states
        if (Singleton<MapHandler>.Instance == null || Peak.VoidBiome.VoidBiomeActive)
            return;

        // Scenes named "Airport" and "Title" are never saved, so the file keeps the last position
        // from an actual map.
        var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        if (scene == "Airport" || scene == "Title")
            return;

        Vector3 p = c.Center;
        if (!IsSanePosition(p))
            return;

        // Floats use the "R" round-trip format and the invariant culture, matching the invariant
        // parsing in ReadSave; the timestamp is stored as UTC ticks.
        try
        {
            // Invariant culture for positions (dot decimal separator).
            var lines = new[]
            {
                "room=" + PhotonNetwork.CurrentRoom.Name,
                "scene=" + scene,
                "segment=" + ((int)MapHandler.CurrentSegmentNumber).ToString(),
                "x=" + p.x.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                "y=" + p.y.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                "z=" + p.z.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                "savedAtUtc=" + System.DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)
            };
            // The previous save stays on disk until the new text has been written completely to
            // the temporary file.
            string tmp = LastPositionFile + ".tmp";
            System.IO.File.WriteAllText(tmp, string.Join("\n", lines));
            if (System.IO.File.Exists(LastPositionFile))
                System.IO.File.Delete(LastPositionFile);
            System.IO.File.Move(tmp, LastPositionFile);
        }
        catch (System.Exception e)
        {
            // Any I/O failure only logs a warning; the next interval simply tries again.
            Log.LogWarning("Could not save position: " + e.Message);
        }
    }

    /// <summary>
    /// Reads the file line by line; unknown keys are ignored, lines with no '=' or starting with
    /// '=' are skipped, missing coordinates stay 0, a missing savedAtUtc leaves DateTime's default
    /// so the age check rejects it, and any parse failure or a missing room yields null.
    /// </summary>
    static SavedPosition ReadSave()
    {
        try
        {
            if (!System.IO.File.Exists(LastPositionFile))
                return null;
            string[] lines = System.IO.File.ReadAllLines(LastPositionFile);
            SavedPosition d = new();
            float x = 0, y = 0, z = 0;
            foreach (var line in lines)
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq);
                // Only the first '=' splits the line, so a room name containing '=' is kept whole.
                string val = line.Substring(eq + 1);
                switch (key)
                {
                    case "room": d.Room = val; break;
                    case "scene": d.Scene = val; break;
                    case "segment": d.Segment = int.Parse(val, System.Globalization.CultureInfo.InvariantCulture); break;
                    case "x": x = float.Parse(val, System.Globalization.CultureInfo.InvariantCulture); break;
                    case "y": y = float.Parse(val, System.Globalization.CultureInfo.InvariantCulture); break;
                    case "z": z = float.Parse(val, System.Globalization.CultureInfo.InvariantCulture); break;
                    case "savedAtUtc": d.SavedAtUtc = new System.DateTime(long.Parse(val, System.Globalization.CultureInfo.InvariantCulture), System.DateTimeKind.Utc); break;
                }
            }
            d.Position = new Vector3(x, y, z);
            if (string.IsNullOrEmpty(d.Room))
                return null;
            return d;
        }
        catch (System.Exception e)
        {
            Log.LogWarning("Saved position is unreadable; ignoring it: " + e.Message);
            return null;
        }
    }

    // Loads a save and says why it doesn't match (when that's the case).
    static SavedPosition LoadMatchingSave(out string problem)
    {
        // Checks that only need the file and the current room, in this order: file readable, same
        // room name, same scene, not older than MaxAgeMinutes; the first failure sets problem and
        // returns null.
        var d = ReadSave();
        if (d == null)
        {
            problem = "no saved position";
            return null;
        }

        if (PhotonNetwork.CurrentRoom == null || d.Room != PhotonNetwork.CurrentRoom.Name)
        {
            problem = "saved position is from another room";
            return null;
        }
        if (d.Scene != UnityEngine.SceneManagement.SceneManager.GetActiveScene().name)
        {
            problem = "saved position is from another map";
            return null;
        }
        // Example: a save written 40 minutes ago with the default 30-minute limit fails with
        // "saved position is too old (40 min)".
        double age = (System.DateTime.UtcNow - d.SavedAtUtc).TotalMinutes;
        if (age > ReturnMaxAgeMinutes.Value)
        {
            problem = $"saved position is too old ({age:0} min)";
            return null;
        }
        problem = null;
        return d;
    }

    // Returns the position to respawn at, or false (with the reason) if we must
    // not use it.
    static bool TryGetReturnPosition(out Vector3 position, out string problem)
    {
        // Adds the live world checks that LoadMatchingSave cannot do at join time: map loaded, not
        // in the Void, group still in the saved segment, position within bounds, outside the fog
        // margin, and ground below.
        position = default;
        var d = LoadMatchingSave(out problem);
        if (d == null)
            return false;

        if (Singleton<MapHandler>.Instance == null)
        {
            problem = "map not loaded yet";
            return false;
        }

        if (Peak.VoidBiome.VoidBiomeActive)
        {
            problem = "the group is in the Void";
            return false;
        }

        Segment now = MapHandler.CurrentSegmentNumber;
        if ((int)now != d.Segment)
        {
            problem = $"the group has left that segment ({(Segment)d.Segment} -> {now})";
            return false;
        }

        Vector3 p = d.Position;
        if (!IsSanePosition(p))
        {
            problem = $"invalid saved position {p}";
            return false;
        }

        if (IsInFog(p))
        {
            problem = "covered by fog";
            return false;
        }

        // There has to be ground right below the saved position.
        var mask = HelperFunctions.AllPhysicalExceptCharacter;
        // The ray starts 1 m above the saved point and is 4 m long, so ground must lie between 1 m
        // above and 3 m below it.
        if (Physics.Raycast(p + Vector3.up, Vector3.down, out RaycastHit hit, 4f, mask, QueryTriggerInteraction.Ignore))
        {
            // Example: ground hit at y = 100 gives a spawn at y = 101.2, the same standing height
            // TryGroundNear uses.
            position = hit.point + Vector3.up * 1.2f; // the saved spot stands on the ground; give a little room
            return true;
        }

        problem = "no ground at that spot";
        return false;
    }

    // Called where a revive is about to happen: if there is a valid saved position
    // for this room, we eat it and use it. One-shot.
    bool TryConsumeReturnPosition(out Vector3 position)
    {
        // Lets the revive routine use a saved position; because returnPending is cleared before
        // the live checks, a failed check also ends any further return attempt for this join.
        position = default;
        if (!Enabled.Value || !ReturnToLastPosition.Value)
            return false;

        // Decide now if no local-character event has done it yet.
        if (returnEligible)
            EvaluateReturn();

        if (!returnPending)
            return false;

        returnPending = false; // one shot

        if (TryGetReturnPosition(out position, out string problem))
        {
            return true;
        }

        Log.LogInfo("Cannot return to the saved position: " + problem + ".");
        return false;
    }

    // Decides once, after entering a room, whether a saved position may be used.
    void EvaluateReturn()
    {
        // Only the file-level checks run here; the live world checks wait until the save is
        // consumed, when the character actually exists. Starting the timeout here bounds how long
        // the decision stays open.
        returnEligible = false;
        returnPending = LoadMatchingSave(out string problem) != null;
        returnPendingSince = Time.realtimeSinceStartup;
        Log.LogInfo(returnPending
            ? "Found a saved position for this room."
            : "No usable saved position: " + problem + ".");
    }

    // Once the spawned character is alive and stable: warp it back to the saved
    // position if the conditions still hold and we aren't already there.
    IEnumerator ReturnWhenSpawnedAlive(Character self)
    {
        // Requires 3 seconds in a row without warping or being passed out; any such frame restarts
        // the count, and a death ends the attempt.
        float stable = 0f;
        while (returnPending && self != null)
        {
            if (self.data.dead) { yield break; } // never came alive again
            stable = self.warping || self.data.passedOut ? 0f : stable + Time.deltaTime;
            if (stable >= 3f) break;
            yield return null;
        }
        // A running revive routine consumes the save itself through TryConsumeReturnPosition, so
        // this path leaves returnPending set and stops.
        if (!returnPending || self == null || self.data.dead || routine != null) yield break;

        // Cleared before the checks so a failure here also ends this join's return attempt.
        returnPending = false;

        if (!TryGetReturnPosition(out Vector3 back, out string problem))
        {
            Log.LogInfo("Cannot return to the saved position: " + problem + ".");
            yield break;
        }

        float dist = Vector3.Distance(self.Center, back);
        // Example: a character already 5 m from the saved point stays where it is, since the
        // threshold is 8 m.
        if (dist < ReturnMinDistance)
        {
            Log.LogInfo($"Already close to the saved position ({dist:0} m); nothing to do.");
            yield break;
        }

        Log.LogInfo($"Returning to last saved position: {back} ({dist:0} m away).");
        // The warp RPC goes to all clients; both guards then run as after a revive, with the warp
        // target as the spawn point to watch.
        self.photonView.RPC("WarpPlayerRPC", RpcTarget.All, back, false);
        StartCoroutine(DampLaunchAfterSpawn(self));
        StartCoroutine(WatchAfterSpawn(self, back));
    }

    /// <summary>
    /// Binds all settings before patching so the patches never read an unbound entry.
    /// </summary>
    void Awake()
    {
        Instance = this;
        Log = Logger;
        Enabled = Config.Bind("General", "Enabled", true,
            "When joining a run in progress, spawn alive instead of staying dead until the next statue.");
        Target = Config.Bind("General", "SpawnTarget", SpawnTarget.Host,
            "Where to spawn: Host (falls back to the highest living scout if the host is dead), Highest (highest living scout), Lowest (lowest living scout) or MapStart (starting point of the current biome; if the fog has already covered it, spawns next to the highest living scout).");
        WakeUpAnimation = Config.Bind("General", "WakeUpAnimation", true,
            "Spawn passed out and wake up, like at the start of a run. Skipped on uneven ground.");
        PoofEffect = Config.Bind("General", "PoofEffect", false,
            "Play the revive smoke and sound when spawning. When off, you appear without any effect (for everyone, even players without the mod).");
        HandleReconnects = Config.Bind("General", "HandleReconnects", true,
            "Also applies when you reconnect and the game would kill you for being too far behind. Players who were already dead stay dead.");
        ApplyRevivePenalty = Config.Bind("General", "ApplyRevivePenalty", false,
            "Apply the revive penalty (curse/hunger) when spawning.");
        StableGroundSeconds = Config.Bind("Timing", "StableGroundSeconds", 0.5f,
            "How long the target must stand on solid ground (not climbing or falling) before you spawn next to them.");
        PreferredTargetWaitSeconds = Config.Bind("Timing", "PreferredTargetWaitSeconds", FogSafetyMargin,
            "How long to wait for the chosen target to be on the ground before accepting any living scout on the ground.");
        BindReturnConfig();
        // PatchAll finds the nested [HarmonyPatch] classes of this assembly.
        new Harmony(PluginInfo.PLUGIN_GUID).PatchAll();
        Log.LogInfo($"Late Join With Your Friends v{PluginInfo.PLUGIN_VERSION} loaded (target: {Target.Value}).");
    }

    // Remembers that the next death on arrival should start the revive routine.
    static void Arm(bool campWouldRevive)
    {
        // Only records the request; the DeathOnArrival finalizer starts the routine once the game
        // has run its arrival death.
        armed = true;
        armedCampWouldRevive = campWouldRevive;
        armedAt = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// Restarting stops any earlier revive routine so only one ever runs.
    /// </summary>
    void StartReviveRoutine(bool campWouldRevive)
    {
        if (routine != null)
            StopCoroutine(routine);
        routine = StartCoroutine(ReviveNearTargetRoutine(campWouldRevive));
    }

    IEnumerator ReviveNearTargetRoutine(bool campWouldRevive)
    {
        // Wait for the game to kill the arriving character.
        float waitedForDeath = 0f;
        // Waits up to 15 unscaled seconds for a local character to exist and be dead.
        while (waitedForDeath < 15f && (Character.localCharacter == null || !Character.localCharacter.data.dead))
        {
            waitedForDeath += Time.unscaledDeltaTime;
            yield return null;
        }

        Character self = Character.localCharacter;
        if (self == null || !self.data.dead)
        {
            Log.LogWarning("Local character did not die on arrival; nothing to do.");
            routine = null;
            yield break;
        }

        // A short pause after the death before the ragdoll is inspected.
        yield return new WaitForSeconds(0.5f);

        // A ragdoll that is still broken after a short while is not revived.
        string problem = RagdollProblem(self);
        // Re-checks each frame for up to 1.5 seconds and stops as soon as RagdollProblem returns
        // null; a character destroyed meanwhile ends the routine.
        for (float t = 0f; problem != null && t < RagdollBrokenConfirmSeconds; t += Time.deltaTime)
        {
            yield return null;
            if (self == null)
            {
                routine = null;
                yield break;
            }
            problem = RagdollProblem(self);
        }
        if (problem != null)
        {
            Log.LogError("Ragdoll broken before revive (" + problem + "); staying dead. Rejoin to fix it.");
            routine = null;
            yield break;
        }

        // A usable saved position takes priority over the configured spawn target.
        if (TryConsumeReturnPosition(out Vector3 back))
        {
            Log.LogInfo($"Returning to last saved position: {back}.");
            yield return ReviveAt(self, back, ApplyRevivePenalty.Value, -1, WakeUpAnimation.Value);
            StartCoroutine(WatchAfterSpawn(self, back));
            routine = null;
            yield break;
        }

        // The fallback to Highest changes only this local copy, not the config value.
        SpawnTarget mode = Target.Value;
        Vector3 spawn;
        if (mode == SpawnTarget.MapStart)
        {
            if (TryMapStartPosition(out spawn, out string mapStartProblem))
            {
                Log.LogInfo($"Joined a run in progress; spawning at the map start: {spawn}.");
                yield return ReviveAt(self, spawn, ApplyRevivePenalty.Value, -1, WakeUpAnimation.Value);
                StartCoroutine(WatchAfterSpawn(self, spawn));
                routine = null;
                yield break;
            }
            Log.LogWarning("Map start unavailable (" + mapStartProblem + "); spawning next to the highest living scout.");
            mode = SpawnTarget.Highest;
        }

        Log.LogInfo($"Joined a run in progress; looking for a target ({mode}).");
        // Maps each scout to the game time at which it was first seen standing still; a scout that
        // moves is removed, which restarts its stability timer.
        var groundedSince = new Dictionary<Character, float>();
        float waited = 0f;
        Character lastPreferred = null;
        while (true)
        {
            if (self == null || !PhotonNetwork.InRoom)
            {
                routine = null;
                yield break;
            }
            if (!self.data.dead)
            {
                Log.LogInfo("Already revived by other means; cancelling.");
                routine = null;
                yield break;
            }

            // Rebuilt every frame, so scouts who die, leave or join are taken into account.
            List<Character> alive = AliveScouts(self);
            if (alive.Count == 0)
            {
                FallbackWhenNobodyAlive(self, campWouldRevive);
                routine = null;
                yield break;
            }

            // Uses Time.time, the same clock stored in groundedSince.
            float now = Time.time;
            foreach (Character scout in alive)
            {
                if (IsStandingStill(scout))
                {
                    if (!groundedSince.ContainsKey(scout))
                        groundedSince[scout] = now;
                }
                else
                {
                    groundedSince.Remove(scout);
                }
            }

            Character preferred = PreferredTarget(alive, mode);
            if (preferred != lastPreferred)
            {
                Log.LogInfo("Target: " + Describe(preferred) + ".");
                lastPreferred = preferred;
            }

            // The preferred target is used as soon as it is ready; once the wait runs out, any
            // ready scout will do, taken in the mode's height order. Example with defaults: the
            // host climbs for 20 s while another scout stands for 0.5 s, so the player spawns next
            // to that other scout.
            Character chosen = null;
            if (IsReady(preferred, groundedSince, now))
                chosen = preferred;
            else if (waited >= PreferredTargetWaitSeconds.Value)
                chosen = ByHeight(alive.Where(c => IsReady(c, groundedSince, now)), mode).FirstOrDefault();

            if (chosen != null)
            {
                spawn = SpawnPointNear(chosen);
                Log.LogInfo($"Spawning next to {Describe(chosen)} at {spawn}.");
                yield return ReviveAt(self, spawn, ApplyRevivePenalty.Value, -1, WakeUpAnimation.Value);
                StartCoroutine(WatchAfterSpawn(self, spawn));
                routine = null;
                yield break;
            }

            // Counted in game time; a target that never stands still keeps the routine polling
            // until someone does or nobody is alive.
            waited += Time.deltaTime;
            yield return null;
        }
    }

    /// <summary>
    /// Excludes the local character, non-player characters, dead ones and fully passed out ones;
    /// characters that are only passed out still count.
    /// </summary>
    static List<Character> AliveScouts(Character self)
    {
        return Character.AllCharacters
            .Where(c => c != null && c != self && c.IsPlayerControlled && c.data != null && !c.data.dead && !c.data.fullyPassedOut)
            .ToList();
    }

    /// <summary>
    /// Requires a non-empty list, since First throws otherwise; the caller returns before this when
    /// nobody is alive.
    /// </summary>
    static Character PreferredTarget(List<Character> alive, SpawnTarget mode)
    {
        if (mode == SpawnTarget.Host)
        {
            // With no master client the actor number -1 is looked up; a host who is not in the
            // alive list falls through to the highest scout.
            if (PlayerHandler.TryGetCharacter(PhotonNetwork.MasterClient?.ActorNumber ?? -1, out Character host) && alive.Contains(host))
                return host;
        }
        return ByHeight(alive, mode).First();
    }

    /// <summary>
    /// Every mode except Lowest sorts highest first by the centre's y, so Host and MapStart fall
    /// back to the highest scout.
    /// </summary>
    static IEnumerable<Character> ByHeight(IEnumerable<Character> scouts, SpawnTarget mode)
    {
        if (mode != SpawnTarget.Lowest)
            return scouts.OrderByDescending(c => c.Center.y);
        return scouts.OrderBy(c => c.Center.y);
    }

    // Campfire that started the current biome, or the plane if there is none.
    static Vector3 MapStartAnchor()
    {
        // Uses the campfire where the current biome began, or the local spawn point when there is
        // none, and logs the segment and biome it resolved.
        Campfire campfire = MapHandler.PreviousCampfire;
        Transform anchor = campfire != null ? campfire.transform : SpawnPoint.LocalSpawnPoint.transform;
        Segment segment = MapHandler.CurrentSegmentNumber;
        Log.LogInfo($"Map start: segment {segment}, biome {MapHandler.GetBiomeForSegment((int)segment)}, "
            + $"{(campfire != null ? "biome start campfire" : "plane")} at {anchor.position}.");
        return anchor.position;
    }

    /// <summary>
    /// Always produces a position with no fog check; when no ground is found it adds the game's
    /// random base camp offset to the anchor. Used only by the base camp fallback.
    /// </summary>
    static Vector3 MapStartPosition()
    {
        if (Peak.VoidBiome.VoidBiomeActive)
            return Peak.VoidBiome.instance.GetSpawnPosition(Peak.Network.NetCode.Session.SeatNumber);

        Vector3 anchor = MapStartAnchor();
        if (!TryGroundNear(anchor, out Vector3 position))
            return anchor + CharacterSpawner.RandomBaseCampOffset;
        return position;
    }

    /// <summary>
    /// Unlike MapStartPosition this can fail, with a reason, when the anchor is within the fog
    /// margin or no ground is found near it, which makes the caller switch to Highest.
    /// </summary>
    static bool TryMapStartPosition(out Vector3 position, out string problem)
    {
        problem = null;
        if (Peak.VoidBiome.VoidBiomeActive)
        {
            // In the Void, the position comes from the Void biome by seat number, skipping the fog
            // and ground checks.
            position = Peak.VoidBiome.instance.GetSpawnPosition(Peak.Network.NetCode.Session.SeatNumber);
            return true;
        }

        Vector3 anchor = MapStartAnchor();
        if (IsInFog(anchor))
        {
            position = default;
            problem = "covered by fog";
            return false;
        }
        if (!TryGroundNear(anchor, out position))
        {
            problem = "no ground near the campfire";
            return false;
        }
        return true;
    }

    // True when the position lies outside the fog sphere (with a safety margin)
    // while the fog is moving through the current segment.
    static bool IsInFog(Vector3 position)
    {
        // Returns false when there is no fog handler, the fog is not in the current segment, or
        // its sphere is inactive. Otherwise it compares the distance from the fog point with the
        // radius minus 20: with radius 200, a point 181 m out counts as in fog and one 179 m out
        // does not. Every call writes a log line.
        var handler = Singleton<OrbFogHandler>.Instance;
        if (handler == null || !OrbFogHandler.IsFoggingCurrentSegment)
            return false;

        FogSphere sphere = handler.GetComponentInChildren<FogSphere>();
        if (sphere == null || !sphere.gameObject.activeInHierarchy)
            return false;

        float distance = Vector3.Distance(sphere.fogPoint, position);
        Log.LogInfo($"Fog: radius {handler.currentSize:0}, point {distance:0} from center (moving: {handler.isMoving}).");
        return distance > handler.currentSize - FogSafetyMargin;
    }

    /// <summary>
    /// Bounds: |x| under 1500, y between -300 and 1300, z between -2000 and 4000, all exclusive,
    /// after rejecting NaN and infinity.
    /// </summary>
    static bool IsSanePosition(Vector3 p)
    {
        if (!IsFinite(p))
            return false;
        return Mathf.Abs(p.x) < 1500f && p.y > -300f && p.y < 1300f && p.z > -2000f && p.z < 4000f;
    }

    static bool IsFinite(Vector3 p)
    {
        return !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z)
            && !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z);
    }

    // Returns a description of what is physically wrong with the ragdoll, or null.
    internal static string RagdollProblem(Character c)
    {
        // Returns the first problem it finds: a non-finite centre, or any body part with a
        // non-finite position, a rotation whose squared norm is off from 1 by more than 0.05, a
        // distance over 25 m from the centre, or a speed over 300 m/s. Null parts and parts
        // without a rigidbody are skipped.
        Vector3 center = c.Center;
        if (!IsFinite(center))
            return $"invalid center {center}";

        foreach (Bodypart part in c.refs.ragdoll.partList)
        {
            Rigidbody rig = part != null ? part.Rig : null;
            if (rig == null)
                continue;

            Quaternion q = rig.rotation;
            // This is the squared norm, which is 1 for a proper rotation; example: 0.93 deviates
            // by 0.07 and is reported.
            float norm = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            if (!IsFinite(rig.position) || float.IsNaN(norm) || Mathf.Abs(norm - 1f) > 0.05f)
                return $"{part.name}: corrupted rotation/position (norm {norm:0.000}, pos {rig.position})";

            float distance = Vector3.Distance(rig.position, center);
            if (distance > 25f)
                return $"{part.name}: {distance:0.0} m from center";

            float speed = rig.linearVelocity.magnitude;
            if (speed > 300f)
                return $"{part.name}: speed {speed:0} m/s";
        }
        return null;
    }

    // Looks for flat, free ground around the anchor; prefers spots where the body
    // can lie down when the wake-up animation is on.
    static bool TryGroundNear(Vector3 anchor, out Vector3 position)
    {
        // Makes up to 24 random tries on a ring of 1.75 to 2.5 m around the anchor. It returns the
        // first free spot that also passes SafeToLieDown, or any free spot when the wake-up
        // animation is off. If none passes, it returns the first free spot found, and it fails
        // only when every try was rejected.
        var mask = HelperFunctions.AllPhysicalExceptCharacter;
        Vector3? firstFree = null;
        for (int i = 0; i < 24; i++)
        {
            // Normalizing places the offset on the ring rather than inside the circle; the random
            // radius then sets its distance.
            Vector2 offset = Random.insideUnitCircle.normalized * Random.Range(1.75f, 2.5f);
            // Casting from 4 m above through 10 m finds ground down to 6 m below the anchor; the
            // next check narrows that to within 3 m of the anchor's height.
            if (!Physics.Raycast(anchor + new Vector3(offset.x, 4f, offset.y), Vector3.down, out RaycastHit hit, 10f, mask, QueryTriggerInteraction.Ignore))
                continue;
            // A normal with y under 0.6 means a slope steeper than about 53 degrees.
            if (hit.normal.y < 0.6f || Mathf.Abs(hit.point.y - anchor.y) > 3f)
                continue;

            // The stand point is 1.2 m above the hit and must have a free sphere of 0.4 m radius
            // around it.
            Vector3 stand = hit.point + Vector3.up * 1.2f;
            if (Physics.CheckSphere(stand, 0.4f, mask, QueryTriggerInteraction.Ignore))
                continue;

            if (!firstFree.HasValue)
                firstFree = stand;
            if (!WakeUpAnimation.Value || SafeToLieDown(stand, out _))
            {
                position = stand;
                return true;
            }
        }
        position = firstFree.GetValueOrDefault();
        return firstFree.HasValue;
    }

    static bool SafeToLieDown(Vector3 standPosition, out string problem)
    {
        // The ground ray starts 0.5 m above the stand point and is 4 m long; the slope limit of
        // 0.85 is about 32 degrees.
        var mask = HelperFunctions.AllPhysicalExceptCharacter;
        if (!Physics.Raycast(standPosition + Vector3.up * 0.5f, Vector3.down, out RaycastHit ground, 4f, mask, QueryTriggerInteraction.Ignore))
        {
            problem = "no ground below";
            return false;
        }
        if (ground.normal.y < 0.85f)
        {
            problem = $"slope of {Vector3.Angle(ground.normal, Vector3.up):0}°";
            return false;
        }
        if (Physics.CheckSphere(ground.point + Vector3.up * 1.05f, LieDownClearance, mask, QueryTriggerInteraction.Ignore))
        {
            problem = "obstacle where the body would lie";
            return false;
        }
        // Eight probes at 45-degree steps, each cast from 1.5 m above the ground through 3 m; a
        // miss or a height difference over 0.6 m means a drop or step near where the body would
        // lie.
        for (int i = 0; i < 8; i++)
        {
            float angle = i * Mathf.PI / 4f;
            Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * LieDownRadius;
            if (!Physics.Raycast(ground.point + offset + Vector3.up * 1.5f, Vector3.down, out RaycastHit around, 3f, mask, QueryTriggerInteraction.Ignore)
                || Mathf.Abs(around.point.y - ground.point.y) > 0.6f)
            {
                problem = "ledge or step too close";
                return false;
            }
        }
        problem = null;
        return true;
    }

    // Holds the character in place when the physics launches it right after spawning.
    IEnumerator DampLaunchAfterSpawn(Character self)
    {
        // Checks after every physics step for up to 15 seconds, until the character dies or is
        // destroyed. When the fastest body part reaches 25 m/s, all linear and angular velocities
        // are zeroed for that step, and frames spent warping are skipped so a warp is not
        // cancelled.
        var fixedStep = new WaitForFixedUpdate();
        float elapsed = 0f;
        int damped = 0;
        while (elapsed < LaunchGuardSeconds && self != null && !self.data.dead)
        {
            yield return fixedStep;
            elapsed += Time.fixedDeltaTime;
            if (self == null || self.warping)
                continue;

            float maxSpeed = 0f;
            foreach (Bodypart part in self.refs.ragdoll.partList)
            {
                Rigidbody rig = part != null ? part.Rig : null;
                if (rig != null)
                    maxSpeed = Mathf.Max(maxSpeed, rig.linearVelocity.magnitude);
            }
            if (maxSpeed < LaunchSpeed)
                continue;

            foreach (Bodypart part in self.refs.ragdoll.partList)
            {
                Rigidbody rig = part != null ? part.Rig : null;
                if (rig == null)
                    continue;
                rig.linearVelocity = Vector3.zero;
                rig.angularVelocity = Vector3.zero;
            }
            // Only the first damping is logged as a warning; the total is reported when the guard
            // ends.
            if (damped++ == 0)
                Log.LogWarning($"Physics spike of {maxSpeed:0} m/s after spawning; holding the character in place.");
        }
        if (damped > 1)
            Log.LogInfo($"Anti-launch guard triggered {damped} times.");
    }

    // Watches the freshly spawned character: a broken ragdoll sends it to the death
    // zone, a fall or fling right after spawning moves it next to a living scout.
    IEnumerator WatchAfterSpawn(Character self, Vector3 spawn)
    {
        // Watches for 90 seconds or until death. It follows the ragdoll, a fall or fling, and the
        // position, fog state and cold status of the last frame without a warp, which the death
        // report at the end uses.
        float elapsed = 0f;
        bool reported = false;
        Vector3 last = spawn;
        bool lastInFog = false;
        float lastCold = 0f;
        float brokenFor = 0f;
        while (elapsed < 90f && self != null && !self.data.dead)
        {
            elapsed += Time.deltaTime;

            // No checks during the grace period or while warping; the problem must last 1.5
            // seconds in a row, since any clean frame resets brokenFor.
            string problem = elapsed >= RagdollGraceSeconds && !self.warping ? RagdollProblem(self) : null;
            if (problem == null)
            {
                if (brokenFor > 0f)
                    Log.LogInfo($"Ragdoll back to normal after {brokenFor:0.0} s.");
                brokenFor = 0f;
            }
            else
            {
                if (brokenFor == 0f)
                    Log.LogWarning("Ragdoll looks wrong (" + problem + "); checking whether it persists.");
                brokenFor += Time.deltaTime;
                if (brokenFor >= RagdollBrokenConfirmSeconds)
                {
                    Log.LogError("Ragdoll broken after spawning (" + problem + "); moving to the death zone. Rejoin to fix it.");
                    // Killing the character through the game's death RPC is the outcome for a
                    // confirmed broken ragdoll; the watcher then stops.
                    self.photonView.RPC("RPCA_Die", RpcTarget.All);
                    yield break;
                }
            }

            if (!self.warping)
            {
                last = self.Center;
                lastInFog = self.data.isInFog;
                lastCold = self.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold);

                // Example: spawned at y = 500 and at y = 465 after 12 s counts as a fall; a
                // horizontal move over 40 m in the first 10 s counts as a fling. Outside the Void,
                // leaving IsSanePosition's bounds also triggers the move.
                bool fell = elapsed < 20f && last.y < spawn.y - 30f;
                bool flung = elapsed < 10f
                    && Vector2.Distance(new Vector2(last.x, last.z), new Vector2(spawn.x, spawn.z)) > 40f;
                if (fell || flung || (!Peak.VoidBiome.VoidBiomeActive && !IsSanePosition(last)))
                {
                    Character rescuer = ByHeight(AliveScouts(self), SpawnTarget.Highest).FirstOrDefault();
                    Log.LogWarning($"{(fell ? "Fell" : "Flung")} from the spawn point ({spawn} -> {last}); "
                        + (rescuer != null ? "moving next to " + Describe(rescuer) + "." : "no living scout to move to."));
                    // With nobody alive the character is left where it is; in every case the
                    // watcher stops after this.
                    if (rescuer != null)
                        self.photonView.RPC("WarpPlayerRPC", RpcTarget.All, SpawnPointNear(rescuer), false);
                    yield break;
                }
            }

            if (!reported && elapsed >= 5f)
            {
                reported = true;
                Log.LogInfo($"5 s after spawning: position {last}, grounded: {self.data.isGrounded}, in fog: {lastInFog}.");
            }
            yield return null;
        }

        if (self != null && self.data.dead)
            Log.LogWarning($"Died {elapsed:0} s after spawning near {last} (cold: {lastCold:0.00}, in fog: {lastInFog}).");
    }

    /// <summary>
    /// A statue segment above -1 or an enabled PoofEffect uses the game's single revive-at-position
    /// RPC with its effect. Otherwise it revives, warps and sets the stats flags directly,
    /// recording the revive at the spawn height. The anti-launch guard starts in both cases.
    /// </summary>
    static IEnumerator ReviveAt(Character self, Vector3 position, bool applyStatus, int statueSegment, bool wakeUp)
    {
        if (statueSegment > -1 || PoofEffect.Value)
        {
            self.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, position, applyStatus, statueSegment);
        }
        else
        {
            // Revive without the smoke and sound.
            self.photonView.RPC("ReviveCharacter", RpcTarget.All, applyStatus);
            self.photonView.RPC("WarpPlayerRPC", RpcTarget.All, position, false);
            self.refs.stats.justDied = false;
            self.refs.stats.justRevived = true;
            self.refs.stats.Record(true, position.y);
        }

        if (Instance != null)
            Instance.StartCoroutine(Instance.DampLaunchAfterSpawn(self));

        if (!wakeUp)
            yield break;

        // The lie-down check runs at the spawn point itself; if it fails the player simply stays
        // standing.
        if (!SafeToLieDown(position, out string problem))
        {
            Log.LogInfo("Skipping the wake-up animation: " + problem + ".");
            yield break;
        }

        // Waits at least one frame, then until the warp finishes, so the passed-out start begins
        // at the new position.
        yield return null;
        while (self != null && self.warping)
            yield return null;

        if (self != null)
            AccessTools.Method(typeof(Character), "StartPassedOutOnTheBeach")?.Invoke(self, null);
    }

    static bool IsStandingStill(Character c)
    {
        // Standing still here means grounded, not climbing and not warping; horizontal movement is
        // not checked.
        return c.data.isGrounded && !c.data.isClimbingAnything && !c.warping;
    }

    static bool IsReady(Character c, Dictionary<Character, float> groundedSince, float now)
    {
        // Example: StableGroundSeconds 0.5, grounded since 10.0 s, now 10.6 s gives ready; a scout
        // missing from the dictionary is never ready.
        return groundedSince.TryGetValue(c, out float since) && now - since >= StableGroundSeconds.Value;
    }

    // A free spot with ground below, next to the target and in its line of sight.
    static Vector3 SpawnPointNear(Character target)
    {
        // Makes up to 12 tries on a ring of 1 to 1.75 m around the target, 1 m higher. A candidate
        // needs a clear line from the target's centre, a free 0.5 m sphere and ground within 4 m
        // below; otherwise it falls back to 2 m above the target.
        Vector3 center = target.Center;
        var mask = HelperFunctions.AllPhysicalExceptCharacter;
        for (int i = 0; i < 12; i++)
        {
            Vector2 offset = Random.insideUnitCircle.normalized * Random.Range(1f, 1.75f);
            Vector3 candidate = center + new Vector3(offset.x, 1f, offset.y);
            if (!Physics.Linecast(center, candidate, mask, QueryTriggerInteraction.Ignore)
                && !Physics.CheckSphere(candidate, 0.5f, mask, QueryTriggerInteraction.Ignore)
                && Physics.Raycast(candidate, Vector3.down, 4f, mask, QueryTriggerInteraction.Ignore))
                return candidate;
        }
        return center + Vector3.up * 2f;
    }

    void FallbackWhenNobodyAlive(Character self, bool campWouldRevive)
    {
        // Only when the game itself would have revived at camp and the Void is not active;
        // otherwise the player stays dead.
        if (campWouldRevive && !Peak.VoidBiome.VoidBiomeActive)
        {
            Log.LogInfo("Nobody alive; reviving at the campfire like vanilla.");
            StartCoroutine(ReviveAtBaseCampRoutine(self));
            return;
        }
        Log.LogInfo("Nobody alive; staying dead until the next statue (vanilla behavior).");
    }

    static IEnumerator ReviveAtBaseCampRoutine(Character self)
    {
        // Computed immediately when called, since this method only builds the ReviveAt iterator;
        // -1 is passed when neither statue exists, which selects ReviveAt's second branch unless
        // PoofEffect is on.
        Vector3 fallback = MapStartPosition();
        RespawnChest scoutStatue = MapHandler.PreviousScoutStatue ?? MapHandler.BaseCampScoutStatue;
        int statueSegment = scoutStatue != null ? (int)scoutStatue.SegmentNumber : -1;
        // This fallback always applies the revive penalty and wake-up flag, regardless of
        // ApplyRevivePenalty and WakeUpAnimation.
        return ReviveAt(self, fallback, true, statueSegment, true);
    }

    static string Describe(Character c)
    {
        if (c == null)
            return "nobody";
        // Prefers the owner's nickname, else the object name, and tags the master client with
        // "(host)".
        string name = c.photonView?.Owner?.NickName ?? c.name;
        if (!(c.photonView?.Owner?.IsMasterClient ?? false))
            return name;
        return name + " (host)";
    }

    // The game kills a late joiner on arrival; take over and revive instead of the
    // vanilla base camp revive.
    [HarmonyPatch(typeof(CharacterSpawner), nameof(CharacterSpawner.SpawnDeadAtBaseCamp))]
    static class SpawnDeadAtBaseCampPatch
    {
        /// <summary>
        /// The routine receives the original revive flag, and the original method then runs with
        /// andRevive false. In the Void, a call that would revive is left as it was.
        /// </summary>
        static void Prefix(ref bool andRevive)
        {
            if (!Enabled.Value || Instance == null) return;
            if (Peak.VoidBiome.VoidBiomeActive && andRevive) return;
            Instance.StartReviveRoutine(andRevive);
            andRevive = false;
        }
    }

    // Guards the climb stop against a character that is already gone.
    [HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.StopAnyClimbing))]
    static class StopAnyClimbingPatch
    {
        // Returning false keeps the original from running at all.
        static bool Prefix(Character ___character) => ___character != null;
    }

    // ------------------------------------------------------------------
    // --- Reconnections: host says you died -> you spawn alive ---------------
    // ------------------------------------------------------------------

    // Replaces an invalid stored reconnect position with a safe spawn point and,
    // unless the player was already dead, arms the revive for the coming death
    // on arrival.
    [HarmonyPatch(typeof(CharacterSpawner), nameof(CharacterSpawner.ReconnectingPlayerSpawn))]
    static class ReconnectingPlayerSpawnPatch
    {
        /// <summary>
        /// Stage value 6 skips the position check; elsewhere an out-of-bounds stored position is
        /// replaced by the local spawn point and the segment reset to 0. After that, unless
        /// reconnect handling is off or the player was dead, the original canRevive is kept for the
        /// fallback and cleared for the original method.
        /// </summary>
        static void Prefix(Segment currentMapStage, ref ReconnectData reconnectData, ref bool canRevive)
        {
            if (!Enabled.Value)
                return;

            if (currentMapStage != (Segment)6 && !IsSanePosition(reconnectData.position))
            {
                Log.LogWarning($"Host stored an invalid reconnect position ({reconnectData.position}); using a safe spawn point instead.");
                reconnectData.position = SpawnPoint.LocalSpawnPoint.transform.position;
                if (currentMapStage != (Segment)0)
                    reconnectData.mapSegment = (Segment)0;
            }

            if (!HandleReconnects.Value || reconnectData.dead)
                return;

            Arm(canRevive);
            canRevive = false;
        }
    }

    // Starts the armed revive once the death on arrival has run.
    [HarmonyPatch(typeof(CharacterSpawner), "DeathOnArrival")]
    static class DeathOnArrivalPatch
    {
        /// <summary>
        /// A finalizer runs even if DeathOnArrival throws. The flag is cleared before the age
        /// check, so a stale arming older than 30 realtime seconds is discarded rather than kept
        /// for a later death.
        /// </summary>
        static void Finalizer()
        {
            if (!armed)
                return;
            armed = false;
            if (Time.realtimeSinceStartup - armedAt > 30f || Instance == null)
                return;
            Instance.StartReviveRoutine(armedCampWouldRevive);
        }
    }
}
