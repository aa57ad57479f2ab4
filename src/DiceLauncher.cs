/*
 * Keeps a queue of reusable dice per type, hands dice out for two kinds of throw and takes them
 * back after an optional fade. Awake builds the pools and pre-creates eight D20, D6 and D4 dice.
 * Start then draws a few of them once on the launcher view camera. Both launch methods call
 * TryPrepareLaunch, which caps the count, clamps direction and speed into the roller's
 * LaunchVelocity and computes the spawn position; they then line pooled dice up side by side
 * around that position. The deterministic path passes dice and target faces to the roller and sets
 * its rollDice flag, while the random path gives each die velocity and torque directly; both
 * record launched dice in _activeDice until they are returned.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Syretec;
using UnityEngine;

public class DiceLauncher : MonoBehaviour
{
    [Header("Roller")]
    [SerializeField] private DeterministicDiceRoller diceRoller;
    [SerializeField] private PhysicalCageEntranceHandler physicalCageEntranceHandler;

    /// <summary>
    /// Limits used by TryPrepareLaunch: horizontal throw speed is clamped to 8..50, and yaw, in
    /// degrees around +Z, is clamped to -60..60.
    /// </summary>
    public const float LaunchSpeedMin = 8f, LaunchSpeedMax = 50f, LaunchAngleMin = -60f, LaunchAngleMax = 60f;
    /// <summary>
    /// Range for the sideways spawn offset, in world units along +X, clamped in TryPrepareLaunch.
    /// </summary>
    public const float HorizontalSpawnpointOffsetMin = -7f, HorizontalSpawnpointOffsetMax = 7f;

    /// <summary>
    /// Prefabs chosen by GetPrefabForType; an unassigned one makes GetFromPool log a warning and
    /// return null, and the launch loops then skip that die.
    /// </summary>
    [SerializeField] private DeterministicDice d4Prefab;
    /// <summary>
    /// Used for D4 instead of d4Prefab while DEV_TEST_USE_D4T is true.
    /// </summary>
    [SerializeField] private DeterministicDice d4TPrefab;
    [SerializeField] private DeterministicDice d6Prefab;
    [SerializeField] private DeterministicDice d8Prefab;
    [SerializeField] private DeterministicDice d10Prefab;
    [SerializeField] private DeterministicDice d12Prefab;
    [SerializeField] private DeterministicDice d20Prefab;

    /// <summary>
    /// Parent for pooled dice; when unset, the launcher's own transform is used.
    /// </summary>
    [Header("Pool")]
    [SerializeField] private Transform inactivePoolContainer;
    /// <summary>
    /// Parent for dice while they are out of the pool; every launch and the warm-up reparent dice
    /// here.
    /// </summary>
    [SerializeField] private Transform activePoolContainer;
    [Tooltip("Spawn position when launching dice (world space). If unset, uses this transform's position.")]
    [SerializeField] private Transform spawnPoint;

    /// <summary>
    /// One FIFO queue per DiceType, holding only inactive dice; GetFromPool or ReturnDiceToPool
    /// creates the queue on first use of a type.
    /// </summary>
    private Dictionary<DiceType, Queue<DeterministicDice>> _pools;
    /// <summary>
    /// Dice handed out by a launch and not yet returned. Warm-up dice are never added.
    /// </summary>
    private List<DeterministicDice> _activeDice;

    /// <summary>
    /// Per-launch cap; requests beyond the first eight are ignored.
    /// </summary>
    private const int MaxDiceCount = 8;
    /// <summary>
    /// Gap in world units between neighbouring dice along X, used by the centring formula in both
    /// launch loops.
    /// </summary>
    private const float DiceSpacing = 1f;

    // Dice drawn once on the launcher view camera at startup, so the first
    // real throw doesn't pay for the first draw of each type and effect.
    private static readonly (DiceType, SkillGameSpecialEffect)[] WarmUpDraws =
    {
        (DiceType.D20, SkillGameSpecialEffect.Normal),
        (DiceType.D20, SkillGameSpecialEffect.LuckyDice),
        (DiceType.D20, SkillGameSpecialEffect.TerribleDice),
        (DiceType.D6, SkillGameSpecialEffect.Normal),
        (DiceType.D4, SkillGameSpecialEffect.Normal),
    };

    /// <summary>
    /// Static, so shared by every launcher; flipped by SwitchToUsingD4T and read whenever a D4
    /// prefab is chosen.
    /// </summary>
    public static bool DEV_TEST_USE_D4T = false;
    /// <summary>
    /// Depth in front of the view camera at which warm-up dice are placed.
    /// </summary>
    private const float WarmUpViewDistance = 10f;

    /// <summary>
    /// Collections are created before anything can call GetFromPool; texture preload is started
    /// without waiting for it. Other dice types are instantiated on demand.
    /// </summary>
    private void Awake()
    {
        _pools = new Dictionary<DiceType, Queue<DeterministicDice>>();
        _activeDice = new List<DeterministicDice>();
        DiceTextureAddressableService.Instance.PreloadAsync();
        PrewarmPool(DiceType.D20, 8);
        PrewarmPool(DiceType.D6, 8);
        PrewarmPool(DiceType.D4, 8);
    }

    private void Start()
    {
        WarmUpFirstThrow();
    }

    /// <summary>
    /// Runs only when this launcher is the one ObjectLauncherManager exposes, its view camera
    /// renders into a texture, and a real graphics device exists.
    /// </summary>
    private void WarmUpFirstThrow()
    {
        ObjectLauncherManager objectLauncherManager = ObjectLauncherManager.Instance;
        Camera shadowCam = objectLauncherManager != null && objectLauncherManager.DiceLauncher == this ? objectLauncherManager.ObjectLauncherViewCamera : null;
        if (shadowCam == null || shadowCam.targetTexture == null)
            return;
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            return;

        List<DeterministicDice> warmUpDice = new List<DeterministicDice>(WarmUpDraws.Length);
        for (int i = 0; i < WarmUpDraws.Length; i++)
        {
            DeterministicDice die = GetFromPool(WarmUpDraws[i].Item1);
            if (die == null)
                continue;
            die.transform.SetParent(activePoolContainer);
            // Die i goes to viewport x = (i+1)/(n+1); with five draws that is 1/6 through 5/6,
            // spread evenly along the middle row.
            die.transform.position = shadowCam.ViewportToWorldPoint(
                new Vector3((i + 1f) / (WarmUpDraws.Length + 1f), 0.5f, WarmUpViewDistance));
            die.gameObject.SetActive(true);
            // Bakes are warmed once, on the first die actually obtained.
            if (warmUpDice.Count == 0)
                die.WarmUpBakes();
            die.BeginWarmUpDraw(WarmUpDraws[i].Item2);
            warmUpDice.Add(die);
        }

        // One manual render draws every warm-up die at once; the second render, after all of them
        // are back in the pool, draws the view again without them.
        shadowCam.Render();

        foreach (DeterministicDice die in warmUpDice)
        {
            die.EndWarmUpDraw();
            ReturnDiceToPool(die);
        }
        shadowCam.Render();
    }

    /// <summary>
    /// Launch multiple dice with a list of (type, value) pairs; each die is steered to land on its value.
    /// specialEffect, the skins and diceStyle select the visuals of each launched die.
    /// onDiceLanded is fired per die with the face reported by its playback.
    /// </summary>
    public void LaunchDiceDeterministic(
        IReadOnlyList<(DiceType type, int value)> diceRequests,
        SkillGameSpecialEffect specialEffect = SkillGameSpecialEffect.Normal,
        Vector3? requestedThrowVelocity = null,
        float horizontalSpawnpointOffset = 0f,
        DiceSkinId requestedDiceSkin = DiceSkinId.Red,
        DiceSkinId fallbackDiceSkin = DiceSkinId.Red,
        bool playCriticalVFXAndSFXOnLanding = false,
        Vector3? landOn = null,
        bool enableShadowSprite = false,
        bool enableDustTrail = false,
        Action<DeterministicDice, int> onDiceLanded = null,
        string diceStyle = null)
    {
        // Null or empty input is a no-op, and the roller is left untouched.
        if (diceRequests == null || diceRequests.Count == 0)
            return;

        // When this fails nothing is launched; when it succeeds the roller's LaunchVelocity is
        // already set.
        if (!TryPrepareLaunch(diceRequests.Count, requestedThrowVelocity, horizontalSpawnpointOffset,
                out int diceCount, out Vector3 spawnPos, out Transform launchParent))
            return;

        List<int> wantedRolls = new List<int>();
        List<DeterministicDice> diceForThisRoll = new List<DeterministicDice>();

        for (int i = 0; i < diceCount; i++)
        {
            (DiceType type, int value) req = diceRequests[i];
            DiceType type = req.type;
            int value = req.value;

            int sides = DeterministicDice.GetNumberOfSides(type);
            // Out-of-range targets are pulled into the die's faces: 0 on a D6 becomes 1, 9 becomes
            // 6.
            int clampedValue = Mathf.Clamp(value, 1, sides);

            DeterministicDice dice = GetFromPool(type);
            // A skipped die adds nothing to wantedRolls or diceForThisRoll, so the two lists stay
            // index-aligned.
            if (dice == null)
                continue;

            GameObject diceObj = dice.gameObject;
            diceObj.transform.SetParent(activePoolContainer);
            // Centres the row on spawnPos: three dice get offsets -1, 0, +1; four get -1.5, -0.5,
            // 0.5, 1.5. A skipped die leaves its slot empty because i still counts it.
            float horizontalOffset = diceCount > 1 ? (i - (diceCount - 1) * 0.5f) * DiceSpacing : 0f;
            diceObj.transform.position = spawnPos + Vector3.right * horizontalOffset;
            diceObj.transform.rotation = UnityEngine.Random.rotation;
            diceObj.SetActive(true);
            dice.ConfigureVisuals(requestedDiceSkin, fallbackDiceSkin, specialEffect, diceStyle);
            dice.SetLaunchVisualOptions(enableShadowSprite, enableDustTrail);
            dice.playCriticalVFXAndSFXOnLanding = playCriticalVFXAndSFXOnLanding;
            Action<DeterministicDice, int> callback = onDiceLanded;
            // dice is declared inside the loop, so each wrapper captures its own die; with no
            // caller callback, null is passed instead of a wrapper.
            dice.SetPlaybackLandedCallback(callback == null ? (Action<int>)null : face => callback(dice, face));

            wantedRolls.Add(clampedValue);
            // Unlike the random path, no velocity is applied here; the launch is left to the
            // roller through the assignments below.
            dice.BeginRoll(landOn);
            diceForThisRoll.Add(dice);
            _activeDice.Add(dice);
        }

        // The dice list and targets are handed over before rollDice is set.
        diceRoller.SetDiceForThisRoll(diceForThisRoll);
        diceRoller.wantedRoll = wantedRolls;
        diceRoller.rollDice = true;
        physicalCageEntranceHandler?.NotifyDiceLaunched(diceForThisRoll);
    }

    /// <summary>
    /// Launch physically random dice of the given types using the shared launch velocity.
    /// The dice settle randomly; no value is prescribed.
    /// onDiceCameToRest fires when a die has come to rest, with the value as reported for specialEffect.
    /// </summary>
    public List<DeterministicDice> LaunchDiceNonDeterministic(
        IReadOnlyList<DiceType> types,
        SkillGameSpecialEffect specialEffect = SkillGameSpecialEffect.Normal,
        Vector3? requestedThrowVelocity = null,
        float horizontalSpawnpointOffset = 0f,
        DiceSkinId requestedDiceSkin = DiceSkinId.Red,
        DiceSkinId fallbackDiceSkin = DiceSkinId.Red,
        bool playCriticalVFXAndSFXOnLanding = false,
        bool enableShadowSprite = false,
        bool enableDustTrail = false,
        Action<DeterministicDice, int> onDiceCameToRest = null,
        string diceStyle = null)
    {
        // Always returns a list, empty on null or empty input or failed preparation.
        List<DeterministicDice> launchedDice = new List<DeterministicDice>();
        if (types == null || types.Count == 0)
            return launchedDice;

        if (!TryPrepareLaunch(types.Count, requestedThrowVelocity, horizontalSpawnpointOffset,
                out int diceCount, out Vector3 spawnPos, out Transform launchParent))
            return launchedDice;

        for (int i = 0; i < diceCount; i++)
        {
            DiceType type = types[i];
            DeterministicDice dice = GetFromPool(type);
            if (dice == null)
                continue;

            // Each die obtained is recorded before configuration, so the returned list matches
            // what went into _activeDice.
            launchedDice.Add(dice);
            _activeDice.Add(dice);
            dice.transform.SetParent(activePoolContainer);
            float horizontalOffset = diceCount > 1 ? (i - (diceCount - 1) * 0.5f) * DiceSpacing : 0f;
            dice.transform.position = spawnPos + Vector3.right * horizontalOffset;
            dice.transform.rotation = UnityEngine.Random.rotation;
            dice.gameObject.SetActive(true);
            dice.ConfigureVisuals(requestedDiceSkin, fallbackDiceSkin, specialEffect, diceStyle);
            dice.SetLaunchVisualOptions(enableShadowSprite, enableDustTrail);
            dice.playCriticalVFXAndSFXOnLanding = playCriticalVFXAndSFXOnLanding;
            dice.SetCameToRestCallback(landedValue =>
            {
                // Maps the landed face through the special effect, so a lucky D20 resting on 7
                // reports 20. ReturnDiceToPool clears this callback.
                int reportedValue = GetReportedValueForSpecialEffect(landedValue, type, specialEffect);
                onDiceCameToRest?.Invoke(dice, reportedValue);
            });
            dice.BeginRoll();

            // Purely random — no forced value. Give physics a normal Rigidbody launch.
            if (dice.myRigidbody != null)
            {
                // Gravity is enabled and leftover motion zeroed so the velocity and torque below
                // start from rest.
                dice.myRigidbody.useGravity = true;
                dice.myRigidbody.linearVelocity = Vector3.zero;
                dice.myRigidbody.angularVelocity = Vector3.zero;
            }

            // Apply launch velocity (shared with roller) and random torque for spin.
            diceRoller.ApplyLaunchVelocity(dice);
            diceRoller.UseTorque(dice);
        }

        // Only dice actually taken from the pool are passed on.
        physicalCageEntranceHandler?.NotifyDiceLaunched(launchedDice);

        return launchedDice;
    }

    /// <summary>
    /// Shared launch setup for both launch paths: dice count clamping,
    /// yaw clamping into [-60,60], throw-speed clamping into [8,50], spawn
    /// position + horizontal offset.
    /// </summary>
    /// <returns>False if the launch should be abandoned.</returns>
    private bool TryPrepareLaunch(int requestedCount, Vector3? requestedThrowVelocity,
        float horizontalSpawnpointOffset, out int diceCount, out Vector3 spawnPos, out Transform launchParent)
    {
        // Out parameters must be assigned before any early return.
        diceCount = 0;
        spawnPos = Vector3.zero;
        launchParent = null;

        if (diceRoller == null)
        {
            Debug.LogError("[DiceLauncher] No DeterministicDiceRoller assigned.", this);
            return false;
        }

        if (requestedCount <= 0)
            return false;

        // Ten requested dice become eight, and only the first eight entries are used.
        diceCount = Mathf.Min(requestedCount, MaxDiceCount);

        // Null velocity defaults to forward; the vertical part is dropped, and a near-zero
        // horizontal part falls back to +Z.
        Vector3 requestedVelocity = requestedThrowVelocity ?? Vector3.forward;
        Vector3 horizontalVelocity = new Vector3(requestedVelocity.x, 0f, requestedVelocity.z);
        if (horizontalVelocity.sqrMagnitude < 0.0001f)
            horizontalVelocity = Vector3.forward;

        // Yaw from Atan2(x, z): (1,0,1) gives 45 degrees; (1,0,0) gives 90, clamped to 60.
        float requestedYaw = Mathf.Atan2(horizontalVelocity.x, horizontalVelocity.z) * Mathf.Rad2Deg;
        // Keeps the clamp range ordered whichever limit is larger.
        float minYaw = Mathf.Min(LaunchAngleMin, LaunchAngleMax);
        float maxYaw = Mathf.Max(LaunchAngleMin, LaunchAngleMax);
        float clampedYaw = Mathf.Clamp(requestedYaw, minYaw, maxYaw);
        Vector3 launchDirection = Quaternion.Euler(0f, clampedYaw, 0f) * Vector3.forward;

        float requestedSpeed = horizontalVelocity.magnitude;
        // Only horizontal speed counts: (0,5,3) becomes (0,0,3), speed 3 is raised to 8, and the
        // result is (0,0,8). The default forward vector likewise becomes speed 8.
        float clampedSpeed = Mathf.Clamp(requestedSpeed, LaunchSpeedMin, LaunchSpeedMax);
        Vector3 clampedThrowVelocity = launchDirection * clampedSpeed;

        // Both launch paths depend on this write; the roller reads the launch velocity from here.
        diceRoller.LaunchVelocity = clampedThrowVelocity;

        // Horizontal spawn offset, clamped; the spawnpoint position itself stays untouched.
        float clampedHorizontalOffset = Mathf.Clamp(horizontalSpawnpointOffset,
            HorizontalSpawnpointOffsetMin, HorizontalSpawnpointOffsetMax);
        // An offset of 10 clamps to 7, giving base position + (7,0,0).
        spawnPos = (spawnPoint != null ? spawnPoint.position : transform.position)
            + Vector3.right * clampedHorizontalOffset;

        launchParent = transform;
        return true;
    }

    public DeterministicDice GetPrefabForType(DiceType type)
    {
        // Any DiceType value without a case returns null, which GetFromPool treats as a missing
        // prefab.
        switch (type)
        {
            case DiceType.D4:
                return DEV_TEST_USE_D4T ? d4TPrefab : d4Prefab;
            case DiceType.D6: return d6Prefab;
            case DiceType.D8: return d8Prefab;
            case DiceType.D10: return d10Prefab;
            case DiceType.D12: return d12Prefab;
            case DiceType.D20: return d20Prefab;
            default: return null;
        }
    }

    /// <summary>
    /// Returns an inactive die that the caller must parent, position and activate; it is not added
    /// to _activeDice here. A missing prefab is checked before any queue is created. New instances
    /// are marked inactive and deactivated so they match recycled ones.
    /// </summary>
    public DeterministicDice GetFromPool(DiceType type)
    {
        DeterministicDice prefab = GetPrefabForType(type);
        if (prefab == null)
        {
            Debug.LogWarning($"[DiceLauncher] No prefab assigned for dice type {type}.", this);
            return null;
        }

        Transform parent = inactivePoolContainer != null ? inactivePoolContainer : transform;
        if (!_pools.TryGetValue(type, out Queue<DeterministicDice> queue))
        {
            queue = new Queue<DeterministicDice>();
            _pools[type] = queue;
        }

        DeterministicDice dice;
        if (queue.Count > 0)
        {
            dice = queue.Dequeue();
        }
        else
        {
            dice = Instantiate(prefab, parent);
            dice.MarkInactive();
            dice.gameObject.SetActive(false);
        }

        return dice;
    }

    /// <summary>
    /// Resets visual and physics state, deactivates the die and queues it under its own diceType.
    /// Null is ignored, and removing a die absent from _activeDice does nothing.
    /// </summary>
    private void ReturnDiceToPool(DeterministicDice dice)
    {
        if (dice == null)
            return;

        _activeDice.Remove(dice);

        // Reset per-die visual state before pooling so re-activation starts clean.
        dice.ResetMeshRotation();
        dice.SetAlpha(1f, 0f);
        dice.ResetNumbersAndNotNumbersTint();
        dice.ResetWhiteOutlineColor();
        dice.SetPhysicsEnabled(true);
        dice.ResetVisuals();
        // Clears the rest callback so a reused die can't call the previous throw's handler.
        dice.SetCameToRestCallback(null);

        dice.MarkInactive();
        DiceType type = dice.diceType;
        GameObject diceObj = dice.gameObject;
        diceObj.SetActive(false);

        Transform parent = inactivePoolContainer != null ? inactivePoolContainer : transform;
        diceObj.transform.SetParent(parent);

        if (!_pools.TryGetValue(type, out Queue<DeterministicDice> queue))
        {
            queue = new Queue<DeterministicDice>();
            _pools[type] = queue;
        }

        queue.Enqueue(dice);
    }

    /// <summary>
    /// All dice are taken out first and returned afterwards; returning each one at once would let
    /// the next GetFromPool dequeue that same die, leaving only one instance created.
    /// </summary>
    private void PrewarmPool(DiceType type, int count)
    {
        if (count <= 0)
            return;

        var warmUpDice = new Queue<DeterministicDice>(count);
        for (int i = 0; i < count; i++)
        {
            DeterministicDice dice = GetFromPool(type);
            // Stops at a missing prefab, since every later call would fail the same way.
            if (dice == null)
                break;

            dice.MarkInactive();
            dice.gameObject.SetActive(false);
            dice.transform.SetParent(inactivePoolContainer != null ? inactivePoolContainer : transform);

            warmUpDice.Enqueue(dice);
        }

        while (warmUpDice.Count > 0)
        {
            DeterministicDice dice = warmUpDice.Dequeue();
            ReturnDiceToPool(dice);
        }
    }

    /// <summary>
    /// Fade out every currently active dice over <paramref name="duration"/> and then
    /// return them to the pool once the fade completes.
    /// </summary>
    public void FadeOutAndReturnAllDiceToPool(float duration = 0.2f)
    {
        // Nothing active means no tween is started.
        if (_activeDice.Count == 0)
            return;

        // Snapshot the active dice so the list can be cleared/rebuilt safely while we fade
        List<DeterministicDice> toReturn = new List<DeterministicDice>(_activeDice);
        // Cleared at once, so dice launched during the fade go into the fresh list and are not
        // returned by this fade.
        _activeDice.Clear();

        // If duration is effectively zero, just return immediately
        if (duration < 0.0001f)
        {
            foreach (DeterministicDice dice in toReturn)
            {
                ReturnDiceToPool(dice);
            }
            return;
        }

        // Start alpha fade on all active dice
        foreach (DeterministicDice dice in toReturn)
        {
            dice.SetAlpha(0f, duration);
        }

        // Once the fade completes, return them all to pool
        DOVirtual.DelayedCall(duration, () =>
        {
            foreach (DeterministicDice dice in toReturn)
            {
                ReturnDiceToPool(dice);
            }
        });
    }

    /// <summary>
    /// The value reported for a landed die: a lucky D20 reports its highest face,
    /// a terrible D20 reports 1, every other die reports the face it landed on.
    /// </summary>
    public static int GetReportedValueForSpecialEffect(int landedValue, DiceType diceType, SkillGameSpecialEffect specialEffect)
    {
        // A D6 thrown with LuckyDice still reports the face it landed on.
        if (diceType != DiceType.D20)
            return landedValue; // D20-only effect; other dice report their real value

        switch (specialEffect)
        {
            case SkillGameSpecialEffect.LuckyDice:
                // For a D20 this is its side count.
                return DeterministicDice.GetNumberOfSides(diceType);
            case SkillGameSpecialEffect.TerribleDice:
                return 1;
            default:
                return landedValue;
        }
    }

    /// <summary>
    /// Translate the dice items the player is using into a SkillGame
    /// special effect (lucky > terrible > normal).
    /// </summary>
    public static SkillGameSpecialEffect GetDiceItemSpecialEffectForPlayer(ItemsManager itemsManager, string playerId)
    {
        // A null manager yields Normal; if both items are in use, lucky wins.
        bool lucky = itemsManager != null && itemsManager.IsPlayerUsingItem(playerId, "LuckyDice");
        bool terrible = itemsManager != null && itemsManager.IsPlayerUsingItem(playerId, "TerribleDice");
        if (lucky) return SkillGameSpecialEffect.LuckyDice;
        if (terrible) return SkillGameSpecialEffect.TerribleDice;
        return SkillGameSpecialEffect.Normal;
    }

    /// <summary>
    /// Flips the static flag, clears dice through the manager with zero duration, then destroys
    /// queued D4 dice so the next D4 request instantiates from the newly selected prefab. Queues of
    /// other types are untouched.
    /// </summary>
    public void SwitchToUsingD4T()
    {
        DEV_TEST_USE_D4T = !DEV_TEST_USE_D4T;

        ObjectLauncherManager.FadeOutAndClearAllDice(0f);
        if (_pools != null && _pools.TryGetValue(DiceType.D4, out Queue<DeterministicDice> queue) && queue != null)
        {
            while (queue.Count > 0)
            {
                DeterministicDice dice = queue.Dequeue();
                if (dice != null)
                    UnityEngine.Object.Destroy(dice.gameObject);
            }
        }
    }

    /// <summary>
    /// White while the flag is off, green while on.
    /// </summary>
    private Color GetD4ToggleButtonColor()
    {
        if (!DEV_TEST_USE_D4T)
            return Color.white;
        return Color.green;
    }
}
