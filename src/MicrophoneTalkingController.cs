using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Syretec;

/// <summary>
/// Manages microphone input for multi-player games.
/// Each player slot can be assigned a microphone device or its player's announced phone.
/// Detects when players are talking and updates their slots' talking state accordingly.
/// </summary>
public class MicrophoneTalkingController : MonoBehaviour, ISpeechLevelSource
{
    /// <summary>
    /// The smoothed level reaches 1 at an RMS of 0.1, so an RMS of 0.05 gives a level of 0.5.
    /// Talking starts above an RMS of 0.02, which is a level of 0.2.
    /// </summary>
    private const float ReferenceRms = 0.1f;
    private const float TalkingThreshold = 0.02f;
    private const float SilenceDelaySeconds = 0.7f;
    /// <summary>
    /// Each device records into a looping one-second clip at 44,100 Hz. Every frame reads the last
    /// 256 samples, which is about 5.8 ms of audio.
    /// </summary>
    private const int SampleFrequency = 44100;
    private const int SampleSize = 256;
    /// <summary>
    /// These are time constants for the envelope. The level rises about 63% of the way to its
    /// target in 0.05 s and falls the same share in 0.25 s.
    /// </summary>
    private const float LevelAttackSeconds = 0.05f;
    private const float LevelReleaseSeconds = 0.25f;

    /// <summary>
    /// Several slots may share one device name, and one capture then serves them all. "Phone" slots
    /// have no capture at all.
    /// </summary>
    private Dictionary<int, string> slotToMicNameMapping = new Dictionary<int, string>();
    private Dictionary<string, MicrophoneState> microphoneStates = new Dictionary<string, MicrophoneState>();
    private Dictionary<int, SlotTalkingState> slotTalkingStates = new Dictionary<int, SlotTalkingState>();

    // All device names (for UI display in speech engine panel)
    private List<string> allDeviceNames = new List<string>();
    private List<string> workingMicrophoneNames = new List<string>();

    private List<PlayerSlot> playerSlots;
    private bool captureReady;
    private IPhoneMicSource phoneSource;

    // The device a slot had before its phone claimed it, handed back when the phone leaves.
    private readonly Dictionary<int, string> displacedByPhone = new Dictionary<int, string>();

    // Announced phones whose player has no slot yet.
    private readonly HashSet<string> pendingPhoneAssignments = new HashSet<string>();

    private class MicrophoneState
    {
        public AudioClip Clip;
        public int LastSamplePosition;
        public float Level; // smoothed 0-1 loudness
    }

    private class SlotTalkingState
    {
        public bool IsTalking;
        public float SilenceTimer;
    }

    /// <summary>
    /// Nothing runs until Initialize has been called. Pending phones are assigned before the levels
    /// are read, so a newly matched slot is evaluated in the same frame.
    /// </summary>
    private void Update()
    {
        if (playerSlots == null) return;

        RetryPendingPhoneAssignments();
        UpdateMicrophoneLevels();
    }

    /// <summary>
    /// Detaching the phone source first hands phone slots back to their devices before capture
    /// stops.
    /// </summary>
    private void OnDestroy()
    {
        SetPhoneMicSource(null);
        StopMicrophoneCapture();
    }

    public void Initialize(List<PlayerSlot> slots)
    {
        playerSlots = slots;
    }

    /// <summary>
    /// Capture starts lazily, the first time devices or levels are asked for. The flag is set
    /// before the work, so a failure inside does not cause a retry.
    /// </summary>
    private void EnsureCaptureReady()
    {
        if (captureReady) return;
        captureReady = true;

        RefreshMicrophoneDevices();

        // Default assignment, unless slots were already bound.
        if (slotToMicNameMapping.Count == 0)
        {
            AutoAssignMicrophones();
        }

        StartMicrophoneCapture();
    }

    // Slots bound only to phones need no host capture.
    private void EnsureCaptureReadyIfPhysicalNeeded()
    {
        foreach (string micName in slotToMicNameMapping.Values)
            if (micName != PhoneSourceName) { EnsureCaptureReady(); return; }
        if (slotToMicNameMapping.Count == 0) EnsureCaptureReady();
    }

