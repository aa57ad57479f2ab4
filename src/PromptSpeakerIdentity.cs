using System;
using UnityEngine;
using Syretec;
using Syretec.ReadingPrompt;
using Syretec.VoteCombat;
using Syretec.VoteCombat.Host;
using Syretec.VoteCombat.UI;

/// <summary>
/// Who a speaker is: the name above their line and the face beside it.
/// </summary>
public readonly struct PromptSpeakerIdentity
{
    public PromptSpeakerIdentity(string displayName, CharacterId characterId,
                                  Sprite portrait, Rect? faceWindow)
    {
        DisplayName = displayName;
        CharacterId = characterId;
        Portrait = portrait;
        FaceWindow = faceWindow;
    }

    public string DisplayName { get; }
    public CharacterId CharacterId { get; }
    public Sprite Portrait { get; }
    public Rect? FaceWindow { get; }
}

/// <summary>
/// Resolves a speaker id into the name and face the prompt presents.
/// </summary>
public sealed class PromptSpeakerIdentityResolver
{
    private readonly Func<string, QuestCharacter> findCharacter;
    private readonly Func<string, string> nameFor;
    private readonly Func<CharacterId, bool> hasPortrait;
    private readonly Func<string, bool> wearsDrawing;
    private readonly Func<string, Sprite> portraitFor;

    public PromptSpeakerIdentityResolver(
        Func<string, QuestCharacter> findCharacter,
        Func<string, string> nameFor,
        Func<CharacterId, bool> hasPortrait,
        Func<string, bool> wearsDrawing,
        Func<string, Sprite> portraitFor)
    {
        this.findCharacter = findCharacter;
        this.nameFor = nameFor;
        this.hasPortrait = hasPortrait;
        this.wearsDrawing = wearsDrawing;
        this.portraitFor = portraitFor;
    }

    /// <summary>The character id of the rig a speaker stands as on the stage.</summary>
    public CharacterId RigOf(string speakerId) =>
        string.IsNullOrEmpty(speakerId)
            ? CharacterId.None
            : findCharacter(speakerId)?.CharacterId ?? CharacterId.None;

    public bool TryResolve(string speakerId, out PromptSpeakerIdentity identity)
    {
        identity = default;
        if (string.IsNullOrEmpty(speakerId)) return false;

        var character = findCharacter(speakerId);
        // An empty display name leaves the name null rather than passing it through nameFor.
        string name = character?.DisplayName is { Length: > 0 } display
            ? nameFor(display)
            : null;
        var characterId = character?.CharacterId ?? CharacterId.None;

        // Which face is asked for goes through the same key builder as the
        // host's own portraits, so the two cannot drift.
        bool drawing = wearsDrawing(speakerId);
        // An applied drawing takes precedence over a regular portrait, even when the character has
        // one in the library.
        bool regular = !drawing && characterId != CharacterId.None
                       && hasPortrait(characterId);
        string key = VoteCombatViewStateBuilder.PortraitKeyFor(
            speakerId, drawing, false,
            regular ? characterId.ToString() : null, null);
        var portrait = portraitFor(key);

        // The window comes off the sprite's own pixel size.
        Rect? face =
            (regular && portrait != null
                    ? PromptPortraitCrop.WindowFor(characterId, portrait.rect.size)
                    : null)
            ?? VoteCombatPortraitFace.WindowFor(key);

        identity = new PromptSpeakerIdentity(name, characterId, portrait, face);
        return true;
    }

    public static PromptSpeakerIdentityResolver CreateDefault(
        QuestManager quests,
        Func<IStageCastDecorator> castDecorator,
        Func<IEnvironmentManager> stage)
    {
        // Gives null when there is no stage, slot, rig or animation controller, so a speaker off
        // the stage wears no drawing.
        Func<string, Sprite> appliedDrawing = speakerId =>
        {
            // The portrait shown is the on-stage rig's applied drawing when
            // there is one.
            var slot = stage?.Invoke()?.StageSlotFor(speakerId);
            var rig = slot != null ? slot.Spine() : null;
            return rig != null && rig.spineUIAnimationController != null
                ? rig.spineUIAnimationController.AppliedDrawingSprite
                : null;
        };
        var portraits = VoteCombatPortraitResolver.CreateDefault(appliedDrawing);

        return new PromptSpeakerIdentityResolver(
            findCharacter: id => quests?.FindQuestCharacterById(id),
            nameFor: name => (castDecorator?.Invoke()
                              ?? NullStageCastDecorator.Instance).NameFor(name),
            hasPortrait: id => PortraitSpriteLibrary.Get(id) != null,
            wearsDrawing: id => appliedDrawing(id) != null,
            portraitFor: portraits.Resolve);
    }
}
