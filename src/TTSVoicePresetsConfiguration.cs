/*
 * Asset that maps language codes to lists of ReadSpeaker voice presets, reached through a lazily
 * loaded Resources singleton. GetPresetsForLanguage is the single-language lookup, and
 * GetDefaultPresetForLanguage builds on it to pick a flagged preset or fall back to the first
 * entry. AllPresets flattens every language with flagged defaults first, and FindPreset searches
 * that flattened sequence by display name. Two private properties build warning text about
 * languages with no flagged default or with several, returning null when nothing is wrong.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sirenix.OdinInspector;
using UnityEngine;

[CreateAssetMenu(fileName = "new TTSVoicePresetConfiguration", menuName = "Syretec Games/Scriptable Objects/TTS Voice Preset Configuration")]
public class TTSVoicePresetsConfiguration : SerializedScriptableObject
{
    [Serializable]
    public class TTSPresetConfig
    {
        public string displayName;
        public ReadSpeaker.TTSVoicePreset voicePreset;
        public bool isDefaultPresetForLanguage = false;
    }
    
    public static TTSVoicePresetsConfiguration _instance;
    public static TTSVoicePresetsConfiguration Instance
    {
        get
        {
            // Loaded from Resources on first access and cached in the static field; if the asset
            // is not found, Load returns null and the next access tries again.
            if (_instance == null)
            {
                _instance = Resources.Load<TTSVoicePresetsConfiguration>("Audio/ReadSpeak Voice Presets/TTSVoicePresetsConfiguration");
            }
            return _instance;
        }
    }

    public static readonly string LanguageCodePlaceholder = "en-US";
    
    public Dictionary<string, List<TTSPresetConfig>> presetsByLanguageLibrary = new Dictionary<string, List<TTSPresetConfig>>();

    public List<TTSPresetConfig> GetPresetsForLanguage(string languageCode)
    {
        // An unknown code logs a warning and returns null rather than an empty list, so callers
        // must check for null.
        if (!presetsByLanguageLibrary.TryGetValue(languageCode, out List<TTSPresetConfig> presets))
        {
            Debug.LogWarning("Unable to GetPresetsForLanguage() for language code: " + languageCode);
            return null;
        }
        return presets;
    }
    
    public IEnumerable<(string languageCode, TTSPresetConfig preset)> AllPresets()
    {
        foreach (var kvp in presetsByLanguageLibrary)
        {
            if (kvp.Value == null) continue;
            
            // Sorting descending on the bool puts presets flagged as default first, and because
            // the sort is stable the rest keep their list order; null lists and null entries are
            // skipped.
            foreach (var preset in kvp.Value.Where(p => p != null).OrderByDescending(p => p.isDefaultPresetForLanguage))
            {
                yield return (kvp.Key, preset);
            }
        }
    }
    
    public TTSPresetConfig FindPreset(string displayName)
    {
        if (string.IsNullOrEmpty(displayName)) return null;
        
        // A display name shared by several presets resolves to the first hit in dictionary order
        // and, within a language, to the flagged default, since AllPresets yields defaults first.
        foreach (var (_, preset) in AllPresets())
        {
            if (string.Equals(preset.displayName, displayName, StringComparison.OrdinalIgnoreCase))
            {
                return preset;
            }
        }
        return null;
    }
    
    public TTSPresetConfig GetDefaultPresetForLanguage(string languageCode)
    {
        var presets = GetPresetsForLanguage(languageCode);
        if (presets == null) return null;
        
        foreach (var preset in presets)
        {
            if (preset.isDefaultPresetForLanguage)
            {
                return preset;
            }
        }
        
        Debug.LogWarning("Unable to find default preset (isDefaultPresetForLanguage = true) for language code: " + languageCode);
        
        // With no flagged default the first entry is returned anyway; an empty list yields null.
        if (presets.Count > 0)
        {
            return presets[0];
        }
        
        return null;
    }
    
    private string MissingDefaultWarning
    {
        get
        {
            var missingLanguages = new List<string>();
            
            // Any language whose list has no flagged preset, including an empty list, is named in
            // one joined warning.
            foreach (var kvp in presetsByLanguageLibrary)
            {
                bool hasDefault = false;
                foreach (var preset in kvp.Value)
                {
                    if (preset.isDefaultPresetForLanguage)
                    {
                        hasDefault = true;
                        break;
                    }
                }
                if (!hasDefault)
                {
                    missingLanguages.Add(kvp.Key);
                }
            }
            
            return missingLanguages.Count > 0 
                ? $"Warning: The following languages don't have a preset marked as default: {string.Join(", ", missingLanguages)}"
                : null;
        }
    }
    
    private string MultipleDefaultsWarning
    {
        get
        {
            var multipleDefaultsLanguages = new List<string>();
            
            foreach (var kvp in presetsByLanguageLibrary)
            {
                int defaultCount = 0;
                // Only languages with more than one flagged preset are reported, each with its
                // count, for example "en-US (2 defaults)".
                foreach (var preset in kvp.Value)
                {
                    if (preset.isDefaultPresetForLanguage)
                    {
                        defaultCount++;
                    }
                }
                if (defaultCount > 1)
                {
                    multipleDefaultsLanguages.Add($"{kvp.Key} ({defaultCount} defaults)");
                }
            }
            
            return multipleDefaultsLanguages.Count > 0
                ? $"Warning: The following languages have multiple presets marked as default: {string.Join(", ", multipleDefaultsLanguages)}"
                : null;
        }
    }
}
