// Rule tests of the LorvoTix host: pan use, Skull Cavern progress and crafting recipe rewrite.
using Xunit;

namespace LorvoTix.Tests;

/// <summary>
/// Calls the static policy methods directly with literal numbers, with no console commands in
/// between.
/// </summary>
public class HostRuleTests
{
    [Fact]
    public void PanVisibleTileBounds_ClampToMapAndRefuseOffMapOrEmptyViewport()
    {
        // With 64 px tiles the bounds are computed as follows. Left is 128/64 = 2 and top is 64/64
        // = 1. Right is (128+640-1)/64 = 11 and bottom is (64+448-1)/64 = 7.
        Assert.True(PanUsePolicy.TryGetVisibleTileBounds(128, 64, 640, 448, 100, 100, out int l, out int t, out int r, out int b));
        Assert.Equal((2, 1, 11, 7), (l, t, r, b));

        // Negative offsets clamp to 0. Right (539/64 = 8) and bottom (377/64 = 5) clamp to the
        // last tile of an 8 by 5 map, which is (7,4).
        Assert.True(PanUsePolicy.TryGetVisibleTileBounds(-100, -70, 640, 448, 8, 5, out l, out t, out r, out b));
        Assert.Equal((0, 0, 7, 4), (l, t, r, b));

        // A viewport that starts at x = 6400, the map's right edge of 100 tiles, is refused with
        // left greater than right.
        Assert.False(PanUsePolicy.TryGetVisibleTileBounds(6400, 0, 640, 448, 100, 100, out l, out _, out r, out _));
        Assert.True(l > r);
        // A viewport lying wholly above the map is refused as well.
        Assert.False(PanUsePolicy.TryGetVisibleTileBounds(0, -500, 640, 448, 100, 100, out _, out _, out _, out _));

        // A zero-width viewport gives the empty bounds (0,0,-1,-1).
        Assert.False(PanUsePolicy.TryGetVisibleTileBounds(0, 0, 0, 448, 100, 100, out l, out t, out r, out b));
        Assert.Equal((0, 0, -1, -1), (l, t, r, b));
    }

    [Fact]
    public void PanCanAutoUse_NeedsHatFreePlayerSpotAndReach()
    {
        // Spot (5,5), reach 4: clicks in [192,448), standing within 256 px of the centre 320.
        Assert.True(PanUsePolicy.CanAutoUse(true, true, 5, 5, 447, 192, 320 + 256, 320, 4));
        // The first flag off refuses even when the click and the player sit right on the spot.
        Assert.False(PanUsePolicy.CanAutoUse(false, true, 5, 5, 352, 352, 352, 352, 4));
        Assert.False(PanUsePolicy.CanAutoUse(true, false, 5, 5, 352, 352, 352, 352, 4));
        // A spot at (0,0) is refused even with the click and the player on top of it.
        Assert.False(PanUsePolicy.CanAutoUse(true, true, 0, 0, 32, 32, 32, 32, 4));
        Assert.False(PanUsePolicy.CanAutoUse(true, true, 5, 5, 448, 352, 352, 352, 4));
        Assert.False(PanUsePolicy.CanAutoUse(true, true, 5, 5, 352, 191, 352, 352, 4));
        // One pixel past the 256 px standing distance is refused.
        Assert.False(PanUsePolicy.CanAutoUse(true, true, 5, 5, 352, 352, 320 + 257, 320, 4));

        // The reaching enchantment (5 tiles) widens the click square to [160,480).
        Assert.True(PanUsePolicy.CanAutoUse(true, true, 5, 5, 470, 352, 352, 352, 5));
    }

    [Fact]
    public void SkullCavernProgress_RoundsToCheckpointAndAcceptsOnlyTheSendersFloorToday()
    {
        // The checkpoint rounds down to a multiple of 5, so 14 becomes 10. A negative floor
        // becomes 0.
        Assert.Equal(10, SkullCavernElevatorManager.CheckpointForDisplayedFloor(14));
        Assert.Equal(15, SkullCavernElevatorManager.CheckpointForDisplayedFloor(15));
        Assert.Equal(0, SkullCavernElevatorManager.CheckpointForDisplayedFloor(-7));

        // Valid case: the sender is at floor 17, the request names today (3 equals 3), and it asks
        // for CheckpointForDisplayedFloor(17) = 15.
        Assert.True(SkullCavernProgressRequestPolicy.IsValid(true, true, 17, 3, 3, 15));
        Assert.False(SkullCavernProgressRequestPolicy.IsValid(false, true, 17, 3, 3, 15));
        Assert.False(SkullCavernProgressRequestPolicy.IsValid(true, false, 17, 3, 3, 15));
        // A request day (2) that differs from today (3) is refused, and on the next line floor 20
        // is refused because it isn't the sender's checkpoint of 15.
        Assert.False(SkullCavernProgressRequestPolicy.IsValid(true, true, 17, 2, 3, 15));
        Assert.False(SkullCavernProgressRequestPolicy.IsValid(true, true, 17, 3, 3, 20));
        // Floor 3 rounds to checkpoint 0, and a zero checkpoint is refused.
        Assert.False(SkullCavernProgressRequestPolicy.IsValid(true, true, 3, 3, 3, 0));
    }

    [Fact]
    public void CraftingRecipes_RewriteIngredientsKeepSuffixAndRefuseMissingOrMalformed()
    {
        // Gives every expected recipe the placeholder ingredients "1 1" and a four-field suffix
        // that ends with its own name.
        Dictionary<string, string> Recipes() => CraftingRecipePolicy.ExpectedIngredientPrefixes.Keys.ToDictionary(name => name, name => "1 1/Home/false/x/" + name);

        var recipes = Recipes();
        CraftingRecipePolicy.Apply(recipes);
        // Apply replaces only the part before the first slash and keeps "/Home/false/x/<name>".
        Assert.Equal("(BC)130 1 388 70 334 2/Home/false/x/Big Chest", recipes["Big Chest"]);
        Assert.Equal("(BC)154 1 Moss 10 709 20/Home/false/x/Deluxe Worm Bin", recipes["Deluxe Worm Bin"]);
        // The count stays at seven, so Apply adds no recipe.
        Assert.Equal(7, recipes.Count);

        var missing = Recipes();
        missing.Remove("Heavy Tapper");
        Assert.Contains("'Heavy Tapper' is missing", Assert.Throws<InvalidOperationException>(() => CraftingRecipePolicy.Apply(missing)).Message);

        var malformed = Recipes();
        // A value with no slash has no suffix to keep, so Apply throws.
        malformed["Worm Bin"] = "388 15";
        Assert.Contains("'Worm Bin' has no recipe suffix", Assert.Throws<InvalidOperationException>(() => CraftingRecipePolicy.Apply(malformed)).Message);
    }
}
