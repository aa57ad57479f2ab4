using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using DG.Tweening;
using Syretec;
using Syretec.HostUi;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

/// <summary>
/// The Two Guards' bespoke stage: a pixel backdrop with the two guards over it, each an
/// <see cref="ImageSequenceAnimator"/> idling until it talks or plays a one-shot, under the game's
/// canvas so the prompt and the seats stay above it. It also plays the guards' recorded voice lines
/// and the scripted video clips (preamble, resume). One stage is active at a time.
/// </summary>
public class TwoGuardsStageView : MonoBehaviour
{
    public const string IdleSequence = "idle";
    public const string TalkSequence = "talk";
    public const float FadeSeconds = 0.6f;
    public const float FramesPerSecond = 12f;

    /// <summary>Where each guard stands, as anchor shares of the stage (x, y from the bottom-left; width, height).</summary>
    private static readonly Rect[] GuardShares =
    {
        new Rect(0.16f, 0.08f, 0.26f, 0.62f),
        new Rect(0.58f, 0.08f, 0.26f, 0.62f),
    };

    private static TwoGuardsStageView active;

    private CanvasGroup group;
    private Image background;
    private readonly Image[] guards = new Image[2];
    private readonly ImageSequenceAnimator[] animators = new ImageSequenceAnimator[2];
    private readonly float[] talkingUntil = new float[2];
    private RawImage clipImage;
    private VideoPlayer clipPlayer;
    private RenderTexture clipTarget;
    private AudioSource voice;
    private Task artLoad;
    private Tween fade;

