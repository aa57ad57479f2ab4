using System;
using System.Collections.Generic;
using Syretec;
using UnityEngine;

/// <summary>
/// Game settings persisted in the player's preferences.
/// </summary>
public static class GameSettings
{
    // PlayerPrefs keys
    public const string TurnLimitKey = "TURN_LIMIT"; // Number of turns in a game (legacy key retained for existing saves)
    public const string DemoTurnLimitKey = "DEMO_TURN_LIMIT"; // Demo-only turn setting.
    public const string VoiceNameKey = "VOICE_NAME"; // Saved voice name
    public const string VoiceProviderKey = "VOICE_PROVIDER"; // Saved voice provider (RTVoice, ReadSpeaker, or Supertonic)
    public const string TurnTimeLimitKey = "TURN_TIME_LIMIT"; // Seconds; 60-300, default 60
    public const string EnableCombatKey = "ENABLE_COMBAT";
    public const string FriendlyFireEnabledKey = "FRIENDLY_FIRE_ENABLED";
    public const string EnableDrawingKey = "ENABLE_DRAWING";
    public const string EnableGroupAnswersKey = "ENABLE_GROUP_ANSWERS";
    public const string EnablePlayerGmKey = "ENABLE_PLAYER_GM";
    public const string CombatSpeedKey = "COMBAT_SPEED";
    public const string HideGameCodeKey = "HIDE_GAME_CODE"; // Hides join code/QR from the board and disables QR modals.
    public const string EnablePartyLeaderRoundsKey = "ENABLE_PARTY_LEADER_ROUNDS";
    public const string AudienceAnswersEnabledKey = "AUDIENCE_ANSWERS_ENABLED";
    public const string MusicVolumeKey = "MUSIC_VOLUME";
    public const string SoundEffectsVolumeKey = "SFX_VOLUME";
    public const string VsyncEnabledKey = "VSYNC_ENABLED"; // Vertical sync; off allows the frame rate cap to act.
    public const string GraphicsTierKey = "GRAPHICS_TIER";
    public const string FrameRateLimitKey = "FRAME_RATE_LIMIT"; // 0 = uncapped.
    public const string NarratePromptsKey = "NARRATE_PROMPTS";
    public const string NarrateAnswersKey = "NARRATE_ANSWERS";
    public const string UseAITTSKey = "USE_AI_TTS";
    public const string EnableMicrophoneTalkingKey = "ENABLE_MICROPHONE_TALKING"; // Local mic requests; default off.
    public const string LanguageKey = "LANGUAGE";
    public const string EnableGuidedQuestKey = "ENABLE_GUIDED_QUEST";
    public const string AllowUnlimitedCampsKey = "ALLOW_UNLIMITED_CAMPS";
    public const string ContentRatingKey = "CONTENT_RATING"; // 0=Anything Goes, 1=Young Questers (existing saves keep their number)
    public const string EnableRandomEventsKey = "ENABLE_RANDOM_EVENTS"; // Random-event draw gate.
    public const string VoiceSelectionSeenKey = "VOICE_SELECTION_SEEN";
    public const string NarratorSpeedKey = "NARRATOR_SPEED";
    public const string NarratorCalibrationKey = "NARRATOR_CALIBRATION";

    // Defaults
    public const int DefaultTurnLimit = 20;
    public const int DefaultPlayerLimit = 8;
    public const string DefaultVoiceName = ""; // Empty = default selection
    public const string DefaultVoiceProvider = ""; // Empty = default provider
    public const int DefaultTurnTimeLimit = 60; // Seconds
    public const bool DefaultEnableCombat = true;
    public const bool DefaultFriendlyFireEnabled = true;
    public const bool DefaultEnableDrawing = true;
    public const bool DefaultEnableGroupAnswers = true;
    public const bool DefaultEnablePlayerGm = false;
    public const float DefaultCombatSpeed = 1.0f;
    public const bool DefaultHideGameCode = false;
    public const bool DefaultEnablePartyLeaderRounds = true;
    public const bool DefaultAudienceAnswersEnabled = true;
    public const float DefaultMusicVolume = 1.0f;
    public const float DefaultSoundEffectsVolume = 1.0f;
    public const bool DefaultVsyncEnabled = true;
    public const int DefaultFrameRateLimit = 60;
    public const bool DefaultNarratePrompts = true;
    public const bool DefaultNarrateAnswers = true;
    public const bool DefaultUseAITTS = true;
    public const bool DefaultEnableMicrophoneTalking = false;
    public const bool DefaultEnableGuidedQuest = false;
    public const bool DefaultAllowUnlimitedCamps = true;
    public const ContentRating DefaultContentRating = ContentRating.AnythingGoes;
    public const bool DefaultEnableRandomEvents = true;

