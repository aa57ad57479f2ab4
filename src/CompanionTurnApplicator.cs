using Syretec;

/// <summary>
/// Applies the AI-driven party changes of a turn to the live game: recruits each party addition and
/// dismisses each party removal.
/// </summary>
public static class CompanionTurnApplicator
{
    public static void ApplyAICompanionChanges(GameManager gameManager, TurnResolver.TurnResult turnResult, string logSource)
    {
        if (gameManager == null)
        {
            return;
        }

        // Recruit entries with no id are skipped; each recruit result is logged with the given log
        // source.
        if (turnResult.CompanionsToRecruit != null)
        {
            foreach (var addition in turnResult.CompanionsToRecruit)
            {
                if (addition != null && !string.IsNullOrEmpty(addition.id))
                {
                    var recruitment = Recruit(gameManager, gameManager.QuestManager, addition);
                    UnityEngine.Debug.Log($"[{logSource}] AI party addition '{addition.id}' ({addition.characterId}): {recruitment}");
                }
            }
        }

        if (turnResult.CompanionsToDismiss != null && gameManager.CompanionParty != null)
        {
            foreach (var companionId in turnResult.CompanionsToDismiss)
            {
                if (!string.IsNullOrEmpty(companionId))
                {
                    // Dismissal expects the synthetic entity id built from the AI companion id,
                    // not the raw id.
                    var dismissed = gameManager.CompanionParty.Dismiss(CompanionPartyManager.SyntheticId(companionId));
                    UnityEngine.Debug.Log($"[{logSource}] AI party removal '{companionId}': {(dismissed != null ? "dismissed" : "not a companion")}");
                }
            }
        }
    }

    /// <summary>
    /// Recruits a party addition: an addition matching a quest character recruits that character; otherwise it
    /// recruits from the combatant catalog under its display name.
    /// </summary>
    internal static CompanionRecruitResult Recruit(ICompanionRecruiter recruiter, QuestManager quests, Syretec.EnvironmentPartyAdditionDTO addition)
    {
        // Without a quest manager, every addition is treated as a newcomer from the catalog.
        var npc = quests?.FindQuestCharacterById(addition.id);
        CombatantModel model;
        if (npc == null)
        {
            // The catalog id is resolved from the AI's characterId and id; the display name falls
            // back to the localized label when it is blank.
            return recruiter.TryRecruitCompanion(addition.id, CombatantCatalog.GetCharacterIdForCombatant(NewcomerRig.CatalogIdFor(addition.characterId, addition.id, null)), DisplayName(addition.name), out model);
        }

        return recruiter.TryRecruitCompanion(npc, out model);
    }

    /// <summary>
    /// The AI-provided display name when present; otherwise the localized unnamed-companion label.
    /// </summary>
    internal static string DisplayName(string aiName) =>
        string.IsNullOrWhiteSpace(aiName) ? Localization.T("companions.unnamed") : aiName;
}
