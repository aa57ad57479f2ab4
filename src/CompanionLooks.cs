using Syretec;

/// <summary>
/// Authored look lookup for companions placed by data; only the beggar has an entry.
/// Characters without an entry get null.
/// </summary>
public static class CompanionLooks
{
/// <summary>
/// Companions other than the beggar get null.
/// </summary>
public static AuthoredCharacterLook For(string companionId) =>
companionId == "beggar" ? LabyrinthBeggarNpc.Look() : null;
}
