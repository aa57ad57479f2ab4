namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// The display text vote-combat cards and boards are written in. Production reads the
    /// localization tables (<see cref="LocalizationVoteCombatText"/>).
    /// </summary>
    public interface IVoteCombatText
    {
        /// <summary>The raw template behind a UI key, placeholders unfilled.</summary>
        string Template(string uiKey);

        /// <summary>The UI key's text with its placeholders filled.</summary>
        string Format(string uiKey, params (string Key, object Value)[] parameters);

        string CardName(string cardDefId);

        string CardText(string cardDefId);

        string StatName(CharacterStat stat);

        string StatusName(string statusName);

        string CharacterName(string characterId);

        string ActionName(string actionId);
    }
}