    /// <summary>The stage under the game canvas, building it on first use.</summary>
    public static TwoGuardsStageView GetOrCreate(GameUIManager ui)
    {
        if (active != null) return active;

        var go = new GameObject("TwoGuardsStage", typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        Transform parent = ui != null && ui.canvas != null ? ui.canvas.transform : null;
        if (parent != null)
        {
            rect.SetParent(parent, false);
            // Behind everything else on the canvas.
            rect.SetAsFirstSibling();
        }
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;

        active = go.AddComponent<TwoGuardsStageView>();
        active.Build();
        return active;
    }

    /// <summary>Takes the active stage down, if any.</summary>
    public static void DismissActive()
    {
        if (active == null) return;
        TwoGuardsStageView stage = active;
        active = null;
        stage.fade?.Kill();
        stage.EndScriptedClip();
        if (stage.voice != null) stage.voice.Stop();
        Destroy(stage.gameObject);
    }

    private void Build()
    {
        group = gameObject.AddComponent<CanvasGroup>();
        group.alpha = 0f;
        group.blocksRaycasts = false;
        group.interactable = false;

        background = NewImage("Background", transform);
        Stretch(background.rectTransform, new Rect(0f, 0f, 1f, 1f));
        background.color = Color.black;

        for (int i = 0; i < guards.Length; i++)
        {
            guards[i] = NewImage("Guard" + (i + 1), transform);
            Stretch(guards[i].rectTransform, GuardShares[i]);
            guards[i].preserveAspect = true;
            animators[i] = guards[i].gameObject.AddComponent<ImageSequenceAnimator>();
            animators[i].Initialize(guards[i], FramesPerSecond);
        }

        clipImage = new GameObject("Clip", typeof(RectTransform)).AddComponent<RawImage>();
        clipImage.transform.SetParent(transform, false);
        Stretch(clipImage.rectTransform, new Rect(0f, 0f, 1f, 1f));
        clipImage.raycastTarget = false;
        clipImage.gameObject.SetActive(false);

        voice = gameObject.AddComponent<AudioSource>();
        voice.playOnAwake = false;
        voice.spatialBlend = 0f;

        artLoad = LoadArtAsync();
    }

    private async Task LoadArtAsync()
    {
        TwoGuardsSpriteSequenceService art = TwoGuardsSpriteSequenceService.Instance;
        Sprite backdrop = await art.LoadSpriteAsync(TwoGuardsStageAddress.BackgroundPath);
        if (this == null) return;
        if (backdrop != null)
        {
            background.sprite = backdrop;
            background.color = Color.white;
        }

        for (int i = 0; i < guards.Length; i++)
        {
            foreach (string sequence in new[] { IdleSequence, TalkSequence })
            {
                SpriteSequence loaded = await art.LoadSequenceAsync(SequencePath(i, sequence));
                if (this == null) return;
                animators[i].SetSequence(sequence, loaded);
            }
            animators[i].PlayLoop(IdleSequence);
        }
    }

    /// <summary>The guard's sequence folder under the stage root: guard1/idle, guard2/talk...</summary>
    public static string SequencePath(int guardIndex, string sequence) => "guard" + (guardIndex + 1) + "/" + sequence;

    /// <summary>Decodes the named voice lines ahead, so the first line has no load gap.</summary>
    public void PreloadVoice(IEnumerable<string> clipNames)
    {
        _ = TwoGuardsVoiceService.Instance.PreloadAsync(clipNames);
    }

    /// <summary>Waits for the backdrop and the guards' art, at most <paramref name="timeoutSeconds"/>.</summary>
    public IEnumerator WaitForStageArt(float timeoutSeconds)
    {
        float waited = 0f;
        while (artLoad != null && !artLoad.IsCompleted && waited < timeoutSeconds)
        {
            waited += Time.unscaledDeltaTime;
            yield return null;
        }
        if (artLoad != null && artLoad.IsFaulted)
        {
            Debug.LogWarning($"[TwoGuardsStageView] Stage art failed to load: {artLoad.Exception?.GetBaseException().Message}");
        }
    }

    public IEnumerator FadeIn()
    {
        fade?.Kill();
        if (!HostUiMotion.Enabled)
        {
            group.alpha = 1f;
            yield break;
        }
        fade = group.DOFade(1f, FadeSeconds).SetUpdate(true).SetLink(gameObject);
        yield return fade.WaitForCompletion();
    }

    /// <summary>Plays a recorded line; its length in seconds, or 0 when there is no such clip.</summary>
    public float PlayVoice(string clipName)
    {
        if (string.IsNullOrEmpty(clipName) || voice == null) return 0f;
        if (!TwoGuardsVoiceService.Instance.TryGetClip(clipName, out AudioClip clip) || clip == null) return 0f;
        voice.Stop();
        voice.clip = clip;
        voice.Play();
        return clip.length;
    }

    /// <summary>The guard talks (its talk loop) for <paramref name="seconds"/>, then idles again.</summary>
    public void SetGuardTalking(int guardIndex, float seconds)
    {
        if (guardIndex < 0 || guardIndex >= animators.Length || animators[guardIndex] == null) return;
        ImageSequenceAnimator animator = animators[guardIndex];
        talkingUntil[guardIndex] = Time.time + Mathf.Max(0f, seconds);
        if (seconds > 0f && animator.HasFrames(TalkSequence)) animator.PlayLoop(TalkSequence);
        else if (animator.HasFrames(IdleSequence)) animator.PlayLoop(IdleSequence);
    }

    /// <summary>The guard plays a one-shot sequence, then idles.</summary>
    public void PlayGuardOneShot(int guardIndex, string sequence)
    {
        if (guardIndex < 0 || guardIndex >= animators.Length || string.IsNullOrEmpty(sequence)) return;
        _ = PlayOneShotAsync(guardIndex, sequence);
    }

    private async Task PlayOneShotAsync(int guardIndex, string sequence)
    {
        SpriteSequence loaded = await TwoGuardsSpriteSequenceService.Instance.LoadSequenceAsync(SequencePath(guardIndex, sequence));
        if (this == null || animators[guardIndex] == null) return;
        animators[guardIndex].SetSequence(sequence, loaded);
        animators[guardIndex].PlayOnce(sequence, IdleSequence);
    }

    private void Update()
    {
        // A talk ends on its own clock; the one-shots fall back to idle through the animator.
        for (int i = 0; i < animators.Length; i++)
        {
            ImageSequenceAnimator animator = animators[i];
            if (animator != null && animator.CurrentSequence == TalkSequence && Time.time >= talkingUntil[i]
                && animator.HasFrames(IdleSequence))
            {
                animator.PlayLoop(IdleSequence);
            }
        }
    }

    /// <summary>Plays a scripted video clip over the stage and waits for it to end.</summary>
    public IEnumerator PlayScriptedClip(string clipName)
    {
        Task<VideoClip> load = VideoAddressableService.Instance.GetOrLoadAsync(TwoGuardsStageClip.AddressFor(clipName));
        while (!load.IsCompleted) yield return null;
        VideoClip clip = load.IsFaulted ? null : load.Result;
        if (clip == null || this == null)
        {
            Debug.LogWarning($"[TwoGuardsStageView] Scripted clip '{clipName}' is missing; the stage plays on without it");
            yield break;
        }

        if (clipPlayer == null)
        {
            clipTarget = new RenderTexture((int)Mathf.Max(1, clip.width), (int)Mathf.Max(1, clip.height), 0, RenderTextureFormat.ARGB32);
            clipImage.texture = clipTarget;
            clipPlayer = gameObject.AddComponent<VideoPlayer>();
            clipPlayer.playOnAwake = false;
            clipPlayer.isLooping = false;
            clipPlayer.source = VideoSource.VideoClip;
            clipPlayer.renderMode = VideoRenderMode.RenderTexture;
            clipPlayer.targetTexture = clipTarget;
            clipPlayer.timeUpdateMode = VideoTimeUpdateMode.UnscaledGameTime;
        }
        clipPlayer.clip = clip;
        clipImage.gameObject.SetActive(true);
        clipPlayer.Play();

        // Played through, with the clip's own length as the cap should the player never report.
        float waited = 0f;
        float cap = (float)clip.length + 1f;
        while (waited < cap && (clipPlayer.isPlaying || waited < 0.1f))
        {
            waited += Time.unscaledDeltaTime;
            yield return null;
        }
    }

    /// <summary>Stops any scripted clip and shows the stage again.</summary>
    public void EndScriptedClip()
    {
        if (clipPlayer != null) clipPlayer.Stop();
        if (clipImage != null) clipImage.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        fade?.Kill();
        if (clipTarget != null) Destroy(clipTarget);
        if (active == this) active = null;
    }

    private static Image NewImage(string name, Transform parent)
    {
        var image = new GameObject(name, typeof(RectTransform)).AddComponent<Image>();
        image.rectTransform.SetParent(parent, false);
        image.raycastTarget = false;
        return image;
    }

    private static void Stretch(RectTransform rect, Rect shares)
    {
        rect.anchorMin = shares.min;
        rect.anchorMax = shares.max;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }
}
