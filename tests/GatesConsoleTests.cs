// Console tests of AutomaticGates, through the module the LorvoTix host loaded into the stand-in console world.
using System.Reflection;
using AutomaticGates.Framework;
using Microsoft.Xna.Framework;
using Newtonsoft.Json;
using Stardew.Velrifen.AutomaticGates.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Host;
using StardewValley;
using Xunit;
using GatesMod = Stardew.Velrifen.AutomaticGates.ModEntry;

namespace LorvoTix.Tests;

/// <summary>
/// All tests share the one world Game starts, so each puts back the config values, ignore lists,
/// farm objects or farmhand position it changed in a finally block.
/// </summary>
public class GatesConsoleTests
{
    [Fact]
    public void Gate_OpensBesideTheHost_ClosesAtOnceOrAfterTheDelay_StaysOpenBesideAFarmhand()
    {
        // The test relies on the running mod reading this live config, so setting GateDelay below
        // changes its behaviour; the starting value is kept for the finally block.
        ModConfig config = Gates().Config;
        int delay = config.GateDelay;
        // Joins the farmhand on first use and notes its home, where it is parked whenever it must
        // be away from the gate.
        string handHome = Game.Farmhand().homeLocation;
        try
        {
            config.GateDelay = 0;
            Game.Run("close", "warp Farm 21 12");
            // Puts the gate at 22,8 between pieces at 22,7 and 22,9; at 21,12 the host is four
            // rows below the gate, out of reach.
            Place(22);
            Game.Run("walk 21 8");
            // At 21,8 the host is one tile left of the gate and inside its nearness, so it opens;
            // the asserts read 88 after opening and 0 after closing.
            Assert.Equal(88, Gate(22));
            // Five rows below, the host is no longer near, and with no delay a few ticks close the
            // gate.
            Game.Run("warp Farm 21 13", "tick 5");
            Assert.Equal(0, Gate(22));

            config.GateDelay = 1000;
            // With a 1000 ms delay the gate is still open 50 ticks after the host leaves, and
            // closed after 70.
            Game.Run("walk 21 8", "warp Farm 21 13", "tick 50");
            Assert.Equal(88, Gate(22));
            Game.Run("tick 20");
            Assert.Equal(0, Gate(22));
            // Coming back after 30 ticks and staying beside the gate keeps it open through 90
            // ticks in all, past the 70 that closed it above.
            Game.Run("walk 21 8", "warp Farm 21 13", "tick 30", "warp Farm 21 8", "tick 60");
            Assert.Equal(88, Gate(22));

            config.GateDelay = 0;
            // The farmhand on screen 1 stands at 23,8, one tile right of the gate, while the host
            // leaves; a nearby farmhand keeps the gate open.
            Game.Run("screen 1", "warp Farm 23 8", "screen 0", "warp Farm 21 13", "tick 10");
            Assert.Equal(88, Gate(22));
            // Once the farmhand is sent home, no player is near, and with no delay the gate
            // closes.
            Game.Run("screen 1", $"warp {handHome} 5 9", "screen 0", "tick 10");
            Assert.Equal(0, Gate(22));
        }
        finally
        {
            config.GateDelay = delay;
            // The farmhand is sent home even after a failed assert, so later tests find it off the
            // farm; Unplace then clears the gate column.
            Game.Run("screen 1", $"warp {handHome} 5 9", "screen 0");
            Unplace(22);
        }
    }

    [Fact]
    public void IgnoredGate_IsLeftAlone_WarpListsGates_RemovedGateIsDropped()
    {
        var (mod, config) = Gates();
        int delay = config.GateDelay;
        // Ignored tiles are kept per player ID and then per location name; the host's Farm list is
        // created if missing.
        var tiles = config.IgnoredGates[Game1.MasterPlayer.UniqueMultiplayerID].TilesLocation;
        if (!tiles.ContainsKey("Farm"))
            tiles["Farm"] = new();
        // 25,8 is where Place(25) puts the gate.
        tiles["Farm"].Add(new Vector2(25, 8));
        try
        {
            config.GateDelay = 0;
            Game.Run("close", "warp Farm 24 12");
            Place(25);
            Game.Run("walk 24 8");
            // The host stands right beside the gate at 24,8, yet an ignored gate is not opened.
            Assert.Equal(0, Gate(25));
            // Once opened by hand, the ignored gate is not closed either, even after the host
            // moves six rows away and ten ticks pass at zero delay.
            Game.Run("act 25 8", "warp Farm 24 14", "tick 10");
            Assert.Equal(88, Gate(25));

            // GateInformation is keyed by x,y|Location; after this entry is deleted, leaving the
            // farm and coming back lists the gate again.
            mod.GateInformation.Remove("25,8|Farm");
            Game.Run("warp FarmHouse 5 9", "warp Farm 24 14");
            Assert.Contains("25,8|Farm", mod.GateInformation.Keys);
        }
        finally
        {
            config.GateDelay = delay;
            tiles["Farm"].Remove(new Vector2(25, 8));
            Unplace(25);
        }
        // After Unplace has removed the gate and run one tick, its entry is dropped.
        Assert.DoesNotContain("25,8|Farm", mod.GateInformation.Keys);
    }

