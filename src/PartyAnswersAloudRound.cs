/*
 * Runs a spoken-answer round. It shows the question, starts the game's answer round, and waits for
 * the answers or for the round to end. Each party member then says their answer aloud in board
 * order through PartySpeechSequence. Once shown, the prompt is hidden on every exit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Syretec.Dungeon;
using UnityEngine;
using ReadingPrompt = Syretec.ReadingPrompt;

public static class PartyAnswersAloudRound
{
    public static IEnumerator Play(GridExplorationContext context, string prompt, string askerName,
        Func<bool> stillHere)
    {
        var round = context?.Game?.GridAnswerRound;
        if (round == null)
        {
            yield break;
        }

        var ui = context.UIManager;
        ui?.ShowPrompt(prompt, true, null, Syretec.ReadingPrompt.PromptHeightPolicy.Compact,
            askerName, SoundEffectDungeon.TextLoop.ToSoundEffectKey());

        List<Answer> collected = null;
        if (!round.StartCollectRound(context.Game, prompt, answers => collected = answers))
        {
            context.UIManager?.HidePrompt();
            yield break;
        }

        // The wait ends either when the callback hands over a list or when the round stops without
        // one. In the second case collected stays null and the method returns.
        yield return new WaitUntil(() => collected != null || !round.IsActive);
        context.UIManager?.HidePrompt();
        // A null stillHere counts as still present, because the null-conditional yields null
        // rather than false.
        if (collected == null || stillHere?.Invoke() == false)
        {
            yield break;
        }

        var logic = context.GridManager?.Logic;
        bool IsInParty(string playerId) => context.Game.Players?.ContainsKey(playerId) ?? false;
        (int, int)? CellOf(string playerId)
        {
            var position = logic?.GetPlayerPosition(playerId);
            return position.HasValue ? ((int, int)?)(position.Value.Item1, position.Value.Item2) : null;
        }

        yield return PartySpeechSequence.Play(context, Tellings(collected, IsInParty, CellOf));
    }

    // First answer per party member, ordered by board cell; off-board members sort last.
    internal static List<(string playerId, string line)> Tellings(
        IEnumerable<Answer> answers,
        Func<string, bool> isInParty,
        Func<string, (int x, int y)?> cellOf)
    {
        return GridAnswerRoundCoordinator.FirstAnswerPerPartyMember(answers, isInParty)
            .Select(answer => (answer.PlayerId, GridChatController.Sanitize(answer.Content, 200)))
            .OrderBy(telling => cellOf(telling.PlayerId) is var cell && cell.HasValue ? cell.Value.x : int.MaxValue)
            .ThenBy(telling => cellOf(telling.PlayerId) is var cell && cell.HasValue ? cell.Value.y : int.MaxValue)
            .ToList();
    }
}
