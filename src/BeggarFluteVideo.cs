/*
 * Builds an overlay canvas that shows an alpha video through a render texture and drives its
 * visibility from a playback clock. Prepare creates and builds the object. Callers then step it
 * through PlayHidden, FadeInFace and CutToBody, and each step sets CurrentShot, which ApplyOpacity
 * and ApplyLayout read. Update advances PlaybackSeconds from the player's reported time, or from
 * unscaled frame time when a missing graphics device, a missing clip or a decoder error forces the
 * fallback clock, and it finishes playback once the duration is reached. Dispose stops playback
 * and destroys the object, and OnDestroy unhooks events and releases the texture.
 */
using System;
using Syretec;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.Video;

/// <summary>
/// Plays the beggar's flute performance with alpha over the scene. The face is revealed at
/// 50 percent with a 0.75-second rise, the final second fades, and a random caption
/// identifies the paid flute or the one already reserved through Fiverr.
/// </summary>
public sealed class BeggarFluteVideo : MonoBehaviour
{
internal const string ResourcePath = "Video/BeggarFlute";
internal const string HiredCaptionKey = "dialogues.startingRoom.beggar.fluteHired";
internal const string FiverrCaptionKey = "dialogues.startingRoom.beggar.fluteFiverr";
/// <summary>
/// Serves as DurationSeconds unless a loaded clip reports a positive length; the fallback clock
/// counts up to this value.
/// </summary>
internal const float FallbackDuration = 21.454767f;
/// <summary>
/// Wall-clock seconds without any advance in player time before playback switches to the fallback
/// clock.
/// </summary>
const float DecoderTimeoutSeconds = 5f;
const float FaceFadeSeconds = 0.75f;
const float LastSecondFade = 1f;

internal enum Shot
{
Hidden = 0,
Face = 1,
Body = 2,
}

VideoPlayer player;
AudioSource audioSource;
RenderTexture target;
CanvasGroup group;
RawImage image;
TextMeshProUGUI caption;
RectTransform canvasRect;
RectTransform performerViewport;
/// <summary>
/// Set when there is no video to show or the decoder failed; Update then advances time itself, and
/// TryPlay never starts the player.
/// </summary>
bool useFallbackClock;
/// <summary>
/// Makes TryPlay call Play once, whichever arrives second: PlayHidden or prepareCompleted.
/// </summary>
bool requestedPlay;
/// <summary>
/// Chosen in CutToBody and kept, so caption refreshes on a locale change show the same choice.
/// </summary>
bool choseFiverr;
float lastProgressRealtime;
float faceShownRealtime;
/// <summary>
/// Canvas size at the last layout; Update lays out again when the size differs.
/// </summary>
Vector2 lastCanvasSize;

internal Shot CurrentShot { get; private set; }
internal bool HasStarted { get; private set; }
internal bool HasFinished { get; private set; }
internal float PlaybackSeconds { get; private set; }
internal float DurationSeconds { get; private set; } = FallbackDuration;
internal float Opacity => group != null ? group.alpha : 0f;

public static BeggarFluteVideo Prepare()
{
GameObject holder = new("BeggarNat20Flute", typeof(RectTransform));
BeggarFluteVideo video = holder.AddComponent<BeggarFluteVideo>();
video.Build();
return video;
}

void Build()
{
// With a null graphics device nothing is built, so group, image and caption stay null and the
// Apply methods return early while only the clock runs.
if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
{
useFallbackClock = true;
return;
}
VideoClip clip = Resources.Load<VideoClip>(ResourcePath);
if (clip == null)
{
Debug.LogWarning("[BeggarFluteVideo] Missing Resources/Video/BeggarFlute; using cinematic timing only");
useFallbackClock = true;
return;
}
if (clip.length > 0d) DurationSeconds = (float)clip.length;

Canvas canvas = gameObject.AddComponent<Canvas>();
canvas.renderMode = RenderMode.ScreenSpaceOverlay;
canvas.sortingOrder = 190;
CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
scaler.referenceResolution = new Vector2(1920f, 1080f);
scaler.matchWidthOrHeight = 1f;
canvasRect = (RectTransform)transform;

group = gameObject.AddComponent<CanvasGroup>();
group.alpha = 0f;
group.blocksRaycasts = false;
group.interactable = false;

performerViewport = (RectTransform)new GameObject("PerformerViewport", typeof(RectTransform)).transform;
performerViewport.SetParent(transform, false);
image = new GameObject("Performer", typeof(RectTransform)).AddComponent<RawImage>();
image.transform.SetParent(performerViewport, false);
image.raycastTarget = false;

caption = new GameObject("Caption", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
caption.transform.SetParent(transform, false);
caption.alignment = TextAlignmentOptions.Bottom;
caption.fontSize = 32f;
caption.enableAutoSizing = true;
caption.fontSizeMin = 22f;
caption.fontSizeMax = 32f;
caption.outlineWidth = 0.2f;
caption.outlineColor = Color.black;
caption.raycastTarget = false;
caption.gameObject.SetActive(false);

target = new RenderTexture((int)clip.width, (int)clip.height, 0, RenderTextureFormat.ARGB32);
target.name = "BeggarFluteAlpha";
target.Create();
// Clearing the new texture to transparent hides uninitialised memory until the first decoded
// frame; the previously active target is restored afterwards.
RenderTexture previous = RenderTexture.active;
RenderTexture.active = target;
GL.Clear(true, true, Color.clear);
RenderTexture.active = previous;
image.texture = target;

audioSource = gameObject.AddComponent<AudioSource>();
audioSource.playOnAwake = false;
audioSource.spatialBlend = 0f;
ApplyMusicVolume();

player = gameObject.AddComponent<VideoPlayer>();
player.playOnAwake = false;
player.isLooping = false;
player.source = VideoSource.VideoClip;
player.clip = clip;
player.renderMode = VideoRenderMode.RenderTexture;
player.targetTexture = target;
// Unscaled time keeps the video running when game time is paused or slowed, matching the realtime
// clocks in Update.
player.timeUpdateMode = VideoTimeUpdateMode.UnscaledGameTime;
player.audioOutputMode = VideoAudioOutputMode.AudioSource;
player.controlledAudioTrackCount = 1;
player.EnableAudioTrack(0, true);
player.SetTargetAudioSource(0, audioSource);
player.prepareCompleted += OnPrepared;
player.loopPointReached += OnCompleted;
player.errorReceived += OnError;
player.Prepare();
}

public void PlayHidden()
{
// Repeat calls are ignored, so the start time and the play request happen only once.
if (HasStarted) return;
HasStarted = true;
CurrentShot = Shot.Hidden;
// Seeds the stall timer, so the five-second timeout counts from this start.
lastProgressRealtime = Time.realtimeSinceStartup;
ApplyMusicVolume();
TryPlay();
}

void OnPrepared(VideoPlayer source)
{
TryPlay();
}

void TryPlay()
{
if (!HasStarted || requestedPlay || useFallbackClock || player == null || !player.isPrepared)
return;
requestedPlay = true;
player.Play();
}

public void FadeInFace()
{
CurrentShot = Shot.Face;
faceShownRealtime = Time.realtimeSinceStartup;
ApplyLayout();
ApplyOpacity();
}

public void CutToBody()
{
CurrentShot = Shot.Body;
// Picks the alternate caption half the time, though CaptionKey uses the choice only for English.
choseFiverr = UnityEngine.Random.value < 0.5f;
RefreshCaption();
// The handler is removed in OnDestroy.
Localization.OnLocaleChanged += RefreshCaption;
if (caption != null)
caption.gameObject.SetActive(true);
ApplyLayout();
ApplyOpacity();
}

/// <summary>
/// Every locale other than English gets the hired key, whatever chooseFiverr is.
/// </summary>
internal static string CaptionKey(LanguageCode locale, bool chooseFiverr) =>
locale == LanguageCode.En && chooseFiverr ? FiverrCaptionKey : HiredCaptionKey;

void RefreshCaption()
{
if (caption == null) return;
Localization.EnsureInitialized();
caption.text = Localization.T(CaptionKey(Localization.CurrentLocale, choseFiverr));
}

void Update()
{
if (!HasStarted || HasFinished) return;
ApplyMusicVolume();
if (useFallbackClock)
PlaybackSeconds = Mathf.Min(DurationSeconds, PlaybackSeconds + Time.unscaledDeltaTime);
else
{
// Only a reported time above the stored value counts as progress, so PlaybackSeconds never moves
// backward; for example, a report of 3.2 after 3.0 updates the value and resets the stall timer.
float reported = player != null ? (float)player.time : PlaybackSeconds;
if (reported > PlaybackSeconds)
{
PlaybackSeconds = Mathf.Min(reported, DurationSeconds);
lastProgressRealtime = Time.realtimeSinceStartup;
}
else if (Time.realtimeSinceStartup - lastProgressRealtime > DecoderTimeoutSeconds)
OnError(player, "Decoder did not advance for five seconds");
}
// Reaching the duration finishes playback even without loopPointReached, as happens under the
// fallback clock.
if (PlaybackSeconds >= DurationSeconds) OnCompleted(player);
ApplyOpacity();
if (canvasRect != null && canvasRect.rect.size != lastCanvasSize) ApplyLayout();
}

void ApplyMusicVolume()
{
if (audioSource != null)
audioSource.volume = 0.9f * GameSettings.MusicVolume;
}

/// <summary>Final-second fade; 0 at the end, 1 from <see cref="LastSecondFade"/> seconds out.</summary>
internal static float FadeOutOpacity(float remainingSeconds) =>
Mathf.Clamp01(remainingSeconds / LastSecondFade);

void ApplyOpacity()
{
if (group == null) return;
// The face shot rises linearly to half opacity over FaceFadeSeconds; 0.375 seconds after
// FadeInFace it gives 0.5 × 0.5 = 0.25.
float faceOpacity = CurrentShot switch
{
Shot.Face => 0.5f * Mathf.Clamp01(
(Time.realtimeSinceStartup - faceShownRealtime) / FaceFadeSeconds),
Shot.Body => 1f,
_ => 0f
};
// The shot opacity is scaled by the final-second fade; with 0.4 seconds left, a Body shot shows at
// 0.4.
group.alpha = faceOpacity * FadeOutOpacity(DurationSeconds - PlaybackSeconds);
}

void ApplyLayout()
{
if (image == null) return;
float height = canvasRect.rect.height;
// Before the canvas has been laid out its height can be zero, so the 1080 reference height is used
// instead.
if (height <= 0f) height = 1080f;
lastCanvasSize = canvasRect.rect.size;
RectTransform rect = image.rectTransform;
float aspect = (float)target.width / target.height;
// In the face shot the viewport covers only the upper half of the canvas.
performerViewport.anchorMin = CurrentShot == Shot.Face ? new Vector2(0f, 0.5f) : Vector2.zero;
performerViewport.anchorMax = Vector2.one;
performerViewport.offsetMin = performerViewport.offsetMax = Vector2.zero;
if (CurrentShot == Shot.Face)
{
rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
rect.pivot = new Vector2(0.69f, 0.8f);
// The face shot enlarges the frame to 3.4 canvas heights, and the pivot puts the frame point
// (0.69, 0.8) at the viewport centre.
rect.sizeDelta = new Vector2(height * 3.4f * aspect, height * 3.4f);
rect.anchoredPosition = Vector2.zero;
return;
}
// In the body shot the frame is 66 percent of canvas height, anchored bottom-right and inset 24
// units from the right edge.
float bodyHeight = height * 0.66f;
float bodyWidth = bodyHeight * aspect;
rect.anchorMin = rect.anchorMax = new Vector2(1f, 0f);
rect.pivot = new Vector2(1f, 0f);
rect.sizeDelta = new Vector2(bodyWidth, bodyHeight);
rect.anchoredPosition = new Vector2(-24f, 0f);
RectTransform text = caption.rectTransform;
text.anchorMin = text.anchorMax = new Vector2(1f, 0f);
// The caption is centred edge units left of the right side, and its width cap keeps it at least 16
// units from that side. At height 1080 with aspect 1: body 712.8 wide, edge ≈ 245, width ≈ 458,
// raised ≈ 692.
float edge = 24f + bodyWidth * 0.31f;
text.pivot = new Vector2(0.5f, 0f);
text.sizeDelta = new Vector2(Mathf.Min(bodyWidth, 2f * (edge - 16f)), 110f);
text.anchoredPosition = new Vector2(-edge, bodyHeight * 0.96f + 8f);
}

void OnCompleted(VideoPlayer source)
{
HasFinished = true;
// Snapping time to the end makes the final fade, and so the opacity, zero.
PlaybackSeconds = DurationSeconds;
ApplyOpacity();
}

void OnError(VideoPlayer source, string message)
{
Debug.LogWarning($"[BeggarFluteVideo] {message}; finishing with realtime timing");
// Update then continues from the current PlaybackSeconds to the duration on frame time.
useFallbackClock = true;
if (player != null) player.Stop();
}

public void Dispose()
{
if (player != null) player.Stop();
if (audioSource != null) audioSource.Stop();
if (group != null) group.alpha = 0f;
// OnDestroy then unhooks the events and releases the texture.
Destroy(gameObject);
}

void OnDestroy()
{
Localization.OnLocaleChanged -= RefreshCaption;
if (player != null)
{
player.prepareCompleted -= OnPrepared;
player.loopPointReached -= OnCompleted;
player.errorReceived -= OnError;
player.Stop();
player.targetTexture = null;
}
if (target != null)
{
target.Release();
Destroy(target);
}
}
}
