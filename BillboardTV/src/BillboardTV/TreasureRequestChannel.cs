namespace BillboardTV;

// Farmhand side: numbers its requests and accepts each answer to them once, from its own session.
internal sealed class TreasureRequestChannel
{
    private readonly HashSet<long> Unanswered = new();
    private long Sequence, Revision;

    public string Session { get; } = Guid.NewGuid().ToString("N");

    public long Next()
    {
        Unanswered.Add(++Sequence);
        return Sequence;
    }

    public bool Accept(string session, long sequence, long revision, out bool updateSnapshot)
    {
        updateSnapshot = false;
        // Remove both checks and consumes the sequence, so a second answer to the same request is
        // refused.
        if (session != Session || !Unanswered.Remove(sequence)) return false;
        // A late answer is still accepted, but only a higher revision replaces the snapshot.
        updateSnapshot = revision > Revision;
        if (updateSnapshot) Revision = revision;
        return true;
    }
}

// Host side, per farmhand: refuses replayed or stale sequences and earlier sessions, and hands out rising revisions.
internal sealed class TreasureRequestWindow
{
    private readonly HashSet<string> Retired = new();
    private string Session;
    private long Sequence, Revision;

    public bool Accept(string session, long sequence, out long revision)
    {
        revision = 0;
        if (session != Session)
        {
            // A session once replaced is never accepted again, even if it comes back.
            if (Retired.Contains(session)) return false;
            if (Session is not null) Retired.Add(Session);
            (Session, Sequence) = (session, 0);
        }
        // Sequences must strictly rise within a session, so replays and reordered older requests
        // fail.
        if (sequence <= Sequence) return false;
        Sequence = sequence;
        revision = ++Revision;
        return true;
    }
}
