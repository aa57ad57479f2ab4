using System.Collections.Generic;

// The state of the page's answer reveal: which cards have landed, in board
// order, and which one is being read.
public sealed class VotingRevealLedger
{
    private readonly List<Answer> shown = new List<Answer>();

    public string ReadingId { get; private set; }

    public IReadOnlyList<Answer> Shown => shown;

    public HashSet<string> RevealedIds()
    {
        HashSet<string> ids = new HashSet<string>();
        foreach (Answer answer in shown)
        {
            ids.Add(answer.Id);
        }
        return ids;
    }

    public bool IsShown(string answerId) => SlotOf(answerId) >= 0;

    // Lands a card: appended in reveal order, and marked as being read.
    public int Reveal(Answer answer)
    {
        shown.Add(answer);
        ReadingId = answer.Id;
        return shown.Count - 1;
    }

    // Clears the reading mark only if this card still holds it: a later card
    // may have taken the reading while this one's completion was unwinding.
    public void DoneReading(string answerId)
    {
        if (ReadingId == answerId)
        {
            ReadingId = null;
        }
    }

    /// <summary>
    /// Returns the slot removed, or -1 when the card is not shown.
    /// </summary>
    public int Remove(string answerId)
    {
        int index = SlotOf(answerId);
        if (index < 0)
        {
            return -1;
        }
        shown.RemoveAt(index);
        DoneReading(answerId);
        return index;
    }

    public void Reset()
    {
        shown.Clear();
        ReadingId = null;
    }

    private int SlotOf(string answerId) => shown.FindIndex(answer => answer.Id == answerId);
}
