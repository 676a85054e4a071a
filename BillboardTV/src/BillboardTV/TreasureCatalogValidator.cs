namespace BillboardTV;

// Checks the catalog for what TreasureHuntManager and TreasureEconomy rely on; one message per broken rule.
public static class TreasureCatalogValidator
{
    private static readonly string[] Kinds = ["Open", "Interior", "Landmark", "Maze", "Bush", "Npc", "Plant", "Timed"];
    private static readonly string[] TimedActions = ["Water", "FishCast", "Bush", "Enter", "Sit"];
    private static readonly string[] PlantSeasons = ["spring", "summer", "fall"];

    public static IReadOnlyList<string> Validate(TreasureCatalog catalog)
    {
        var errors = new List<string>();
        // A null catalog or an empty list yields this single message and no per-target checks.
        if (catalog?.Targets is not { Count: > 0 } targets)
            return ["The catalog has no targets."];
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (TreasureTarget target in targets)
        {
            string id = target.Id;
            // The closure reads id when it reports, so after a missing id the later messages use
            // "?".
            void Check(bool ok, string rule) { if (!ok) errors.Add($"{id}: {rule}."); }
            if (string.IsNullOrWhiteSpace(id)) { errors.Add("A target has no id."); id = "?"; }
            else Check(ids.Add(id), "the id is used twice");
            Check(Kinds.Contains(target.Kind), $"unknown kind '{target.Kind}'");
            Check(!string.IsNullOrWhiteSpace(target.Clue), "no clue");
            // Npc and Plant targets aren't tied to a named location.
            if (target.Kind is not ("Npc" or "Plant"))
                Check(!string.IsNullOrWhiteSpace(target.Location), "no location");
            // A timed bush uses X,Y as the bush tile.
            if (target.Kind is "Open" or "Interior" or "Landmark" or "Maze" or "Bush" || target is { Kind: "Timed", Action: "Bush" })
                Check(target.X >= 0 && target.Y >= 0 && target.Radius >= 0, "the tile or radius is negative");
            if (target.Kind == "Maze")
            {
                // A null MazeSteps fails here; the next check lets null through, so it is reported
                // once.
                Check(target.MazeSteps?.Count is >= 2 and <= 5, "a maze needs 2-5 steps");
                Check(target.MazeSteps?.All(step => !string.IsNullOrWhiteSpace(step?.Clue)) != false, "a maze step has no clue");
            }
            if (target.Kind == "Npc")
                Check(!string.IsNullOrWhiteSpace(target.Npc), "no npc name");
            if (target.Kind == "Plant")
            {
                Check(target.Count >= 1, "the seed count must be at least 1");
                Check(PlantSeasons.All(season => target.Seeds?.GetValueOrDefault(season) is { } seed
                    && !string.IsNullOrWhiteSpace(seed.Id) && !string.IsNullOrWhiteSpace(seed.Name)), "needs a seed id and name for spring, summer and fall");
            }
            if (target.Kind == "Timed")
            {
                Check(TimedActions.Contains(target.Action), $"unknown timed action '{target.Action}'");
                // Game clock values, e.g. 900 to 1300; 2600 is the latest clock value the range
                // accepts.
                Check(target.StartTime >= 600 && target.StartTime < target.EndTime && target.EndTime <= 2600, "the time window must lie in 600-2600 and start before it ends");
                if (target.Action is "FishCast" or "Sit")
                    Check(target.MinX <= target.MaxX && target.MinY <= target.MaxY, "the bounds are empty");
                // OnTimeChanged times sitting only for T005, so another Sit target could never
                // complete.
                if (target.Action == "Sit")
                    Check(target.Id == "T005", "only target T005 is checked for sitting");
            }
        }
        return errors;
    }
}
