using StardewValley;
using StardewValley.TerrainFeatures;
using Xunit;
using Xunit.Abstractions;
namespace LorvoTix.Tests;
public class HostJobTests(ITestOutputHelper log)
{
    [Fact]
    public void Dbg()
    {
        log.WriteLine(Game.Run("warp Farm 10 10", "give 473", "hold 1", "use 10 11"));
        log.WriteLine($"using {Game1.player.UsingTool} item {Game1.player.CurrentItem?.Name}");
        log.WriteLine(Game.Run("tick 200"));
        log.WriteLine(string.Join(",", Game1.getFarm().terrainFeatures.Keys));
    }
}
