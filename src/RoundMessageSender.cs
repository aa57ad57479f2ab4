/// <summary>
/// Serializable tag for who sent a round message: AI, player or combat.
/// </summary>
[System.Serializable]
public enum RoundMessageSender
{
    AI,
    Player,
    Combat
}
