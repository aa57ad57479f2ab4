using System.Collections.Generic;
using System.Linq;
using Syretec;

/// <summary>
/// Resolves an environment AI response into the turn's outcome: who is
/// visible, who arrives, where the scene moves and which skill check is
/// pending.
/// </summary>
public static class TurnResolver
{
    /// <summary>
    /// The whole outcome of one turn, read from the environment envelope
    /// against the quest and the scene the party stands in now.
    /// </summary>
    public static TurnResult Resolve(StructuredAIResponse narratorResponse,
        EnvironmentAIResponse envResponse,
        QuestData quest,
        SceneRuntimeState runtimeState)
    {
        var result = new TurnResult
        {
            NarratorFlaggedSkillCheck = narratorResponse?.ResponseType == StructuredResponseType.SkillCheck,
            HasEnvironmentResponse = envResponse != null,
        };
        if (envResponse == null) return result;

        // The turn belongs to the scene it was resolved in; a move reads its newcomers from here.
        result.SceneId = runtimeState?.CurrentSceneId;
        result.SceneTransitionId = MoveTarget(envResponse);
        result.NewPlace = envResponse.newPlace;
        result.NewcomerIds = NewcomerIds(envResponse);
        result.ArrivalLine = envResponse.arrivalLine;
        result.ArrivalCast = Moves(envResponse, runtimeState)
            ? ArrivalCast(envResponse, quest, runtimeState, result.SceneTransitionId)
            : null;
        result.VisibleCharacters = envResponse.visibleCharacters != null && runtimeState != null
            ? VisibleCast(envResponse, quest, runtimeState)
            : envResponse.visibleCharacters;
        result.ShouldEndQuest = envResponse.ShouldEndQuest;
        result.QuestSuccess = envResponse.endQuest?.success ?? false;
        result.PendingSkillCheck = ResolveSkillCheck(envResponse, quest, runtimeState);
        result.CompanionsToRecruit = envResponse.partyAdditions;
        result.CompanionsToDismiss = NamedIds(envResponse.partyRemovals);
        result.CharacterEmotions = envResponse.characterEmotions;
        result.KilledCharacters = NamedIds(envResponse.killedCharacters);
        result.RevivedCharacters = NamedIds(envResponse.revivedCharacters);
        return result;
    }

    /// <summary>
    /// Where the turn moves: the envelope's scene transition, or else the id
    /// of its new place.
    /// </summary>
    public static string MoveTarget(EnvironmentAIResponse envResponse)
    {
        // A non-empty sceneTransition wins. Otherwise the new place's name, or null when there is
        // no new place, is turned into a place id.
        if (string.IsNullOrEmpty(envResponse.sceneTransition))
        {
            return SceneRuntimeState.PlaceId(envResponse.newPlace?.name);
        }

        return envResponse.sceneTransition;
    }

    /// <summary>
    /// Who is visible in the current scene — the envelope's visible characters
    /// limited to the scene's cast; newcomers are left out when the turn moves
    /// elsewhere.
    /// </summary>
    public static List<string> VisibleCast(EnvironmentAIResponse envResponse,
        QuestData quest,
        SceneRuntimeState runtimeState)
    {
        var sceneId = runtimeState.CurrentSceneId;
        var scene = QuestManager.FindScene(quest, runtimeState, sceneId);
        var visibleIds = envResponse.visibleCharacters;

        // When the current scene is not found, the envelope's list is kept unfiltered.
        if (scene != null)
        {
            var castIds = CastIds(quest, scene, runtimeState);
            visibleIds = visibleIds.FindAll(castIds.Contains);
        }

        var newcomers = NewcomerIds(envResponse);
        // When the turn moves elsewhere, newcomers belong to the destination. They are dropped
        // from here and not pinned in this scene.
        if (newcomers != null && Moves(envResponse, runtimeState))
        {
            visibleIds = visibleIds.FindAll(id => !newcomers.Contains(id));
            newcomers = null;
        }

        return runtimeState.WithPinnedCast(visibleIds, envResponse.killedCharacters, newcomers);
    }

    /// <summary>
    /// Who arrives with the players at the destination — the envelope's
    /// visible characters that belong to the destination's cast or are
    /// newcomers; without visible characters, the newcomers alone.
    /// Null lets the destination's authored cast stand.
    /// </summary>
    public static List<string> ArrivalCast(EnvironmentAIResponse envResponse,
        QuestData quest,
        SceneRuntimeState runtimeState,
        string destinationId)
    {
        if (runtimeState == null) return null;

        // No newcomers is treated as an empty list, so the membership tests below never see null.
        var newcomers = NewcomerIds(envResponse) ?? new List<string>();

        List<string> cast;
        if (envResponse.visibleCharacters == null)
        {
            cast = newcomers;
        }
        else
        {
            var there = CastIds(quest, QuestManager.FindScene(quest, runtimeState, destinationId), runtimeState);
            // Empty ids are dropped and repeats collapse, keeping first order. Visible [a, b, a,
            // ""] with destination cast {a} and newcomer c gives [a].
            cast = envResponse.visibleCharacters
                .Where(id => !string.IsNullOrEmpty(id) && (there.Contains(id) || newcomers.Contains(id)))
                .Distinct()
                .ToList();
        }

        // An empty result becomes null, so the destination's authored cast stands instead of an
        // empty room.
        return cast.Count > 0 ? cast : null;
    }

