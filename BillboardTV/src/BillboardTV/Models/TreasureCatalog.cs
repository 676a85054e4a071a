namespace BillboardTV;

public sealed class TreasureCatalog
{
    public int Version { get; set; }
    public List<TreasureTarget> Targets { get; set; } = new();
}

public sealed class TreasureTarget
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Clue { get; set; } = "";
    /// <summary>
    /// "PlayerFarm" matches any Farm location by type rather than by name.
    /// </summary>
    public string Location { get; set; } = "";
    public bool IsPublicInterior { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    /// <summary>
    /// Manhattan search distance for the pickup tile; 0 checks only X,Y, and a negative value finds
    /// no tile.
    /// </summary>
    public int Radius { get; set; }
    public string Npc { get; set; } = "";
    /// <summary>
    /// Keyed by lowercase season name; a missing season formats {seed} as "seeds".
    /// </summary>
    public Dictionary<string, TreasureSeed> Seeds { get; set; } = new();
    public int Count { get; set; }
    public List<TreasureMazeStep> MazeSteps { get; set; } = new();
    public string Action { get; set; } = "";
    /// <summary>
    /// Clock values, inclusive at both ends.
    /// </summary>
    public int StartTime { get; set; }
    public int EndTime { get; set; }
    /// <summary>
    /// Inclusive tile bounds, read only by FishCast and Sit.
    /// </summary>
    public int MinX { get; set; }
    public int MaxX { get; set; }
    public int MinY { get; set; }
    public int MaxY { get; set; }

    // {seed} and {count} in the clue name the season's seed and how many to plant.
    public string FormatClue(string season)
        => Clue.Replace("{seed}", Seeds.GetValueOrDefault(season)?.Name ?? "seeds").Replace("{count}", Count.ToString());
}

public sealed class TreasureSeed
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class TreasureMazeStep
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Radius { get; set; }
    public string Clue { get; set; } = "";
}