    // Constraints
    public const int PlayerLimitMin = 1; // Solo story runs are allowed.
    public const int PlayerLimitMax = 8;
    public const int MaxPartySize = 8;
    public const int TurnTimeLimitMin = 60;
    public const int TurnTimeLimitMax = 300;
    /// <summary>Quest lengths offered in Settings.</summary>
    public static readonly int[] FullTurnLimits = { 15, 20, 25 };
    public const float VolumeMin = 0f;
    public const float VolumeMax = 1f;
    public const float CombatSpeedMin = 0.5f;
    public const float CombatSpeedMax = 1.5f;

    // AI Settings - Remote AI Model IDs
    // https://platform.openai.com/docs/models
    // https://ai.google.dev/gemini-api/docs/models
    /// <summary>Only the current GPT-4.1 tier is enabled from the normal settings menu.</summary>
    public static readonly bool ForceRemoteAI = true;
    public static readonly Dictionary<string, string> RemoteModelMap = new Dictionary<string, string>
    {
        { "gpt-4.1", "Chester" },
    };

    public static readonly Dictionary<string, string> LocalModelMap = new Dictionary<string, string>
    {
        { "Meta-Llama-3.1-8B-Instruct-Q4_K_M.gguf", "Regular" },
        { "llama-3.2-3b-instruct-q4_k_m.gguf", "Small (Low-Mid Range Computers)" },
        { "llama-3.2-1b-instruct-q4_k_m.gguf", "Tiny (Low-End Computers)" },
    };
    public const string DefaultLocalAIModelId = "Meta-Llama-3.1-8B-Instruct-Q4_K_M.gguf";
    public const string DefaultRemoteAIModelId = "gpt-4.1";
    public const string UseLocalAIKey = "USE_LOCAL_AI";
    public const string LocalAIKey = "LOCAL_AI_MODEL";
    public const string RemoteAIKey = "REMOTE_AI_MODEL";

    /// <summary>Whether the current build has everything to run the DM locally:
    /// local AI is enabled in the experiment settings and the platform supports a local DM.</summary>
    public static bool LocalDmAvailable =>
        LocalExperimentSettings.Get_enableLocalAI() && PlatformCapabilities.Current.SupportsLocalDm;

    /// <summary>
    /// Currently-selected content rating. Existing saves store 0 (AnythingGoes) and 1 (YoungQuesters).
    /// </summary>
    public static ContentRating ContentRating
    {
        // Unrecognised numbers are mapped by FromInt; the stored integers must remain stable for
        // existing saves.
        get => ContentRatingExtensions.FromInt(store.GetInt(ContentRatingKey, (int)ContentRating.AnythingGoes));
        set => store.SetInt(ContentRatingKey, (int)value);
    }

    /// <summary>Turn count choices shown in Settings (full quest lengths, or the Steam demo rounds in the demo).</summary>
    public static IReadOnlyList<int> TurnLimitOptions => BuildFlavors.IsDemo ? LocalExperimentSettings.GetTurns(SteamDemoContent.QuestTurnLimits) : LocalExperimentSettings.GetTurns(FullTurnLimits);