    public void RefreshMicrophoneDevices()
    {
        workingMicrophoneNames.Clear();

        // A host without microphone support lists nothing: only phone sources apply.
        if (!PlatformCapabilities.Current.SupportsMicrophone)
        {
            allDeviceNames = new List<string>();
            Debug.Log("[MicrophoneTalkingController] Host microphones are not available on this platform; only phone sources apply.");
            return;
        }

        // Each device not already being captured is opened briefly to test it. Devices that fail to start are left out of the
        // working list but stay in allDeviceNames.
        allDeviceNames = Microphone.devices.ToList();

        // Filter out devices that don't actually work
        foreach (string deviceName in allDeviceNames)
        {
            // A device already being captured is known to work and keeps its live capture.
            if (microphoneStates.ContainsKey(deviceName))
            {
                workingMicrophoneNames.Add(deviceName);
                continue;
            }
            // Try to verify it's working
            AudioClip testClip = TryStartMicrophone(deviceName, false);
            if (testClip != null)
            {
                Microphone.End(deviceName);
                SyretecObjectUtil.DestroySafely(testClip);
                workingMicrophoneNames.Add(deviceName);
            }
        }

        Debug.Log($"[MicrophoneTalkingController] Found {workingMicrophoneNames.Count} working microphone(s): {string.Join(", ", workingMicrophoneNames)}");
    }

    private AudioClip TryStartMicrophone(string deviceName, bool loop)
    {
        try
        {
            // The clip is one second long. The wrap-around in UpdateMicrophoneLevels depends on
            // this length.
            return Microphone.Start(deviceName, loop, lengthSec: 1, frequency: SampleFrequency);
        }
        catch (System.Exception)
        {
            Debug.LogWarning($"[MicrophoneTalkingController] Failed to start microphone: {deviceName}");
            return null;
        }
    }

    /// <summary>
    /// Gets all microphone names available to the system (for UI preview).
    /// </summary>
    public List<string> GetAllMicrophoneNames()
    {
        EnsureCaptureReady();
        return allDeviceNames;
    }

    /// <summary>
    /// Gets all working microphone names (already filtered to actual working devices).
    /// </summary>
    public List<string> GetWorkingMicrophoneNames()
    {
        EnsureCaptureReady();
        return workingMicrophoneNames;
    }

    /// <summary>
    /// Automatically assigns all working microphones to player slots.
    /// </summary>
    public void AutoAssignMicrophones()
    {
        // The old mapping is replaced outright. Talking states are cleared without resetting the
        // slots' visible talking flags.
        slotToMicNameMapping.Clear();
        slotTalkingStates.Clear();

        if (playerSlots == null) return;

        // Working devices go to slots in order, and extra slots or devices stay unassigned. For
        // example, 4 slots and 2 microphones bind only slots 0 and 1.
        int assignCount = Mathf.Min(playerSlots.Count, workingMicrophoneNames.Count);
        for (int i = 0; i < assignCount; i++)
        {
            slotToMicNameMapping[i] = workingMicrophoneNames[i];
            slotTalkingStates[i] = new SlotTalkingState { IsTalking = false, SilenceTimer = 0f };
            Debug.Log($"[MicrophoneTalkingController] Auto-assigned '{workingMicrophoneNames[i]}' to slot {i}");
        }
    }

    /// <summary>
    /// Assigns a specific microphone to a player slot by device name.
    /// </summary>
    public void SetMicrophoneForSlot(int slotIndex, string deviceName)
    {
        // A null or empty name unbinds the slot. Reverting a phone that had no displaced device
        // ends up here.
        if (string.IsNullOrEmpty(deviceName))
        {
            displacedByPhone.Remove(slotIndex);
            slotToMicNameMapping.Remove(slotIndex);
            slotTalkingStates.Remove(slotIndex);
            Debug.Log($"[MicrophoneTalkingController] Removed microphone assignment for slot {slotIndex}");

            // A cleared slot stops showing a stale talking state.
            if (playerSlots != null && slotIndex >= 0 && slotIndex < playerSlots.Count)
                playerSlots[slotIndex]?.SetTalkingState(false);
            return;
        }

        // A phone claim remembers the device it displaces and needs no host capture.
        bool isPhone = deviceName == PhoneSourceName;
        // displaced is null when the slot was unbound. That null is stored, so removing the phone
        // clears the slot.
        slotToMicNameMapping.TryGetValue(slotIndex, out string displaced);
        // Claiming again by phone keeps the first displaced device instead of storing "Phone".
        if (isPhone && displaced != PhoneSourceName)
            displacedByPhone[slotIndex] = displaced;
        else if (!isPhone)
            displacedByPhone.Remove(slotIndex);

        slotToMicNameMapping[slotIndex] = deviceName;
        if (!slotTalkingStates.ContainsKey(slotIndex))
        {
            slotTalkingStates[slotIndex] = new SlotTalkingState { IsTalking = false, SilenceTimer = 0f };
        }
        Debug.Log($"[MicrophoneTalkingController] Assigned '{deviceName}' to slot {slotIndex}");

        // Capture for a newly assigned device starts at once, even before EnsureCaptureReady has
        // run.
        if (!isPhone && !microphoneStates.ContainsKey(deviceName))
        {
            TryStartCapturingDevice(deviceName);
        }
    }

