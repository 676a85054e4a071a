namespace BillboardTV;

public sealed class TreasureHuntState
{
    public int Schema { get; set; } = 2;
    public int Day { get; set; }
    public List<string> TargetIds { get; set; } = new();
    public int Step { get; set; }
    public int PlantProgress { get; set; }
    public int SittingSince { get; set; }
    /// <summary>
    /// -1 means the maze's starting note hasn't been picked up yet.
    /// </summary>
    public int MazeStep { get; set; } = -1;
    /// <summary>
    /// Null once every target is done; Step then equals the target count.
    /// </summary>
    public string? CurrentTargetId => Step < TargetIds.Count ? TargetIds[Step] : null;
    public bool IsComplete => Step >= TargetIds.Count;
}
