namespace BillboardTV;

public enum TreasureRewardTier { Common, Uncommon, Fine, Valuable, Exceptional, Prized, Jackpot }

/// <summary>
/// Gold above zero takes precedence over ItemId when granted.
/// </summary>
public sealed record TreasureReward(TreasureRewardTier Tier, string ItemId, int Count, int Gold, int Value, string Text, string Season)
{
    // A reward without a season is offered all year.
    public bool IsAvailableIn(string season) => string.IsNullOrEmpty(Season) || Season.Equals(season, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Stored as JSON in the player's modData until claimed or acknowledged; ClaimId survives a resumed
/// spin.
/// </summary>
internal sealed record TreasureSpinReservation(string RequestId, TreasureReward Reward)
{
    public string ClaimId { get; init; } = "";
}

public sealed record TreasurePlayerIdentity(long Id, string Name);