    /// <summary>
    /// Get the current turn limit based on preferences.
    /// </summary>
    public static int TurnLimit
    {
        get
        {
            // Normal builds intentionally do not inherit Demo-only quest lengths.
            bool isDemo = BuildFlavors.IsDemo;
            string key = isDemo ? DemoTurnLimitKey : TurnLimitKey;
            int defaultTurnLimit = isDemo ? 12 : DefaultTurnLimit;
            // Demo and full builds keep separate keys and defaults, so switching build flavour
            // never carries a quest length across; the demo default is 12.
            int stored = store.GetInt(key, defaultTurnLimit);

            // Snap stale values to an offered option and persist the correction.
            int normalized = NearestTurnLimit(stored, TurnLimitOptions);
            // The write happens only on a mismatch, so a read of an already offered value never
            // touches the store. Example: a stored 18 with options {15, 20, 25} becomes 20 and is
            // saved back.
            if (normalized != stored)
                store.SetInt(key, normalized);
            return normalized;
        }
        set
        {
            // Setting also snaps to an offered option, so the store only ever gains values that
            // the Settings list can show.
            store.SetInt(BuildFlavors.IsDemo ? DemoTurnLimitKey : TurnLimitKey, NearestTurnLimit(value, TurnLimitOptions));
        }
    }

    /// <summary>
    /// Index into TurnLimitOptions of the current turn limit, for cycling UI controls.
    /// </summary>
    public static int TurnLimitChoice
    {
        get
        {
            IReadOnlyList<int> options = TurnLimitOptions;
            int current = TurnLimit;
            for (int i = 0; i < options.Count; i++)
            {
                if (options[i] == current)
                    return i;
            }
            // Because TurnLimit already snaps to an option, this fallback is reached only if the
            // options list changes between the two reads above.
            return 0;
        }
        set
        {
            IReadOnlyList<int> options = TurnLimitOptions;
            // Out-of-range indexes are clamped rather than wrapped, so -1 picks the first option
            // and any index past the end picks the last.
            TurnLimit = options[Mathf.Clamp(value, 0, options.Count - 1)];
        }
    }

    /// <summary>Returns the offered turn limit that is closest to the given value.</summary>
    public static int NearestTurnLimit(int turns, IReadOnlyList<int> options)
    {
        // Options must hold at least one entry, or indexing here throws. Ties keep the earlier
        // option because the comparison is strict: 22 with {20, 25} stays at 20, and 17.5 cannot
        // occur since turns are whole numbers.
        int best = options[0];
        foreach (int option in options)
        {
            // Both differences come from int subtraction, so extreme inputs near int.MinValue
            // would overflow before Math.Abs is applied.
            if (Math.Abs(option - turns) < Math.Abs(best - turns))
                best = option;
        }
        return best;
    }

    /// <summary>
    /// Get the current turn time limit in seconds.
    /// </summary>
    public static int TurnTimeLimit
    {
        get
        {
            int stored = store.GetInt(TurnTimeLimitKey, DefaultTurnTimeLimit);
            // Example: a stored 30 is repaired to 60 and persisted.
            int clamped = Mathf.Clamp(stored, TurnTimeLimitMin, TurnTimeLimitMax);
            if (clamped != stored)
                store.SetInt(TurnTimeLimitKey, clamped);
            return clamped;
        }
        set
        {
            int bounded = Mathf.Clamp(value, TurnTimeLimitMin, TurnTimeLimitMax);
            store.SetInt(TurnTimeLimitKey, bounded);
        }
    }

    private static int playerLimit = DefaultPlayerLimit;
    /// <summary>
    /// Playable-player limit for the lobby, clamped to PlayerLimitMin..PlayerLimitMax.
    /// Held in memory only.
    /// </summary>
    public static int PlayerLimit
    {
        get => playerLimit;
        // The limit lives only in memory and is never persisted, so it resets to 8 on each domain
        // reload through ResetStatics.
        set => playerLimit = Mathf.Clamp(value, PlayerLimitMin, PlayerLimitMax);
    }

    /// <summary>
    /// SubsystemRegistration runs before scene load, which resets the static even when domain
    /// reload is disabled in the editor.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    internal static void ResetStatics()
    {
        playerLimit = DefaultPlayerLimit;
    }

    /// <summary>
    /// Voice provider constants.
    /// If keys are changed, it will break users' saved preferences!
    /// </summary>
    // RTVoice - The original
    // ReadSpeaker - More responsive
    // Supertonic - Works remote and locally
    public const string VoiceProviderRTVoice = "RTVoice";
    public const string VoiceProviderReadSpeaker = "ReadSpeaker";
    public const string VoiceProviderSupertonic = "Supertonic";

