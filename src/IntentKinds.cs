/// <summary>
/// Intent kind strings shared by the host dispatch and the client writers.
/// Values are wire strings; renaming one is a migration, not a rename.
/// </summary>
public static class IntentKinds
{
    // Grid intents.
    public const string ItemUse = "itemUse";
    /// <summary>
    /// Grid intents are handled by the host's grid dispatch.
    /// </summary>
    public const string Purchase = "purchase";
    public const string Sell = "sell";
    public const string Steal = "steal";
    public const string TakeItem = "takeItem";
    public const string DropItem = "dropItem";
    public const string PlaceItem = "placeItem";
    public const string GiveItem = "giveItem";
    public const string Interact = "interact";
    public const string Improvise = "improvise";
    /// <summary>
    /// The wire value "action" differs from the member name, so search for the string when tracing
    /// it.
    /// </summary>
    public const string GridAction = "action";
    public const string Help = "help";
    public const string EndTurn = "endTurn";
    public const string Disengage = "disengage";
    public const string LeaveObject = "leaveObject";
    public const string MoveCompanion = "moveCompanion";
    public const string CompanionFollow = "companionFollow";
    public const string Hide = "hide";
    public const string Cinematic = "cinematic";

    // Lobby intents.
    public const string PlaySong = "playSong";
    /// <summary>
    /// Lobby intents, including the Gm commands and chat.
    /// </summary>
    public const string QueueSong = "queueSong";
    public const string UnqueueSong = "unqueueSong";
    public const string PlaySfx = "playSfx";
    public const string GmSetPrompt = "gmSetPrompt";
    public const string GmSetCombat = "gmSetCombat";
    public const string GmUnqueue = "gmUnqueue";
    public const string GmReorder = "gmReorder";
    public const string GmSetScene = "gmSetScene";
    public const string GmSetCharacter = "gmSetCharacter";
    public const string GmRemoveCharacter = "gmRemoveCharacter";
    public const string Chat = "chat";

    // Editor intents.
    public const string QuestEditorCommand = "questEditorCommand";
    /// <summary>
    /// Editor commands for the quest and room editors.
    /// </summary>
    public const string RoomEditorCommand = "roomEditorCommand";

    /// <summary>Audience admitted to the lobby; payload {targetId}.</summary>
    public const string AudienceAllow = "audienceAllow";

    /// <summary>Audience dismissed from the lobby; payload {targetId}.</summary>
    public const string AudienceRemove = "audienceRemove";
    /// <summary>
    /// Spawn this many AI players into the open lobby.
    /// </summary>
    public const string AddCpuPlayers = "addCpuPlayers";

    /// <summary>
    /// Any new kind needs a wire string that no other kind uses, since dispatch matches on the
    /// string.
    /// </summary>
    public const string UnlockPurchase = "unlockPurchase";
}
