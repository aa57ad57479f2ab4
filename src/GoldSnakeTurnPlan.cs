using Syretec;
using UnityEngine;

/// <summary>
/// Encounter-level controller state for the serpent's Stage-1: turn bookkeeping, intent RNG and
/// regurgitation responsibility.
///
/// Bookkeeping fields:
///   turnIndex, tailSwipeLockedForNextTurn, moltenVenomCooldown, tailSwipeCooldown.
/// Cooldowns are in encounter turns (this encounter has no fast-turn token).
/// </summary>
public class GoldSnakeTurnPlan
{
    private int turnIndex;

    public int TurnIndex => turnIndex;

    // Molten Venom goes on cooldown after use (3-turn cadence). Lifts
    // automatically as each new turn begins.
    private int moltenVenomCooldown = 2;
    public bool MoltenVenomReady => moltenVenomCooldown <= 0;

    /// <summary>Cooldown = turns before this ability may be chosen again.</summary>
    public const int MoltenVenomCooldownTurns = 3;

    // Scripted snake attack weights: Tail Swipe 60 out of 110 for the next-turn plan; Molten Venom 30
    // against Bite 20 for the regular attack draw.
    internal const int TailSwipeChanceWeight = 60;
    internal const int MoltenVenomChanceWeight = 30;
    internal const int BiteChanceWeight = 20;

    // Tail Swipe seeded 3 turns into combat; decrements then rolls again.
    private int tailSwipeCooldown = 3;

    // True once a turn's roll gave Tail Swipe, held until that turn's MoveSkills resolve.
    private bool tailSwipeLockedForNextTurn;

    public bool TailSwipeLockedForNextTurn => tailSwipeLockedForNextTurn;

    public const int TailSwipeCooldownTurns = 3;

    /// <summary>
    /// Call once at the START of the snake's turn. Advances the turn index, lifts cooldowns that
    /// were already satisfied last turn, and returns whether this turn should be a Tail Swipe.
    /// </summary>
    public bool BeginTurn()
    {
        turnIndex += 1;

        // Lift cooldowns that were already satisfied last turn.
        if (tailSwipeCooldown > 0) tailSwipeCooldown -= 1;
        // Molten Venom starts at 2, so after the first two BeginTurn calls it reaches 0 and is
        // ready on turn 2.
        if (moltenVenomCooldown > 0) moltenVenomCooldown -= 1;

        // The lock is read once and cleared, so a planned Tail Swipe is consumed by exactly one
        // BeginTurn.
        bool locked = tailSwipeLockedForNextTurn;
        tailSwipeLockedForNextTurn = false;
        return locked;
    }

    /// <summary>Call when the scripted Tail Swipe discrete move succeeds. Starts its encounter-turn
    /// cooldown immediately (must not stay spamable across turns when tile placement/seat lock sync is delayed).</summary>
    public void NoteTailSwipeFired()
    {
        tailSwipeCooldown = TailSwipeCooldownTurns;
    }

    /// <summary>Call when Molten Venom fires. Starts its encounter-turn cooldown.</summary>
    public void NoteMoltenVenomFired()
    {
        moltenVenomCooldown = MoltenVenomCooldownTurns;
    }

    /// <summary>
    /// Call near the END of the snake's turn (after its discrete moves resolve). Rolls next turn's
    /// intent so the Tail Swipe highlight can show before the player reacts. Returns whether next
    /// turn is planned as a Tail Swipe. A non-null <paramref name="roll"/> replaces <c>Random.Range(0, 110)</c>.
    /// </summary>
    public bool PlanNextTurn(int? roll = null)
    {
        // Plan from the cooldown that will be ready next turn: Tail Swipe gets its own roll.
        tailSwipeLockedForNextTurn = ShouldPlanTailSwipe(tailSwipeCooldown <= 1, roll);
        return tailSwipeLockedForNextTurn;
    }

