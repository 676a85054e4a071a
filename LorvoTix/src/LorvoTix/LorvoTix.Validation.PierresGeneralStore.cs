using StardewValley;

namespace LorvoTix;

public sealed partial class ValidationApi
{
    /// <summary>Pierre's shop: the Wednesday door patch, the 9:00 door, the counter closed exactly when Pierre is away, and his Sunday schedule.</summary>
    private void ValidatePierresGeneralStore()
    {
        GameLocation town = Game1.getLocationFromName("Town");
        GameLocation seedShop = Game1.getLocationFromName("SeedShop");
        this.Gameplay["PierreWednesdayDoorPatch"] = this.PierreStoreHours.HasOwnedPatch;
        this.Gameplay["PierreNineAmSeedShopDoor"] = HasNineAmSeedShopDoor(town);
        // Passes both ways: the counter must refuse service while Pierre is absent from the shop,
        // and must open normally while he is inside.
        this.Gameplay["PierreCounterClosedWhenAway"] = IsPierresCounterClosed(seedShop) == !seedShop.characters.Any(npc => npc.Name == "Pierre");
        // The indexer throws if Pierre's schedule has no "Sun" entry. A missing Sunday schedule
        // fails the whole Setup rather than just this check.
        this.Gameplay["PierreSundaySeedShopStop"] = HasSeedShopStopDuringSundayAwayHours(Game1.content.Load<Dictionary<string, string>>("Characters/schedules/Pierre")["Sun"]);
    }
}
