using System;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// Which layer supplied a stage choreography action.
    /// </summary>
    public enum VoteCombatChoreographySource
    {
        CharacterPick = 0,
        CardDefault = 1,
        CardAction = 2,
        KindDefault = 3
    }

    /// <summary>
    /// Resolved stage choreography for one card action.
    /// </summary>
    public sealed class VoteCombatChoreographyChoice
    {
        /// <summary>
        /// ActionId and DefaultResponse are stored as given; only Resolve guarantees that exactly
        /// one of them is set.
        /// </summary>
        public VoteCombatChoreographyChoice(VoteCombatChoreographySource source, string actionId, string defaultResponse)
        {
            Source = source;
            ActionId = actionId;
            DefaultResponse = defaultResponse;
        }

        public VoteCombatChoreographySource Source { get; }

        /// <summary>
        /// Local <c>SpineAction.ActionID</c>. Null only for <see cref="VoteCombatChoreographySource.KindDefault"/>.
        /// </summary>
        public string ActionId { get; }

        /// <summary>
        /// Local <c>SpineDefaultResponse</c> id for kind-default fallback.
        /// </summary>
        public string DefaultResponse { get; }

        public bool IsKindDefault => Source == VoteCombatChoreographySource.KindDefault;

        /// <summary>
        /// This prints the action id when one was picked, or the default response for a
        /// kind-default choice.
        /// </summary>
        public override string ToString() => ActionId ?? DefaultResponse;
    }

    /// <summary>
    /// Pure choreography choice for one vote-combat card performance.
    /// Precedence is <c>characterPick → cardDefault → cardActionId →</c> kind neutral/default. A supplied action that the
    /// choreography check rejects falls through to the next layer, not directly to kind-default.
    /// Card metadata stays catalog-only; this decides only the local <c>SpineAction</c> / <c>SpineDefaultResponse</c> payload.
    /// </summary>
    public static class VoteCombatChoreographyResolver
    {
        /// <summary>
        /// Neutral Spine action used when an attack card supplies no playable action id.
        /// </summary>
        public const string AttackDefaultResponse = "action.attack.default";

        /// <summary>
        /// Neutral Spine action used when a support/other card kind supplies no action id or default response.
        /// </summary>
        public const string SupportDefaultResponse = "action.buff.default";

        /// <summary>
        /// A layer counts only when it is non-empty and hasChoreography accepts it. With a null
        /// hasChoreography every layer is rejected and the result is always kind-default. A
        /// rejected layer hands over to the next layer in order.
        /// </summary>
        public static VoteCombatChoreographyChoice Resolve(
            string characterPick,
            string cardDefault,
            string cardActionId,
            CardKind kind,
            Func<string, bool> hasChoreography)
        {
            // The empty check runs first, so hasChoreography is never called with a null or empty
            // id.
            bool Plays(string actionId) => hasChoreography != null && !string.IsNullOrEmpty(actionId) && hasChoreography(actionId);
            if (Plays(characterPick))
                return new VoteCombatChoreographyChoice(VoteCombatChoreographySource.CharacterPick, characterPick, null);
            if (Plays(cardDefault))
                return new VoteCombatChoreographyChoice(VoteCombatChoreographySource.CardDefault, cardDefault, null);
            if (Plays(cardActionId))
                return new VoteCombatChoreographyChoice(VoteCombatChoreographySource.CardAction, cardActionId, null);
            return new VoteCombatChoreographyChoice(
                VoteCombatChoreographySource.KindDefault,
                null,
                DefaultResponseFor(kind));
        }

        /// <summary>
        /// Only Attack maps to the attack response; every other kind, including any added later,
        /// gets the support response.
        /// </summary>
        public static string DefaultResponseFor(CardKind kind) =>
            kind == CardKind.Attack ? AttackDefaultResponse : SupportDefaultResponse;
    }
}