    /// <summary>
    /// Get the currently saved voice name. Empty string means use default.
    /// </summary>
    public static string VoiceName
    {
        get => store.GetString(VoiceNameKey, DefaultVoiceName);
        set => store.SetString(VoiceNameKey, value);
    }

    /// <summary>
    /// Get the currently saved voice provider. Empty means default.
    /// </summary>
    public static string VoiceProvider
    {
        get => store.GetString(VoiceProviderKey, DefaultVoiceProvider);
        set => store.SetString(VoiceProviderKey, value);
    }

    /// <summary>
    /// Save both provider and voice name together, since providers can use
    /// overlapping voice names.
    /// </summary>
    public static void SetVoiceSettings(string voiceName, string voiceProvider)
    {
        // The name is written before the provider, and both must be set together because a voice
        // name is only meaningful alongside its provider.
        VoiceName = voiceName;
        VoiceProvider = voiceProvider;
    }

    /// <summary>Whether the player has explicitly chosen a narration voice.</summary>
    public static bool VoiceSelectionSeen
    {
        get => store.GetInt(VoiceSelectionSeenKey, 0) == 1;
        set => store.SetInt(VoiceSelectionSeenKey, value ? 1 : 0);
    }

    /// <summary>Narrator playback speed; out-of-range saved values fall back to the default.</summary>
    public static NarratorSpeedSetting NarratorSpeed
    {
        get
        {
            int stored = store.GetInt(NarratorSpeedKey, (int)NarratorSpeedSetting.Default);
            // This range check assumes NarratorSpeedSetting values run contiguously from 0 to
            // Fastest; any value outside that range reads back as Default.
            return stored >= 0 && stored <= (int)NarratorSpeedSetting.Fastest
                ? (NarratorSpeedSetting)stored
                : NarratorSpeedSetting.Default;
        }
        set => store.SetInt(NarratorSpeedKey, (int)value);
    }

    /// <summary>Saved narrator calibration payload; empty by default.</summary>
    public static string NarratorCalibration
    {
        get => store.GetString(NarratorCalibrationKey, "");
        // Null is stored as an empty string, so the getter never returns null.
        set => store.SetString(NarratorCalibrationKey, value ?? "");
    }
    
    /// <summary>Whether games hide the join code/QR from the board and disable QR modals.</summary>
    public static bool HideGameCode
    {
        get => store.GetInt(HideGameCodeKey, DefaultHideGameCode ? 1 : 0) == 1;
        set => store.SetInt(HideGameCodeKey, value ? 1 : 0);
    }

    public static readonly bool PartyLeaderRoundsAvailable = false;

    public static readonly bool GuidedPairedFollowUpsAvailable = false;

    public static bool EnablePartyLeaderRounds
    {
        // The read ignores the saved key entirely and reflects only the experiment setting, so a
        // value written through the setter does not show up here.
        get => LocalExperimentSettings.Get_enablePartyLeaderRounds();
        set => store.SetInt(EnablePartyLeaderRoundsKey, value ? 1 : 0);
    }

    public static bool AudienceAnswersEnabled
    {
        get => store.GetInt(AudienceAnswersEnabledKey, DefaultAudienceAnswersEnabled ? 1 : 0) == 1;
        set => store.SetInt(AudienceAnswersEnabledKey, value ? 1 : 0);
    }

    public static bool EnableRandomEvents
    {
        get => store.GetInt(EnableRandomEventsKey, DefaultEnableRandomEvents ? 1 : 0) == 1;
        set => store.SetInt(EnableRandomEventsKey, value ? 1 : 0);
    }

    public static float MusicVolume
    {
        get
        {
            float stored = store.GetFloat(MusicVolumeKey, DefaultMusicVolume);
            float clamped = Mathf.Clamp(stored, VolumeMin, VolumeMax);
            // Approximately, rather than exact equality, keeps values already inside the range
            // from causing a rewrite on every read.
            if (!Mathf.Approximately(clamped, stored))
                store.SetFloat(MusicVolumeKey, clamped);
            return clamped;
        }
        set => store.SetFloat(MusicVolumeKey, Mathf.Clamp(value, VolumeMin, VolumeMax));
    }

