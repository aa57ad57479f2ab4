using System;
using System.Collections.Generic;
using System.Linq;
using Syretec;

/// <summary>
/// The quest-scene transition decisions, kept apart from the transition's
/// GameObjects, the prompt window, and the history writes.
/// </summary>
public static class QuestSceneTransitionPlanner
{
    /// <summary>
    /// The distinct speakers among a run of lines, in order. Lines without a
    /// speaker name are skipped.
    /// </summary>
    public static IEnumerable<string> Speakers(IEnumerable<DialogueLine> lines) =>
        (lines ?? Enumerable.Empty<DialogueLine>())
        .Select(line => line?.speaker)
        .Where(speaker => !string.IsNullOrEmpty(speaker))
        .Distinct();

    /// <summary>
    /// How many of the read lines come before the arrival is announced. A
    /// declared split is taken only if the read lines are exactly the lines that
    /// were interpreted. Without it: all lines, unless the speaker is hidden, in
    /// which case the announcement moves to the top.
    /// </summary>
    public static int ArrivalSplit(
        int? arrivalLine,
        IReadOnlyList<DialogueLine> read,
        IReadOnlyList<DialogueLine> interpreted,
        Func<bool> speakerHidden)
    {
        // A null read list counts as zero lines, so every result falls in 0..total.
        int total = read?.Count ?? 0;
        // Reference equality, not content: a re-read that built new line objects drops the
        // declared split.
        if (arrivalLine.HasValue && SameLines(read, interpreted))
            return Math.Max(0, Math.Min(arrivalLine.Value, total));
        // With no hidden-speaker check, the arrival goes after all lines.
        return speakerHidden?.Invoke() == true ? 0 : total;
    }

    /// <summary>
    /// Whether both lists hold the very same line instances in the same order.
    /// </summary>
    static bool SameLines(IReadOnlyList<DialogueLine> read, IReadOnlyList<DialogueLine> interpreted)
    {
        // Null lists or different lengths never match, so the declared split is ignored.
        if (read == null || interpreted == null || read.Count != interpreted.Count) return false;
        for (int i = 0; i < read.Count; i++)
            if (!ReferenceEquals(read[i], interpreted[i])) return false;
        return true;
    }

    /// <summary>
    /// Which page a first visit to the new scene opens on. The intro pages that
    /// allow no responses are walked until a responding page. If the arrival was
    /// already narrated, or every speaker on the skipped pages has met the party
    /// or is dead, the scene opens on that responding page; otherwise on the
    /// first intro page. Returns null when the scene has no intro.
    /// </summary>
    public static NarrativeMessage IntroOpening(
        QuestScene scene, bool arrivalNarrated, Func<string, bool> metOrDead)
    {
        NarrativeMessage opening = scene?.GetFirstIntroMessage();
        if (opening == null) return null;

        var consumed = new List<NarrativeMessage>();
        NarrativeMessage candidate = opening;
        // Walks pages that allow no responses. It stops on a null next, a page that returns itself
        // or a repeat, which guards against loops in the intro chain.
        while (!candidate.AllowResponses)
        {
            NarrativeMessage next = scene.GetNextIntroMessage(candidate);
            if (next == null || ReferenceEquals(next, candidate) || consumed.Contains(next)) break;
            // Only pages actually stepped past are recorded; the stopping page is never added.
            consumed.Add(candidate);
            candidate = next;
        }
        // The first page already allows responses, so nothing is skipped.
        if (consumed.Count == 0) return opening;

        // Speakers from every skipped page, deduplicated.
        var introduced = new HashSet<string>(consumed.SelectMany(intro => Speakers(intro.DialogueLines)));
        bool arrivalCarriesHistory = arrivalNarrated
            || (introduced.Count > 0 && metOrDead != null && introduced.All(metOrDead));

        return arrivalCarriesHistory ? candidate : opening;
    }

    /// <summary>
    /// The cast for a scene intro page: the page's VisibleCharacters plus any
    /// characters visible now that are neither in the page's cast nor in the
    /// scene's intro cast. Null when the message is not one of the scene's intro
    /// messages.
    /// </summary>
    public static List<string> IntroCast(
        QuestScene scene, AIChatMessage message, IReadOnlyCollection<string> visibleNow)
    {
        // Only a message that is one of the scene's intro messages, matched by reference, gets an
        // intro cast; anything else returns null so callers fall back.
        if (message?.VisibleCharacters == null
            || scene?.IntroMessages == null
            || !scene.IntroMessages.Any(intro => intro == message))
            return null;
        var cast = new List<string>(message.VisibleCharacters);
        // Characters in the scene's intro cast are not carried over from the current view, so one
        // page cannot bring back a figure another page's authored cast left off.
        var standing = scene.GetIntroVisibleCharacters() ?? new List<string>();
        foreach (string id in visibleNow ?? Array.Empty<string>())
            if (!standing.Contains(id) && !cast.Contains(id))
                cast.Add(id);
        return cast;
    }

    /// <summary>
    /// Does a reply speak a figure who is not already on screen? Returns the
    /// first such speaker. With no characters on screen, any speaker counts.
    /// </summary>
    public static bool RequiresEarlyTransition(
        IEnumerable<DialogueLine> dialogueLines,
        IReadOnlyCollection<string> onScreenCharacterIds,
        out string firstHiddenSpeaker)
    {
        firstHiddenSpeaker = null;
        if (dialogueLines == null) return false;
        // An empty or null on-screen set is not trusted, so the first named speaker then counts as
        // hidden.
        bool trustOnScreen = onScreenCharacterIds?.Count > 0;
        foreach (string speaker in Speakers(dialogueLines))
            if (!trustOnScreen || !onScreenCharacterIds.Contains(speaker))
            {
                firstHiddenSpeaker = speaker;
                return true;
            }
        return false;
    }

    /// <summary>
    /// Whether a queued narrative message, other than the one just read, should
    /// be played next.
    /// </summary>
    public static bool ShouldReenterForQueuedMessage(
        AIChatMessage queuedMessage, AIChatMessage justReadMessage)
    {
        // The just-read message is compared by reference, so replaying it does not loop.
        return queuedMessage != null
            && !ReferenceEquals(queuedMessage, justReadMessage)
            && queuedMessage is NarrativeMessage;
    }

    /// <summary>
    /// Whether a turn's build still applies to the scene the player is in: a
    /// background build can finish after the party has left. Scene-less builds
    /// proceed.
    /// </summary>
    public static bool TurnCastApplies(string turnSceneId, string currentSceneId)
    {
        // Either id being null lets the build apply; scene ids are compared case-sensitively here.
        return turnSceneId == null || currentSceneId == null || turnSceneId == currentSceneId;
    }
}
