// Drives the stand-in SMAPI console as a user does: the mod is loaded once from the test folder (its mod folder).
using StardewModdingAPI.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorvoTix.Tests;

public static class Game
{
    private static readonly StringWriter Output = new();

    static Game()
    {
        // Output is redirected before the mod loads, so everything the host and modules print
        // during load and later lands in the same buffer.
        Console.SetOut(Output);
        GameHost.LoadMod(AppContext.BaseDirectory);
        GameHost.StartWorld();
    }

    /// <summary>Runs console lines and returns what they printed.</summary>
    public static string Run(params string[] lines)
    {
        // The buffer is cleared first, so each call returns only what its own lines printed.
        // GameHost.Run's stop result is ignored here.
        Output.GetStringBuilder().Clear();
        foreach (string line in lines)
            GameHost.Run(line);
        return Output.ToString();
    }

    /// <summary>The farmhand on screen 1, joined by the first test that needs one (the world is shared).</summary>
    public static StardewValley.Farmer Farmhand()
    {
        // The farmhand is joined only when fewer than two farmers are online, so later calls
        // return the same farmhand.
        if (StardewValley.Game1.getOnlineFarmers().Count() < 2)
            Run("join Sam");
        return StardewValley.Game1.getOnlineFarmers().ElementAt(1);
    }
}