    /// <summary>Gets the microphone device name assigned to a slot (or null).</summary>
    public string GetMicrophoneForSlot(int slotIndex)
    {
        return slotToMicNameMapping.TryGetValue(slotIndex, out var deviceName) ? deviceName : null;
    }

    /// <summary>
    /// The slot's player id, the key a phone source and this controller share.
    /// Null when the slot has no player id.
    /// </summary>
    private string PlayerIdForSlot(int slotIndex)
    {
        if (playerSlots == null || slotIndex < 0 || slotIndex >= playerSlots.Count) return null;
        var slot = playerSlots[slotIndex];
        return slot != null && !string.IsNullOrEmpty(slot.PlayerId) ? slot.PlayerId : null;
    }

    /// <summary>
    /// The reserved device name that assigns a slot to its player's phone.
    /// </summary>
    public const string PhoneSourceName = "Phone";

    // A phone slot talks above this level and goes silent after this long below it.
    private const float PhoneTalkingLevelThreshold = 0.2f;
    private const float PhoneSilenceDelaySeconds = 0.1f;

    /// <summary>
    /// Attaches a phone microphone source (or detaches it with null). Every phone it has
    /// already announced claims its player's slot; detaching hands every phone slot back
    /// to the device it displaced.
    /// </summary>
    public void SetPhoneMicSource(IPhoneMicSource source)
    {
        // Attaching the same source again does nothing, so handlers are never subscribed twice.
        if (phoneSource == source) return;

        if (phoneSource != null)
        {
            phoneSource.PhoneAnnounced -= OnPhoneAnnounced;
            phoneSource.PhoneRemoved -= OnPhoneRemoved;
        }

        phoneSource = source;
        pendingPhoneAssignments.Clear();

        if (phoneSource != null)
        {
            phoneSource.PhoneAnnounced += OnPhoneAnnounced;
            phoneSource.PhoneRemoved += OnPhoneRemoved;
            // Phones announced before the source was attached are replayed as if they had just
            // been announced.
            foreach (string playerId in phoneSource.AnnouncedPlayerIds)
                OnPhoneAnnounced(playerId);
        }
        else
        {
            RevertAllPhoneSlots();
        }
    }

    /// <summary>True when the slot's player has an announced phone.</summary>
    public bool IsPhoneAvailableForSlot(int slotIndex)
    {
        string playerId = PlayerIdForSlot(slotIndex);
        return playerId != null && phoneSource != null && phoneSource.IsAnnounced(playerId);
    }

    /// <summary>An announced phone claims its player's slot; without a slot yet it waits
    /// in the pending set.</summary>
    private void OnPhoneAnnounced(string playerId)
    {
        int slotIndex = FindSlotIndexForPlayer(playerId);
        if (slotIndex < 0)
        {
            pendingPhoneAssignments.Add(playerId);
            return;
        }
        SetMicrophoneForSlot(slotIndex, PhoneSourceName);
    }

    /// <summary>A phone leaving hands its slot back to the device it displaced.</summary>
    private void OnPhoneRemoved(string playerId)
    {
        pendingPhoneAssignments.Remove(playerId);
        int slotIndex = FindSlotIndexForPlayer(playerId);
        if (slotIndex < 0) return;
        // Only slots still bound to the phone are reverted, so a manual rebinding made after the
        // claim is kept.
        if (GetMicrophoneForSlot(slotIndex) != PhoneSourceName) return;

        displacedByPhone.TryGetValue(slotIndex, out string displaced);
        SetMicrophoneForSlot(slotIndex, displaced);
    }

    private void RevertAllPhoneSlots()
    {
        // Indexes are collected first because SetMicrophoneForSlot changes slotToMicNameMapping,
        // which must not happen while it is being enumerated.
        List<int> phoneSlots = null;
        foreach (var kvp in slotToMicNameMapping)
        {
            if (kvp.Value == PhoneSourceName)
            {
                if (phoneSlots == null) phoneSlots = new List<int>();
                phoneSlots.Add(kvp.Key);
            }
        }
        if (phoneSlots == null) return;

        foreach (int slotIndex in phoneSlots)
        {
            displacedByPhone.TryGetValue(slotIndex, out string displaced);
            SetMicrophoneForSlot(slotIndex, displaced);
        }
    }

