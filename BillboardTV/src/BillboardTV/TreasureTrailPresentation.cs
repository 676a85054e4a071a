namespace BillboardTV;

// Texts the TV channel and the game-menu page show beside a clue.
internal static class TreasureTrailPresentation
{
    /// <summary>
    /// Step is zero-based, so step 0 shows "CLUE 1".
    /// </summary>
    public static string FormatClueNumber(int step) => $"CLUE {step + 1}";

    /// <summary>
    /// Plants count as the farm; a blank location falls back to the NPC.
    /// </summary>
    public static string GetLocationTip(TreasureTarget target)
        => "^Location: " + (target.Kind == "Plant" || target.Location == "PlayerFarm" ? "Farm"
            : string.IsNullOrWhiteSpace(target.Location) ? $"wherever {target.Npc} is" : target.Location);
}
