using System.Collections.Generic;
using Syretec;
using Syretec.Dungeon;

/// Lost Scholar (Library room): buys books offered to him for gold. Library
/// shelf books pay a premium.
public class LabyrinthLostScholarNpc : IStationedNpc
{
    public const string ObjectId = "npc_npc_lost_scholar";
    public const string DialogueId = "labyrinth_scholar_dialogue";
    public const string NameKey = "dialogues.labyrinth.scholar.name";
    public const string GiveChoiceId = "give";
    public const int GoldPerBook = 1;
    public const int GoldPerRareBook = 5;

    // Flat-text reaction lines: on a bought book and on refusing a non-book item.
    public const string ReactionDialogueId = "labyrinth_scholar_dialogue_reaction";
    const string BoughtLineKey = "dialogues.labyrinth.scholar.bought";
    const string BoughtRareLineKey = "dialogues.labyrinth.scholar.boughtRare";
    const string RefuseLineKey = "dialogues.labyrinth.scholar.refuse";

    // Library shelf books — these pay the premium.
    static readonly HashSet<string> LibraryBooks = new(
        LibraryRoomBehavior.ShelfBooks, System.StringComparer.Ordinal);

    GridExplorationContext ctx;
    GridPileCoordinator subscribedPileCoordinator;

    public string StationedObjectId => ObjectId;

    public static bool IsLibraryBook(string itemId)
    {
        return !string.IsNullOrEmpty(itemId) && LibraryBooks.Contains(itemId);
    }

    /// A "book" — the catalog book flag is the source of truth.
    public static bool IsBook(string itemId)
    {
        // Items unknown to the catalog, and null ids, count as not a book.
        return ItemCatalog.Get(itemId)?.book ?? false;
    }

    /// Purchase payout per accepted book: normal 1g, Library shelf book 5g.
    public static int GoldForOne(string itemId)
    {
        // For example, 3 shelf books pay 15 gold, while 3 ordinary books pay 3.
        return IsLibraryBook(itemId) ? GoldPerRareBook : GoldPerBook;
    }

    public void OnRoomEnter(GridExplorationContext context)
    {
        ctx = context;
        // The coordinator is kept so exit unsubscribes from the same instance even if the context
        // has changed.
        subscribedPileCoordinator = context?.PileCoordinator;
        if (subscribedPileCoordinator != null)
            subscribedPileCoordinator.OnItemGivenToObject += HandleItemGiven;
    }

    public void OnRoomExit(GridExplorationContext context)
    {
        if (subscribedPileCoordinator != null)
        {
            subscribedPileCoordinator.OnItemGivenToObject -= HandleItemGiven;
            subscribedPileCoordinator = null;
        }
        ctx = null;
    }

    // Only books are accepted; refusals speak a line.
    public bool AcceptsOffer(string playerId, string objectId, string itemId, int qty)
    {
        // Offers to other objects are declined silently, with no refuse line.
        if (objectId != ObjectId) return false;
        if (!IsBook(itemId))
        {
            SpeakReaction(RefuseLineKey, playerId);
            return false;
        }
        return true;
    }

    /// Pays the giver for the given books (at least one, scaled by qty) and speaks
    /// a bought line.
    internal void HandleItemGiven(string playerId, string objectId, string itemId, int qty)
    {
        var context = ctx;
        // Ignores gives that arrive after room exit, since ctx is cleared then.
        if (context == null || objectId != ObjectId) return;

        bool rare = IsLibraryBook(itemId);

        // Quantities of zero or below are paid as one book; for example, qty 0 for a shelf book
        // pays 5 gold.
        int n = System.Math.Max(1, qty);
        int gold = GoldForOne(itemId) * n;
        // The bought line is spoken before payment, so it still plays when payment is dropped for
        // a missing resolver.
        SpeakReaction(rare ? BoughtRareLineKey : BoughtLineKey, playerId);

        EventEffectResolver effects = context.SessionControllers?.EventEffectResolver;
        if (effects == null)
        {
            UnityEngine.Debug.LogWarning($"[LabyrinthLostScholarNpc] No effect resolver — book payment dropped");
            return;
        }
        effects.ApplyEffects(new List<EventEffect>
        {
            new() { effect = EventEffectKind.GiveGold, amount = gold },
        }, sourceObjectId: ObjectId, stepperPlayerId: playerId);

        UnityEngine.Debug.Log($"[LabyrinthLostScholarNpc] {playerId} sold {n}x {itemId} for {gold}g"
            + (rare ? " (Library premium)" : ""));
    }

    void SpeakReaction(string lineKey, string playerId)
    {
        ctx?.DialogueManager?.ShowNpcReactionLine(
            ReactionDialogueId, ObjectId, NameKey, lineKey, playerId);
    }
}