    public static float SoundEffectsVolume
    {
        get
        {
            float stored = store.GetFloat(SoundEffectsVolumeKey, DefaultSoundEffectsVolume);
            float clamped = Mathf.Clamp(stored, VolumeMin, VolumeMax);
            if (!Mathf.Approximately(clamped, stored))
                store.SetFloat(SoundEffectsVolumeKey, clamped);
            return clamped;
        }
        set => store.SetFloat(SoundEffectsVolumeKey, Mathf.Clamp(value, VolumeMin, VolumeMax));
    }

    public static bool VsyncEnabled
    {
        get => store.GetInt(VsyncEnabledKey, DefaultVsyncEnabled ? 1 : 0) == 1;
        set => store.SetInt(VsyncEnabledKey, value ? 1 : 0);
    }

    public static Syretec.Quality.QualityTierSelection QualityTierSelection
    {
        get => Syretec.Quality.QualityTierSelection.Parse(store.GetString(GraphicsTierKey, "auto"));
        set => store.SetString(GraphicsTierKey, value.ToId());
    }

    /// <summary>0 means uncapped; 30/60/120 limit rendering frames.</summary>
    public static readonly int[] FrameRateLimitOptions = { 30, 60, 120, 0 };

    public static int FrameRateLimit
    {
        get
        {
            int stored = store.GetInt(FrameRateLimitKey, DefaultFrameRateLimit);
            // Unknown stored values fall back to the default but, unlike the turn and volume
            // getters, are not written back. 0 is a valid stored value meaning uncapped, not a
            // missing one.
            return Array.IndexOf(FrameRateLimitOptions, stored) >= 0 ? stored : DefaultFrameRateLimit;
        }
        // Values outside FrameRateLimitOptions are saved as the default rather than rejected, so a
        // 45 becomes 60.
        set => store.SetInt(FrameRateLimitKey, Array.IndexOf(FrameRateLimitOptions, value) >= 0 ? value : DefaultFrameRateLimit);
    }
    
    /// <summary>
    /// Whether AI text to speech is used
    /// </summary>
    public static bool UseAITTS
    {
        get => store.GetInt(UseAITTSKey, DefaultUseAITTS ? 1 : 0) == 1;
        set => store.SetInt(UseAITTSKey, value ? 1 : 0);
    }

    /// <summary>
    /// Whether prompts should be narrated using text to speech
    /// </summary>
    public static bool NarratePrompts
    {
        get => store.GetInt(NarratePromptsKey, DefaultNarratePrompts ? 1 : 0) == 1;
        set => store.SetInt(NarratePromptsKey, value ? 1 : 0);
    }

    /// <summary>Raised when the answer narration setting changes.</summary>
    public static event Action<bool> NarrateAnswersChanged;

    /// <summary>
    /// Whether answer text should be narrated. Prompt text has a separate setting.
    /// </summary>
    public static bool NarrateAnswers
    {
        get => store.GetInt(NarrateAnswersKey, DefaultNarrateAnswers ? 1 : 0) == 1;
        set
        {
            // The previous value is read before writing so the event fires only on a real change;
            // setting the same value twice raises nothing.
            bool previous = NarrateAnswers;
            store.SetInt(NarrateAnswersKey, value ? 1 : 0);
            if (previous != value)
                NarrateAnswersChanged?.Invoke(value);
        }
    }
    
    /// <summary>
    /// Player's preferred combat speed (0.5 = slow, 1.0 = normal, 1.5 = fast)
    /// </summary>
    public static float CombatSpeed
    {
        get
        {
            float stored = store.GetFloat(CombatSpeedKey, DefaultCombatSpeed);
            float clamped = Mathf.Clamp(stored, CombatSpeedMin, CombatSpeedMax);
            if (!Mathf.Approximately(clamped, stored))
                store.SetFloat(CombatSpeedKey, clamped);
            return clamped;
        }
        set => store.SetFloat(CombatSpeedKey, Mathf.Clamp(value, CombatSpeedMin, CombatSpeedMax));
    }

    /// <summary>Whether combat is enabled.</summary>
    public static bool EnableCombat
    {
        get
        {
            return store.GetInt(EnableCombatKey, DefaultEnableCombat ? 1 : 0) == 1;
        }
        set => store.SetInt(EnableCombatKey, value ? 1 : 0);
    }