    /// <summary>
    /// Whether the turn moves to a scene other than the current one.
    /// </summary>
    private static bool Moves(EnvironmentAIResponse envResponse, SceneRuntimeState runtimeState)
    {
        var transition = MoveTarget(envResponse);
        // A null target means no move. A target equal to the current scene id (ordinal) is not a
        // move either.
        return transition != null
            && !string.Equals(transition, runtimeState?.CurrentSceneId, System.StringComparison.Ordinal);
    }

    private static HashSet<string> CastIds(QuestData quest, QuestScene scene, SceneRuntimeState runtimeState)
    {
        // Null cast entries are skipped, and duplicate ids collapse in the set.
        return new HashSet<string>(
            QuestCastBuilder.EnumerateSceneCast(quest, scene, runtimeState)
                .Where(character => character != null)
                .Select(character => character.Id));
    }

    public static List<string> NewcomerIds(EnvironmentAIResponse envResponse)
    {
        var ids = envResponse.newCharacters?
            .Select(newcomer => SceneRuntimeState.ArrivalId(newcomer?.id))
            .Where(id => id != null)
            .ToList();
        // Null and empty both come back as null, so callers test only for null.
        return ids is { Count: > 0 } ? ids : null;
    }

    private static List<string> NamedIds(List<string> ids)
    {
        if (ids == null) return null;
        var named = ids.FindAll(id => !string.IsNullOrEmpty(id));
        return named.Count > 0 ? named : null;
    }

    private static SkillCheck ResolveSkillCheck(EnvironmentAIResponse envResponse,
        QuestData quest,
        SceneRuntimeState runtimeState)
    {
        // An authored check is searched only in the current scene, and the first object check with
        // a matching id wins. If none matches, a warning is logged and the ad-hoc check, if any,
        // is used.
        if (!string.IsNullOrEmpty(envResponse.skillCheckId) && quest != null && quest.HasScenes)
        {
            var scene = quest.GetScene(runtimeState?.CurrentSceneId);
            if (scene?.Objects != null)
            {
                foreach (var obj in scene.Objects)
                {
                    if (obj.SkillChecks == null) continue;
                    foreach (var check in obj.SkillChecks)
                    {
                        if (check.Id != envResponse.skillCheckId) continue;
                        // Mark the authored check as attempted.
                        runtimeState?.MarkSkillCheckAttempted(check.Id);
                        UnityEngine.Debug.Log($"[TurnResolver] Pre-defined check: {check.Id} ({check.Skill} DC {check.DifficultyClass})");
                        return new SkillCheck
                        {
                            skill = check.Skill,
                            difficultyClass = check.DifficultyClass
                        };
                    }
                }
            }
            UnityEngine.Debug.LogWarning($"[TurnResolver] Pre-defined skill check '{envResponse.skillCheckId}' not found in scene");
        }

        // Reached only when no authored check matched or none was named.
        if (envResponse.adHocSkillCheck != null)
        {
            UnityEngine.Debug.Log($"[TurnResolver] Ad-hoc check: {envResponse.adHocSkillCheck.skill} DC {envResponse.adHocSkillCheck.difficultyClass}");
            return envResponse.adHocSkillCheck;
        }

        return null;
    }

    /// <summary>
    /// The resolved outcome of one turn.
    /// </summary>
    public struct TurnResult
    {
        public SkillCheck PendingSkillCheck;
        public string SceneTransitionId;              // envelope's sceneTransition, or null
        public EnvironmentNewPlaceDTO NewPlace;
        public List<string> NewcomerIds;
        public List<string> ArrivalCast;              // who stands in the destination, or null for its authored cast
        public int? ArrivalLine;
        public List<string> VisibleCharacters;        // who else is here, or null
        public string SceneId;                        // envelope's sceneId, or null
        public bool ShouldEndQuest;
        public bool QuestSuccess;
        public bool NarratorFlaggedSkillCheck;
        public bool HasEnvironmentResponse;
        public List<EnvironmentPartyAdditionDTO> CompanionsToRecruit;
        public List<string> CompanionsToDismiss;
        public List<EnvironmentCharacterEmotionDTO> CharacterEmotions;
        public List<string> KilledCharacters;
        public List<string> RevivedCharacters;
    }
}