    /// <summary>Pure Tail-Swipe plan decision (headless-testable). <paramref name="roll"/> replaces <c>Random.Range(0, 110)</c> (for tests).</summary>
    internal static bool ShouldPlanTailSwipe(bool readyNextTurn, int? roll = null)
    {
        if (!readyNextTurn) return false;
        // The roll range is the sum of all three weights, 0..109, so a roll under 60 plans Tail
        // Swipe: about 60 in 110, about 55%.
        int result = roll ?? Random.Range(0, TailSwipeChanceWeight + BiteChanceWeight + MoltenVenomChanceWeight);
        return result < TailSwipeChanceWeight;
    }

    /// <summary>
    /// Picks the snake's scripted attack for a non-forced, non-tail-swipe turn:
    /// "Swallow" when a valid unswallowed target is available; otherwise a
    /// 30-vs-20 draw between Molten Venom (when off cooldown AND in range)
    /// and Bite (when in range); null when neither automatic attack is available, in
    /// which case the snake should hold this turn (no attack).
    /// </summary>
    public string ChooseAttack(bool canSwallow, bool moltenVenomInRange, bool biteInRange, int? roll = null)
    {
        return ChooseActionId(canSwallow, MoltenVenomReady, moltenVenomInRange, biteInRange, roll);
    }

    /// <summary>Pure variant for unit tests — see <see cref="ChooseAttack"/>.</summary>
    internal static string ChooseActionId(bool canSwallow, bool moltenVenomReady, bool moltenVenomInRange, bool biteInRange, int? roll = null)
    {
        // Swallow takes priority over every weighted draw and does not check Molten Venom's
        // cooldown.
        if (canSwallow) return "Swallow";

        int moltenWeight = (moltenVenomReady && moltenVenomInRange) ? MoltenVenomChanceWeight : 0;
        int biteWeight = biteInRange ? BiteChanceWeight : 0;
        int total = moltenWeight + biteWeight;
        // When neither attack is in range, or Molten Venom is on cooldown and Bite is out of
        // range, there is no attack.
        if (total <= 0) return null; // neither attack available — holds this turn

        int result = roll ?? Random.Range(0, total);
        // Clamping keeps an out-of-range injected roll inside 0..total-1. With both attacks
        // available, rolls 0..29 give Molten Venom and 30..49 give Bite.
        if (result < 0) result = 0;
        if (result >= total) result = total - 1;
        return result < moltenWeight ? "MoltenVenom" : "Bite";
    }

    /// <summary>Clears the planned tail-swipe for next turn.</summary>
    public void ClearTailSwipeLock() => tailSwipeLockedForNextTurn = false;

    public string SwallowedPlayerId { get; private set; }
    public string LastRegurgitatedPlayerId { get; private set; }
    private int swallowedOnTurn;

    /// <summary>
    /// Call after the snake's discrete moves complete. If it swallowed someone this turn, hold them
    /// until next turn so regurgitation reads as a deliberate beat, not an instant re-vomit.
    /// </summary>
    public void NoteSwallowed(string playerId)
    {
        SwallowedPlayerId = playerId;
        swallowedOnTurn = turnIndex;
    }

    /// <summary>True only once the swallow turn is over and the swallowed player must be released.</summary>
    public bool ShouldRegurgitate => SwallowedPlayerId != null && swallowedOnTurn < turnIndex;

    /// <summary>
    /// Releases the swallowed player and returns their id. Caller is responsible for moving them
    /// to a legal empty tile.
    /// </summary>
    public string ReleaseSwallowed()
    {
        var released = SwallowedPlayerId;
        if (released == null) return null;
        SwallowedPlayerId = null;
        // Resetting the turn keeps ShouldRegurgitate false until NoteSwallowed runs again.
        swallowedOnTurn = 0;
        // LastRegurgitatedPlayerId is kept after release, so callers can still refer to the
        // released player.
        LastRegurgitatedPlayerId = released;
        return released;
    }

    /// <summary>
    /// The snake's slither this turn: base movement budget (speed-derived) modified by status effects.
    /// Call this instead of computing a raw budget so status modifiers are never bypassed.
    /// </summary>
    public static int SlitherBudget(CombatantModel model, int speed)
    {
        int baseBudget = GridCombatStatusRules.BaseMovementBudget(speed);
        // The base budget goes through the status rules so that movement modifiers always apply.
        return GridCombatStatusRules.MovementBudget(model, baseBudget, 0);
    }
}
