/// <summary>
/// A character added to the cast by an interaction while the story plays. Pure data.
/// </summary>
public sealed class RuntimeCastMember {
    /// <summary>
    /// HomeSceneId and Pinned change during play through internal setters; Character and
    /// FollowsParty are fixed at creation.
    /// </summary>
    public RuntimeCastMember(QuestCharacter character, string homeSceneId, bool followsParty, bool pinned) {
        Character = character;
        HomeSceneId = homeSceneId;
        FollowsParty = followsParty;
        Pinned = pinned;
    }

    /// <summary>The character this member plays.</summary>
    public QuestCharacter Character { get; }
    /// <summary>The scene whose cast holds the member while the party is elsewhere. Null when homeless.</summary>
    public string HomeSceneId { get; internal set; }
    public bool FollowsParty { get; }
    /// <summary>Whether the member currently holds a scene instance.</summary>
    public bool Pinned { get; internal set; }
}