    /// <summary>
    /// Whether Friendly Fire is enabled. Defaults to true.
    /// </summary>
    public static bool FriendlyFireEnabled
    {
        get => store.GetInt(FriendlyFireEnabledKey, DefaultFriendlyFireEnabled ? 1 : 0) == 1;
        set => store.SetInt(FriendlyFireEnabledKey, value ? 1 : 0);
    }

    /// <summary>Whether players may suggest drawing.</summary>
    public static bool EnableDrawing
    {
        get => store.GetInt(EnableDrawingKey, DefaultEnableDrawing ? 1 : 0) == 1;
        set => store.SetInt(EnableDrawingKey, value ? 1 : 0);
    }

    /// <summary>Whether group answers are enabled.</summary>
    public static bool EnableGroupAnswers
    {
        get => store.GetInt(EnableGroupAnswersKey, DefaultEnableGroupAnswers ? 1 : 0) == 1;
        set => store.SetInt(EnableGroupAnswersKey, value ? 1 : 0);
    }

    /// <summary>Whether a player acts as game master.</summary>
    public static bool EnablePlayerGm
    {
        get => store.GetInt(EnablePlayerGmKey, DefaultEnablePlayerGm ? 1 : 0) == 1;
        set => store.SetInt(EnablePlayerGmKey, value ? 1 : 0);
    }

    public static bool AllowUnlimitedCamps
    {
        get => store.GetInt(AllowUnlimitedCampsKey, DefaultAllowUnlimitedCamps ? 1 : 0) == 1;
        set => store.SetInt(AllowUnlimitedCampsKey, value ? 1 : 0);
    }

    /// <summary>Whether the guided quest is on, by saved choice or by the guided paired follow-ups experiment.</summary>
    public static bool EnableGuidedQuest
    {
        // A non-short-circuiting OR is used, so the experiment flag is always queried and turns
        // the quest on even when the saved choice is off.
        get => store.GetInt(EnableGuidedQuestKey, DefaultEnableGuidedQuest ? 1 : 0) == 1
            | LocalExperimentSettings.Get_enableGuidedPairedFollowUps();
        set => store.SetInt(EnableGuidedQuestKey, value ? 1 : 0);
    }
    
    /// <summary>Optional microphone requests; off means local voice can never start.</summary>
    public static bool EnableMicrophoneTalking
    {
        get => store.GetInt(EnableMicrophoneTalkingKey, DefaultEnableMicrophoneTalking ? 1 : 0) == 1;
        set
        {
            // The same rule applies as for NarrateAnswers: subscribers hear only about actual
            // transitions and are called after the new value is stored.
            bool previous = EnableMicrophoneTalking;
            store.SetInt(EnableMicrophoneTalkingKey, value ? 1 : 0);
            if (previous != value)
                EnableMicrophoneTalkingChanged?.Invoke(value);
        }
    }

    /// <summary>Raised when the microphone talking setting changes.</summary>
    public static event Action<bool> EnableMicrophoneTalkingChanged;

    /// <summary>
    /// Player's selected language for the UI.
    /// </summary>
    public static LanguageCode Language
    {
        get
        {
            // If never set, use the system language mapped to a supported language
            if (!store.HasKey(LanguageKey))
                return Syretec.Language.FromSystemLanguage(Application.systemLanguage).GetValueOrDefault();
            return Syretec.Language.FromCode(store.GetString(LanguageKey, ""));
        }
        set => store.SetString(LanguageKey, Syretec.Language.ToCode(value));
    }

    /// <summary>
    /// Whether local AI is used: the saved choice, where availability allows it.
    /// </summary>
    public static bool UseLocalAI
    {
        // The stored USE_LOCAL_AI value (on until saved off, as after a crashed local start) is
        // read along with experiment and platform availability.
        get => LocalExperimentSettings.Get_enableLocalAI() & LocalDmAvailable & store.GetInt(UseLocalAIKey, 1) == 1;
        set => store.SetInt(UseLocalAIKey, value ? 1 : 0);
    }