    [Fact]
    public void OverlayKeys_ChangeIgnoresDelayAndScroll_InConfigJson()
    {
        ModConfig config = Gates().Config;
        (int delay, int increment) = (config.GateDelay, config.DelayIncrement);
        bool hide = config.HideOverlayScroll;
        Vector2 tile = new(26, 5);
        // Reads config.json from disk rather than the live config, so it checks what the key press
        // saved. It is true if any player's Farm list holds 26,5, and false when the file has no
        // ignore lists or no Farm entry.
        bool Ignored() => Saved().IgnoredGates?.Values.Any(player => player.TilesLocation.GetValueOrDefault("Farm")?.Contains(tile) == true) == true;
        try
        {
            // After F7, Insert and Delete with a tile mark and unmark that tile as ignored; the
            // finally block presses F7 again.
            Game.Run("close", "warp Farm 21 6", "press F7", "press Insert 26 5");
            Assert.True(Ignored());
            Game.Run("press Delete 26 5");
            Assert.False(Ignored());

            // With a step of 250, PageUp raises the saved delay by 250 and PageDown lowers it by
            // the same.
            config.DelayIncrement = 250;
            Game.Run("press PageUp");
            Assert.Equal(delay + 250, Saved().GateDelay);
            Game.Run("press PageDown");
            Assert.Equal(delay, Saved().GateDelay);
            // From 249, a step down would give -1, so the delay stays at 249 rather than going
            // negative or being clamped to 0.
            config.GateDelay = 249;
            Game.Run("press PageDown");
            Assert.Equal(249, config.GateDelay);

            // F8 flips the saved HideOverlayScroll flag.
            Game.Run("press F8");
            Assert.Equal(!hide, Saved().HideOverlayScroll);
        }
        finally
        {
            (config.GateDelay, config.DelayIncrement, config.HideOverlayScroll) = (delay, increment, hide);
            GameHost.Helper.WriteConfig(config);
            // The second F7 press undoes the first, and the check after the finally block relies
            // on this.
            Game.Run("press F7");
        }
        // After that press, Insert no longer marks 26,5 as ignored.
        Game.Run("press Insert 26 5");
        Assert.False(Ignored());
    }

    [Fact]
    public void ValidationApi_PassesOnTheFarm_FailsWhenItsGateTileIsIgnored()
    {
        var (mod, config) = Gates();
        // The validation API from GetApi is called directly, not through the console.
        var api = (AutomaticGatesValidationApi)mod.GetApi();
        Game.Run("close", "warp Farm 21 6");
        Assert.True(api.ValidateOpenAndClose());

        var tiles = config.IgnoredGates[Game1.MasterPlayer.UniqueMultiplayerID].TilesLocation;
        // Any existing Farm list is set aside, and saved stays null when there is none; the
        // finally block uses this to choose between removing the key and putting the list back.
        tiles.TryGetValue("Farm", out List<Vector2> saved);
        var layer = Game1.getFarm().Map.Layers[0];
        // Ignoring every tile of the farm's first layer makes sure whichever gate tile the
        // validation uses is ignored, so it has to fail.
        tiles["Farm"] = (from x in Enumerable.Range(0, layer.LayerWidth) from y in Enumerable.Range(0, layer.LayerHeight) select new Vector2(x, y)).ToList();
        try
        {
            Assert.False(api.ValidateOpenAndClose());
        }
        finally
        {
            if (saved == null)
                tiles.Remove("Farm");
            else
                tiles["Farm"] = saved;
        }
    }

    /// <summary>The AutomaticGates module the host loaded, and its live config.</summary>
    private static (GatesMod Mod, ModConfig Config) Gates()
    {
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        // Running no lines still triggers Game's static constructor, so the mod is loaded and the
        // world started before reflection looks for the module.
        Game.Run();
        // Reads the host's private Loaded dictionary and then the module's private config field by
        // name; if either field is renamed, GetField returns null and the call throws.
        var loaded = (IDictionary<string, Mod>)GameHost.Mod.GetType().GetField("Loaded", Private).GetValue(GameHost.Mod);
        var mod = (GatesMod)loaded["AutomaticGates"];
        return (mod, (ModConfig)typeof(GatesMod).GetField("config", Private).GetValue(mod));
    }

    /// <summary>
    /// Deserialises config.json in the test folder with the host's JSON settings, which gives what
    /// was last saved rather than the live values.
    /// </summary>
    private static ModConfig Saved() => JsonConvert.DeserializeObject<ModConfig>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "config.json")), ModHelper.Json);

    /// <summary>
    /// Puts a 325 item at x,8 between 322 items at x,7 and x,9, the column that Gate and Unplace
    /// use.
    /// </summary>
    private static void Place(int x) => Game.Run($"place 322 {x} 7", $"place 325 {x} 8", $"place 322 {x} 9");

    /// <summary>
    /// The cast throws if no Fence stands at x,8.
    /// </summary>
    private static int Gate(int x) => ((Fence)Game1.getFarm().objects[new Vector2(x, 8)]).gatePosition.Value;

    private static void Unplace(int x)
    {
        for (int y = 7; y <= 9; y++)
            Game1.getFarm().objects.Remove(new Vector2(x, y));
        // One tick lets the module notice the removed gate, and the second test's last assert
        // depends on it.
        Game.Run("tick");
    }
}
