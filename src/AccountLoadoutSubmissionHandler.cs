using System.Collections.Generic;
using Syretec;

/// <summary>
/// Player-session submission family: folds accountLoadout submissions into the
/// loadout cache + projection writes for every account. See SubmissionResolver.
/// </summary>
public sealed class AccountLoadoutDeps
{
    public AccountLoadouts Loadouts { get; set; }
}

public class AccountLoadoutSubmissionHandler
{
    private readonly SubmissionResolver core;
    private readonly RoomService roomService;
    internal AccountLoadoutDeps Deps { get; set; } = new AccountLoadoutDeps();

    internal AccountLoadoutSubmissionHandler(SubmissionResolver core, RoomService roomService)
    {
        this.core = core;
        this.roomService = roomService;
    }

    // Every submitted loadout is validated and cached, so it can be applied when the
    // player's character spawns.
    internal void OnAccountLoadoutSubmissions(Dictionary<string, object> submissions)
    {
        // An empty or null batch writes no projection at all.
        if (submissions == null || submissions.Count == 0)
        {
            return;
        }

        var patch = new Dictionary<string, object>();
        foreach (var entry in submissions)
        {
            var pid = entry.Key;
            if (string.IsNullOrEmpty(pid))
            {
                continue;
            }

            var parsed = AccountLoadoutParser.Parse(entry.Value);
            // Parsed values are never trusted: invalid dice styles become null and invalid items
            // are dropped before caching.
            var cleaned = new AccountLoadout(ValidDiceStyle(parsed.DiceStyle), ValidAccountItems(parsed.AccountItems));
            Deps.Loadouts?.Set(pid, cleaned);

            // Publish the dice style to the room unless the seated player already shows it.
            if (!roomService.Players.TryGetValue(pid, out var seated) || seated == null || seated.DiceStyle != cleaned.DiceStyle)
            {
                // The diceStyle may be null here, which clears the published style for an invalid
                // choice.
                patch[$"players/{pid}/diceStyle"] = cleaned.DiceStyle;
            }
        }

        // The patch is applied even when empty, for example when every seated player already shows
        // their style.
        core.ApplyProjection(patch, "accountLoadout");
    }

    // Equipped dice style is validated against the catalog: only dice styles count.
    private static string ValidDiceStyle(string itemId)
    {
        // An unknown id or a non-dice item yields null, meaning no dice style.
        return ItemCatalog.Get(itemId)?.IsDiceStyle == true ? itemId : null;
    }

    // Account items are validated too: only catalog entries still flagged accountItem
    // survive (an item that stopped qualifying after an update simply drops out).
    private static List<string> ValidAccountItems(IReadOnlyList<string> itemIds)
    {
        var valid = new List<string>();
        if (itemIds == null)
        {
            return valid;
        }
        foreach (var id in itemIds)
        {
            if (ItemCatalog.Get(id)?.accountItem == true)
            {
                valid.Add(id);
            }
        }
        return valid;
    }
}