    /// <summary>
    /// Assigns pending announced phones whose player has gained a slot since.
    /// </summary>
    internal void RetryPendingPhoneAssignments()
    {
        if (pendingPhoneAssignments.Count == 0 || phoneSource == null) return;

        List<string> assigned = null;
        // Assigned ids are removed after the loop, because the set cannot be changed while it is
        // enumerated.
        foreach (string playerId in pendingPhoneAssignments)
        {
            int slotIndex = FindSlotIndexForPlayer(playerId);
            if (slotIndex >= 0)
            {
                SetMicrophoneForSlot(slotIndex, PhoneSourceName);
                if (assigned == null) assigned = new List<string>();
                assigned.Add(playerId);
            }
        }
        if (assigned == null) return;

        foreach (string playerId in assigned)
            pendingPhoneAssignments.Remove(playerId);
    }

    private int FindSlotIndexForPlayer(string playerId)
    {
        if (playerSlots == null || string.IsNullOrEmpty(playerId)) return -1;

        for (int slotIndex = 0; slotIndex < playerSlots.Count; slotIndex++)
        {
            var slot = playerSlots[slotIndex];
            // The first slot with a matching player id wins, so a player on several slots binds a
            // phone to only the lowest index.
            if (slot != null && slot.PlayerId == playerId) return slotIndex;
        }
        return -1;
    }

    private void StartMicrophoneCapture()
    {
        // The HashSet opens each shared device only once.
        foreach (string deviceName in new HashSet<string>(slotToMicNameMapping.Values))
        {
            TryStartCapturingDevice(deviceName);
        }
    }

    private void TryStartCapturingDevice(string deviceName)
    {
        if (string.IsNullOrEmpty(deviceName)) return;
        if (microphoneStates.ContainsKey(deviceName)) return;

        AudioClip clip = TryStartMicrophone(deviceName, true);
        if (clip == null) return;

        microphoneStates[deviceName] = new MicrophoneState { Clip = clip, LastSamplePosition = 0 };
        Debug.Log($"[MicrophoneTalkingController] Started capturing from: {deviceName}");
    }

    private void StopMicrophoneCapture()
    {
        if (playerSlots == null || !captureReady) return;

        foreach (var kvp in microphoneStates)
        {
            string deviceName = kvp.Key;
            MicrophoneState state = kvp.Value;
            try
            {
                if (Microphone.IsRecording(deviceName))
                {
                    Microphone.End(deviceName);
                }
            }
            catch (System.Exception)
            {
                Debug.LogWarning($"[MicrophoneTalkingController] Failed to stop microphone: {deviceName}");
            }

            if (state.Clip != null)
            {
                SyretecObjectUtil.DestroySafely(state.Clip);
            }
        }

        microphoneStates.Clear();
        slotTalkingStates.Clear();

        if (playerSlots != null)
        {
            foreach (var slot in playerSlots)
            {
                if (slot != null) slot.SetTalkingState(false);
            }
        }

        Debug.Log("[MicrophoneTalkingController] Stopped all microphone capture");
    }