    /// <summary>
    /// Currently-selected local AI model id (a filename from LocalModelMap).
    /// A saved display name is migrated in place to its current filename.
    /// </summary>
    public static string LocalAIModelId
    {
        get
        {
            string selected = store.GetString(LocalAIKey, DefaultLocalAIModelId);
            // Stored filenames are returned as they are. A saved display name is rewritten once to
            // its filename, and anything unmatched falls back to the default without being saved.
            if (LocalModelMap.ContainsKey(selected))
                return selected;
            // Migration: map a display name back to its current filename.
            foreach (var kvp in LocalModelMap)
            {
                if (kvp.Value == selected)
                {
                    store.SetString(LocalAIKey, kvp.Key);
                    return kvp.Key;
                }
            }
            return DefaultLocalAIModelId;

        }
        set => store.SetString(LocalAIKey, value);
    }

    /// <summary>
    /// Currently-selected remote AI model id.
    /// </summary>
    public static string RemoteAIModelId
    {
        get
        {
            string selected = store.GetString(RemoteAIKey, DefaultRemoteAIModelId);
            if (RemoteModelMap.ContainsKey(selected))
                return selected;
            // An unknown remote id is logged on every read and never overwritten, so the warning
            // repeats until the value is set again.
            Debug.LogWarning($"RemoteAIModelId: Unknown model id: {selected}");
            return DefaultRemoteAIModelId; //  Fallback to default
        }
        set => store.SetString(RemoteAIKey, value);
    }

    /// <summary>
    /// Get the currently selected model ID (either local or remote).
    /// </summary>
    public static string GetSelectedModelId()
    {
        if (!UseLocalAI)
            return RemoteAIModelId;
        return LocalAIModelId;
    }

    /// <summary>
    /// Get display name for a remote model ID.
    /// </summary>
    public static string GetRemoteDisplayName(string modelId)
    {
        if (string.IsNullOrEmpty(modelId))
            modelId = DefaultRemoteAIModelId;
        // An unknown id falls back to the default model's name, which requires the default id to
        // remain a key in RemoteModelMap.
        return RemoteModelMap.TryGetValue(modelId, out string displayName)
            ? displayName
            : RemoteModelMap[DefaultRemoteAIModelId];
    }

    /// <summary>
    /// Get display name for a local model ID.
    /// </summary>
    public static string GetLocalDisplayName(string modelId)
    {
        if (string.IsNullOrEmpty(modelId))
            modelId = DefaultLocalAIModelId;
        // The same fallback rule applies here: DefaultLocalAIModelId must stay a key in
        // LocalModelMap, or this lookup throws.
        return LocalModelMap.TryGetValue(modelId, out string displayName)
            ? displayName
            : LocalModelMap[DefaultLocalAIModelId];
    }

    /// <summary>
    /// Save current prefs to disk.
    /// </summary>
    public static void Save()
    {
        store.Save();
    }

    //***********
    //* TESTING *
    //***********

    /// <summary>
    /// Swap in a private in-process store so tests never read or write the player's real prefs file.
    /// Seeds the store with the values every test expects (English, 8 players).
    /// </summary>
    public static void HoldForTests()
    {
        // A fresh store is created on every call, so each test starts from only the seeded
        // language and player limit.
        store = new InMemoryPrefsStore();
        // The language is seeded so that Language never falls through to the machine's system
        // language during tests.
        store.SetString(LanguageKey, Syretec.Language.ToCode(LanguageCode.En));
        playerLimit = DefaultPlayerLimit;
    }

    /// <summary>Restore the real PlayerPrefs store after tests.</summary>
    public static void ReleaseForTests()
    {
        store = PlayerPrefsStore.Instance;
    }

    /// <summary>The private store a test is holding, so it can seed or inspect persisted values (e.g. TURN_LIMIT).</summary>
    internal static InMemoryPrefsStore HeldStoreForTests =>
        store as InMemoryPrefsStore ?? throw new InvalidOperationException("GameSettings is not held: call GameSettings.HoldForTests() first.");

    /// <summary>
    /// Save/load plumbing shared by every getter/setter above. PlayerPrefsStore.Instance outside tests.
    /// </summary>
    private static IPrefsStore store = PlayerPrefsStore.Instance;
}
