/*
 * Loads dialogue voice clips through the base addressable service. A localization key becomes an
 * address under a fixed root: every character outside ASCII letters, digits, '-' and '_' becomes
 * '_', and ".ogg" is appended. GetClip loads synchronously and remembers addresses the loader
 * reported missing, so later requests for them return null without loading again. ReleaseAll
 * clears that memory along with the base cache. PreloadKeysAsync builds the same addresses for a
 * batch and hands them to the base bulk loader.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Syretec;
using UnityEngine;

public class DialogueVoiceClipService : SyretecAddressableService<AudioClip>
{
  public const string AddressRoot = "Assets/MelsaVik/Addressable Groups/GameplayAudio/SFX/LionsLabyrinth/Dialogue";
  public const string AudioFileExtension = ".ogg";
  private const string FallbackFileName = "line";
  /// <summary>
  /// Created on the first read of Instance and reused after that.
  /// </summary>
  private static DialogueVoiceClipService instance;
  /// <summary>
  /// Addresses the loader reported missing; checked before each load so they are not requested
  /// again.
  /// </summary>
  private readonly HashSet<string> missingAddresses = new HashSet<string>();

  public DialogueVoiceClipService()
  {
  }

  /// <summary>
  /// Passes the given loader to the base class in place of the one the parameterless constructor
  /// uses.
  /// </summary>
  internal DialogueVoiceClipService(IAddressableLoader<AudioClip> loader)
    : base(loader)
  {
  }

  public static DialogueVoiceClipService Instance
  {
    get
    {
      DialogueVoiceClipService voiceClipService = DialogueVoiceClipService.instance;
      return voiceClipService != null ? voiceClipService : (DialogueVoiceClipService.instance = new DialogueVoiceClipService());
    }
  }

  public static string ToFileName(string localizationKey)
  {
    // Example: "npc.greet 1" has no outer spaces, so '.' and ' ' each become '_', giving
    // "npc_greet_1.ogg".
    return DialogueVoiceClipService.Sanitize(localizationKey) + DialogueVoiceClipService.AudioFileExtension;
  }

  public static string BuildAddress(string localizationKey)
  {
    // The literal is AddressRoot followed by a slash.
    return "Assets/MelsaVik/Addressable Groups/GameplayAudio/SFX/LionsLabyrinth/Dialogue/" + DialogueVoiceClipService.ToFileName(localizationKey);
  }

  public AudioClip GetClip(string localizationKey)
  {
    if (string.IsNullOrEmpty(localizationKey))
      return null;
    string address = DialogueVoiceClipService.BuildAddress(localizationKey);
    if (this.missingAddresses.Contains(address))
      return null;
    bool missing;
    AudioClip audioClip = this.LoadAndCacheImmediate(address, out missing);
    // The address is recorded only when the clip is null and the loader also reported it missing,
    // so a null result without that flag is retried on the next call.
    if (audioClip == null & missing)
      this.missingAddresses.Add(address);
    return audioClip;
  }

  public override void ReleaseAll()
  {
    base.ReleaseAll();
    this.missingAddresses.Clear();
  }

  public bool TryGetClip(string localizationKey, out AudioClip clip)
  {
    clip = this.GetClip(localizationKey);
    return clip != null;
  }

  public async Task PreloadKeysAsync(IEnumerable<string> localizationKeys)
  {
    if (localizationKeys == null)
      return;
    List<string> keys = new List<string>();
    foreach (string str in localizationKeys)
    {
      if (!string.IsNullOrEmpty(str))
        keys.Add(DialogueVoiceClipService.BuildAddress(str));
    }
    // An empty batch skips the bulk load call entirely.
    if (keys.Count != 0)
      await this.LoadAndCacheAllAsync(keys);
  }

  private static string Sanitize(string localizationKey)
  {
    // GetClip already rejects null and empty keys, so only a whitespace-only key reaches this
    // branch, and it maps to "line.ogg".
    if (string.IsNullOrWhiteSpace(localizationKey))
      return DialogueVoiceClipService.FallbackFileName;
    string trimmed = localizationKey.Trim();
    StringBuilder stringBuilder = new StringBuilder(trimmed.Length);
    foreach (char c in trimmed)
    {
      // Only ASCII is kept, so distinct keys can share a file name: "a.b" and "a b" both become
      // "a_b".
      bool keep = c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '-' || c == '_';
      stringBuilder.Append(keep ? c : '_');
    }
    return stringBuilder.ToString();
  }
}