    /// <summary>
    /// Reads each captured device's latest samples into its level and talking flag, then
    /// updates every assigned slot's talking state, with a silence delay before it stops.
    /// </summary>
    internal void UpdateMicrophoneLevels()
    {
        float[] samples = new float[SampleSize];
        var deviceTalking = new Dictionary<string, bool>();

        foreach (var kvp in microphoneStates)
        {
            string deviceName = kvp.Key;
            MicrophoneState state = kvp.Value;
            int position = Microphone.GetPosition(deviceName);

            // Before 256 samples have been recorded since the wrap, the device counts as silent
            // and its level eases toward 0.
            if (position < SampleSize)
            {
                deviceTalking[deviceName] = false;
                state.Level = ApplyLevelEnvelope(state.Level, 0f, Time.unscaledDeltaTime);
                continue;
            }

            // Since position is at least SampleSize here, startPosition is never negative, and the
            // wrap branch does not run.
            int startPosition = position - SampleSize;
            if (startPosition < 0) startPosition += state.Clip.samples;

            state.Clip.GetData(samples, startPosition);
            float rms = CalculateRMS(samples);
            deviceTalking[deviceName] = rms > TalkingThreshold;
            state.Level = ApplyLevelEnvelope(state.Level, Mathf.Clamp01(rms / ReferenceRms), Time.unscaledDeltaTime);
            state.LastSamplePosition = position;
        }

        foreach (var kvp in slotToMicNameMapping)
        {
            int slotIndex = kvp.Key;
            string micName = kvp.Value;
            // Mapped indexes outside the slot list, for example after the list shrinks, are
            // skipped rather than read.
            if (slotIndex < 0 || slotIndex >= playerSlots.Count) continue;

            var slot = playerSlots[slotIndex];
            if (slot == null) continue;

            if (!slotTalkingStates.TryGetValue(slotIndex, out var talkingState))
            {
                talkingState = new SlotTalkingState { IsTalking = false, SilenceTimer = 0f };
                slotTalkingStates[slotIndex] = talkingState;
            }

            bool isPhone = micName == PhoneSourceName;
            // A phone is judged on its smoothed level against 0.2. A host device is judged on its
            // raw RMS against 0.02.
            bool talking = isPhone
                ? CurrentPhoneLevelForSlot(slotIndex) > PhoneTalkingLevelThreshold
                : deviceTalking.TryGetValue(micName, out bool deviceIsTalking) && deviceIsTalking;
            // A phone goes silent after 0.1 s, and a host device after 0.7 s. Any talking frame
            // resets the timer.
            float silenceDelay = isPhone ? PhoneSilenceDelaySeconds : SilenceDelaySeconds;

            if (talking)
            {
                talkingState.SilenceTimer = 0f;
                // SetTalkingState is called only on a change, not every frame.
                if (!talkingState.IsTalking)
                {
                    talkingState.IsTalking = true;
                    slot.SetTalkingState(true);
                }
            }
            else if (talkingState.IsTalking)
            {
                talkingState.SilenceTimer += Time.unscaledDeltaTime;
                if (talkingState.SilenceTimer >= silenceDelay)
                {
                    talkingState.IsTalking = false;
                    slot.SetTalkingState(false);
                }
            }
        }
    }

    private float CalculateRMS(float[] samples)
    {
        float sum = 0f;
        for (int i = 0; i < samples.Length; i++)
        {
            sum += samples[i] * samples[i];
        }
        // Every RMS here is over exactly SampleSize samples, so the divisor is never 0.
        return Mathf.Sqrt(sum / samples.Length);
    }

    // Eases the level toward its target: quick to rise, slower to fall.
    private static float ApplyLevelEnvelope(float current, float target, float deltaSeconds)
    {
        // With 16 ms frames, a rise blends about 27% of the way per frame and a fall about 6%.
        float timeConstant = target > current ? LevelAttackSeconds : LevelReleaseSeconds;
        float blend = 1f - Mathf.Exp(-deltaSeconds / timeConstant);
        return Mathf.Lerp(current, target, blend);
    }

    /// <summary>
    /// Speech level per player id; a player on several slots gets the loudest.
    /// </summary>
    public void CollectSpeechLevels(Dictionary<string, float> into)
    {
        into.Clear();
        if (playerSlots == null) return;

        EnsureCaptureReadyIfPhysicalNeeded();

        foreach (var kvp in slotToMicNameMapping)
        {
            string playerId = PlayerIdForSlot(kvp.Key);
            if (playerId == null) continue;

            float level;
            if (kvp.Value == PhoneSourceName)
            {
                level = CurrentPhoneLevelForSlot(kvp.Key);
            }
            else
            {
                // A host device that never started capturing contributes nothing, rather than 0.
                if (!microphoneStates.TryGetValue(kvp.Value, out var state)) continue;
                level = state.Level;
            }

            into[playerId] = into.TryGetValue(playerId, out float existing)
                ? Mathf.Max(existing, level)
                : level;
        }
    }

    private float CurrentPhoneLevelForSlot(int slotIndex)
    {
        string playerId = PlayerIdForSlot(slotIndex);
        if (playerId == null || phoneSource == null) return 0f;

        // When TryGetLevel fails, the out value is whatever the source set it to.
        phoneSource.TryGetLevel(playerId, out float level);
        return level;
    }

    /// <summary>
    /// Talking state per player id; a player on several slots talks if any of them does.
    /// </summary>
    public void CollectTalkingStates(Dictionary<string, bool> into)
    {
        into.Clear();
        if (playerSlots == null) return;

        EnsureCaptureReadyIfPhysicalNeeded();

        // This walks talking states, not mappings, so a slot has no entry until Update has run
        // since its mapping.
        foreach (var kvp in slotTalkingStates)
        {
            int slotIndex = kvp.Key;
            string playerId = PlayerIdForSlot(slotIndex);
            if (playerId == null) continue;

            bool talking;
            into[playerId] = into.TryGetValue(playerId, out talking)
                ? (talking || kvp.Value.IsTalking)
                : kvp.Value.IsTalking;
        }
    }
}
