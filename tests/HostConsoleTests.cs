/*
 * Drives the loaded host mod through Game.Run console commands and checks the text those commands
 * print and the game state they leave behind. xUnit builds a new instance for each test, so the
 * constructor returns every test to the host screen with no menu open. Tests that change shared
 * state put it back before they end: the pan slot, the player's hat, Context.IsWorldReady and the
 * Harmony patch on HoeDirt.isPassable. The private helpers read private fields by reflection,
 * plant a trellis crop and walk through it, and call the loader's private LoadModule on a fresh
 * ModEntry so that its Preflight report shows what failed.
 */
using System.Reflection;
using DalroVel.Modules;
using HarmonyLib;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Host;
using StardewValley;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using StardewValley.Tools;
using Xunit;

namespace LorvoTix.Tests;

/// <summary>The host's features through the mod as the stand-in console loads it, then the failure paths they rest on.</summary>
public class HostConsoleTests
{
    /// <summary>
    /// Prefix of each warn-level line the mod writes to the console; the refusal checks below join
    /// it to the expected message.
    /// </summary>
    private const string Warn = "[LorvoTix] [Warn] ";
    /// <summary>
    /// Reads the Skull Cavern checkpoint saved on the main player as "day:floor", for example
    /// "{TotalDays}:10" after reaching mine level 130. A farmhand's checkpoint also ends up in this
    /// entry.
    /// </summary>
    private static string Progress => Game1.MasterPlayer.modData["garnovex.LorvoTix/SkullCavernElevator"];
    /// <summary>
    /// The team's global inventory for the current player, keyed by PanUsePolicy.GetInventoryId.
    /// Index 0 holds the slotted pan.
    /// </summary>
    private static IList<Item> PanSlot => Game1.player.team.GetOrCreateGlobalInventory(PanUsePolicy.GetInventoryId(Game1.player.UniqueMultiplayerID));

    /// <summary>
    /// Runs before every test, so none of them starts on the farmhand's screen or under a menu the
    /// previous test left open.
    /// </summary>
    public HostConsoleTests() => Game.Run("screen 0", "close");

    [Fact]
    public void Start_AppliesFeaturesOnOneHarmonyAndHostsModules()
    {
        ModEntry mod = Assert.IsType<ModEntry>(GameHost.Mod);
        // The private Loaded map is compared as a sequence on the next two lines, so both its
        // enumeration order and its contents are fixed.
        Dictionary<string, Mod> loaded = Field<Dictionary<string, Mod>>(mod, "Loaded");
        Assert.Equal(["Stardew.Velrifen.AutomaticGates.ModEntry", "BillboardTV.ModEntry", "BiggerBackpack.ModEntry", "FriendsForever.ModEntry", "DestroyableBushes.ModEntry", "BetterRanching.ModEntry"], loaded.Values.Select(module => module.GetType().FullName));
        Assert.Equal(["AutomaticGates", "BillboardTV", "BiggerBackpack", "FriendsForever", "DestroyableBushes", "BetterRanching"], loaded.Keys);
        // Each hosted module must hold the very same Helper, Monitor and ModManifest objects as
        // the host, checked by reference.
        Assert.All(loaded.Values, module => Assert.True(module.Helper == mod.Helper && module.Monitor == mod.Monitor && module.ModManifest == mod.ModManifest));
        Assert.Empty(Field<Dictionary<string, string>>(mod, "Failures"));
        // One patched method for each feature: the mine's local reset, HoeDirt passability, locked
        // door warps, and the InventoryPage constructor that takes four ints.
        MethodBase[] features = [AccessTools.Method(typeof(MineShaft), "resetLocalState"), AccessTools.Method(typeof(HoeDirt), nameof(HoeDirt.isPassable)), AccessTools.Method(typeof(GameLocation), nameof(GameLocation.lockedDoorWarp)), AccessTools.Constructor(typeof(InventoryPage), [typeof(int), typeof(int), typeof(int), typeof(int)])];
        // The host manifest's UniqueID appears among the owners of each patch, so every patch was
        // applied through a Harmony instance with that id.
        Assert.All(features, method => Assert.Contains(mod.ModManifest.UniqueID, Harmony.GetPatchInfo(method)!.Owners));
        Assert.Contains("tf_spawn_pan_spot", GameHost.Helper.Commands.Keys);
    }

    [Fact]
    public void PierresDoor_OpensOnWednesdayWithinHours()
    {
        // Sleeps at least once and keeps sleeping until the day of the season falls on a
        // Wednesday.
        do Game.Run("sleep");
        while (Game1.shortDayNameFromDayOfSeason(Game1.dayOfMonth) != "Wed");
        // At 7:00 the door at (10,5) answers with the opening-hours dialogue and keeps the player
        // in Town. At 10:00 on the next step the same door leads into SeedShop.
        Assert.Contains("[dialogue] Open from 9:00 am to 9:00 pm.", Game.Run("warp Town 10 6", "time 700", "act 10 5", "close"));
        Assert.Equal("Town", Game1.currentLocation.Name);
        Assert.DoesNotContain("[dialogue]", Game.Run("time 1000", "act 10 5"));
        Assert.Equal("SeedShop", Game1.currentLocation.Name);
    }

    [Fact]
    public void SkullCavernElevator_RecordsCheckpointsAndTakesPlayerThere()
    {
        const string none = "[dialogue] The elevator hasn't reached any Skull Cavern checkpoint today.";
        // Sleeping first starts a new day, so no checkpoint recorded earlier can count.
        Assert.Contains(none, Game.Run("sleep", "warp SkullCave 7 3", "act 6 2", "close"));
        Game.Run("warp UndergroundMine125 6 6");
        // After warping to mine level 125, checks the tile index on the Buildings layer at (4,1).
        Assert.Equal(112, Game1.currentLocation.getTileIndexAt(new xTile.Dimensions.Location(4, 1), "Buildings"));
        // Displayed floors are the mine level minus 120, so level 130 is floor 10. Acting on (4,1)
        // opens the elevator, and "state" lists its floor buttons with their pixel centres.
        Assert.Contains("FloorButtons: 5@384,328 10@456,328", Game.Run("warp UndergroundMine130 4 2", "act 4 1", "state"));
        Assert.Equal($"{Game1.Date.TotalDays}:10", Progress);
        // Clicks the floor-5 button at 384,328, which should land on mine level 125.
        Game.Run("click 384 328");
        Assert.Equal(125, Assert.IsType<MineShaft>(Game1.currentLocation).mineLevel);
        Game.Run("warp SkullCave 7 3", "act 6 2");
        Assert.IsType<SkullCavernElevatorMenu>(Game1.activeClickableMenu);
        // After another sleep, the checkpoint stored for the previous day no longer opens the
        // menu.
        Assert.Contains(none, Game.Run("close", "sleep", "warp SkullCave 7 3", "act 6 2", "close"));
    }

    [Fact]
    public void PanSlot_TakesPansOnlyAndShowsItsTexts()
    {
        // Empties the slot first, because the auto-panning test leaves its pan there.
        PanSlot[0] = null;
        Game.Run("warp FarmHouse 5 9", "give (T)Pan", "menu");
        InventoryPage page = (InventoryPage)((GameMenu)Game1.activeClickableMenu).pages[0];
        // Returns the centre of the named equipment icon as "x y", the form the hover and click
        // commands take.
        string Icon(string name) => Center(page.equipmentIcons.First(icon => icon.name == name));
        // Finds the backpack slot that holds the item through its index in Items, and returns that
        // slot's centre.
        string Slot(Item item) => Center(page.inventory.inventory[Game1.player.Items.IndexOf(item)]);
        Pan pan = Game1.player.Items.OfType<Pan>().Last();
        // The first real item that is not a pan; it is used to show that the slot refuses anything
        // else.
        int index = Game1.player.Items.FindIndex(item => item is not null and not Pan);
        Item other = Game1.player.Items[index];
        Game.Run($"hover {Icon("Panning Pan")}");
        Assert.Equal(("Panning Pan", "Place a pan here to pan automatically while wearing a hat."), (page.hoverTitle, page.hoverText));
        // Clicking a pan in the backpack moves it straight into the pan slot and removes it from
        // Items.
        Game.Run($"click {Slot(pan)}");
        Assert.True(PanSlot[0] == pan && !Game1.player.Items.Contains(pan));
        // Clicking the slot icon picks the pan up onto the cursor and empties the slot.
        Game.Run($"click {Icon("Panning Pan")}");
        Assert.True(PanSlot[0] is null && Game1.player.CursorSlotItem == pan);
        // With the pan on the cursor, a click on the Hat icon puts the pan back into the pan slot
        // and leaves the cursor empty.
        Game.Run($"click {Icon("Hat")}");
        Assert.True(PanSlot[0] == pan && Game1.player.CursorSlotItem is null);
        // A non-pan item on the cursor is refused: the pan stays slotted and the item stays on the
        // cursor.
        Game.Run($"click {Slot(other)}", $"click {Icon("Panning Pan")}");
        Assert.True(PanSlot[0] == pan && Game1.player.CursorSlotItem == other);
        // Drops the held item back at its original index so the backpack is as it was, then closes
        // the menu.
        Game.Run($"click {Center(page.inventory.inventory[index])}", "close");
    }

    [Fact]
    public void AutoPanning_UsesTheSlottedPanWithAHat()
    {
        Pan pan = new();
        PanSlot[0] = pan;
        Game1.player.hat.Value = null;
        // Spawns the spot at Mountain (15,14), holds a watering can and clicks the spot. With no
        // hat nothing happens, and the pan stays in its slot.
        Game.Run("warp Mountain 15 16", "tf_spawn_pan_spot", "hold (T)WateringCan", "press MouseLeft 15 14", "tick 30");
        Assert.True(Game1.player.TemporaryItem is null && PanSlot[0] == pan);
        Game1.player.hat.Value = new Hat("0");
        // With any hat on, the same click takes the pan out of the slot and uses it as the
        // player's TemporaryItem.
        Game.Run("press MouseLeft 15 14");
        Assert.True(Game1.player.TemporaryItem == pan && PanSlot[0] is null);
        // After 200 ticks the pull has finished: a reward shows on the HUD and the pan returns to
        // slot 0.
        Assert.Contains("[hud] +5 Copper Ore", Game.Run("tick 200"));
        Assert.True(Game1.player.TemporaryItem is null && PanSlot[0] == pan);
        // Takes the hat off again so later tests start with no hat.
        Game1.player.hat.Value = null;
    }

    [Fact]
    public void SpawnPanSpot_OnVisibleWaterAndEachConsoleRefusal()
    {
        Game.Farmhand();
        // One run covers every case: a success on Mountain, an extra argument that gets the usage
        // text, Beach, an indoor map with no water, and the farmhand's screen 1, before returning
        // to screen 0.
        string output = Game.Run("warp Mountain 15 16", "tf_spawn_pan_spot", "tf_spawn_pan_spot here", "warp Beach 15 5", "tf_spawn_pan_spot", "warp FarmHouse 5 9", "tf_spawn_pan_spot", "screen 1", "tf_spawn_pan_spot", "screen 0");
        Assert.Contains("[LorvoTix] [Info] Spawned a panning spot at Mountain (15, 14).", output);
        // The success also sets the map's own orePanPoint to the tile that was reported.
        Assert.Equal(new Point(15, 14), Game1.getLocationFromName("Mountain").orePanPoint.Value);
        Assert.Contains(Warn + "Usage: tf_spawn_pan_spot", output);
        Assert.Contains(Warn + "The Beach doesn't support native panning spots.", output);
        Assert.Contains(Warn + "No native-valid panning water tile is visible.", output);
        Assert.Contains(Warn + "tf_spawn_pan_spot is host-only", output);
    }

    [Fact]
    public void CraftingRecipes_CarryThePolicyIngredients()
    {
        // Builds one asset command for each recipe name and runs them all together. Each output
        // line must start with the recipe's expected ingredient prefix followed by the slash that
        // ends the ingredient field.
        string output = Game.Run(CraftingRecipePolicy.ExpectedIngredientPrefixes.Keys.Select(name => $"asset Data/CraftingRecipes \"{name}\"").ToArray());
        foreach ((string name, string prefix) in CraftingRecipePolicy.ExpectedIngredientPrefixes)
            Assert.Contains($"[asset] Data/CraftingRecipes [{name}]: \"{prefix}/", output);
    }

    [Fact]
    public void Trellis_FarmerWalksThroughARaisedCrop()
    {
        // The walk from (3,24) to (3,26) crosses the raised crop planted at (3,25) and ends at
        // (3,26).
        Assert.Contains("[walk] at 3,26 in Farm", PlantTrellisAndWalk(3));
        Assert.All(Field<TrellisPassThrough>(GameHost.Mod, "TrellisPassThrough").GetValidationStatus().Values, Assert.True);
    }

    [Fact]
    public void ValidationApi_ReportsComputedState()
    {
        Game.Farmhand();
        // Setup is first tried on screen 1, where it fails because a farmhand is active. It is
        // then tried again on the host in Town, followed by Verify and Cleanup.
        string output = Game.Run("tick 60", "api GetTestSuiteIds", "api Preflight qol", "screen 1", "api Setup qol", "screen 0", "warp Town 20 20", "api Setup qol", "api Verify qol", "api Cleanup qol");
        Assert.Contains("[api] GetTestSuiteIds: [\"qol\"]", output);
        Assert.Contains("[api] Preflight: {\"State\":\"READY\",\"Expected\":\"AutomaticGates,BillboardTV,BiggerBackpack,FriendsForever,DestroyableBushes,BetterRanching\",\"Loaded\":\"AutomaticGates,BillboardTV,BiggerBackpack,FriendsForever,DestroyableBushes,BetterRanching\",\"Failures\":\"\"}", output);
        Assert.Contains("[api] Setup: {\"State\":\"FAILED\",\"Message\":\"QoL validation requires the host to load a disposable save.\"}", output);
        Assert.Contains("[api] Setup: {\"State\":\"READY\"", output);
        ValidationApi api = (ValidationApi)GameHost.Api!;
        string[] passed = ["BiggerBackpack48Slots", "BiggerBackpackCapacity", "AutomaticGateOpenClose", "FriendsForeverNpc", "DestroyableBush", "PierreWednesdayDoorPatch", "PierreNineAmSeedShopDoor", "PierreCounterClosedWhenAway", "PierreSundaySeedShopStop", "UpgradeRecipePolicy", "BillboardTVGameplay"];
        Dictionary<string, bool> gameplay = Field<Dictionary<string, bool>>(api, "Gameplay");
        // Besides the named checks, every Gameplay key that contains a dot must also report True.
        Assert.All(passed.Concat(gameplay.Keys.Where(check => check.Contains('.'))), check => Assert.Contains($"\"{check}\":\"True\"", output));
        // These checks come out False in this world, and the test fixes them at that value.
        foreach (string check in new[] { "DestroyableBushAuthority", "FriendsForeverHomesteadAnimals", "FastAnimationsGameplay", "GardenPotOptionsGameplay", "PrismaticToolsGameplay", "ZoomLevelGameplay" })
            Assert.Contains($"\"{check}\":\"False\"", output);
        Assert.Contains("\"FixtureLocation\":\"Town\"", output);
        Assert.Contains("\"State\":\"FAILED\",\"Expected\"", output);
        Assert.Contains("[api] Cleanup: null", output);
        // The predicate always returns false and counts its calls. The first two calls evaluate it
        // once each, the third once for each of its two predicates, and the fourth gets none,
        // which makes 1+1+2+0 = 4.
        int asked = 0;
        Func<bool> ask = () => ++asked < 0;
        api.DrawHeartBubble(null!, Game1.player, ask);
        api.DrawHeartBubble(null!, 0, 0, 64, ask);
        api.DrawItemBubble(null!, 0, 0, 64, false, 24, ask, ask);
        api.DrawItemBubble(null!, new FarmAnimal("White Chicken", 1, 1), true);
        Assert.Equal(4, asked);
    }

    [Fact]
    public void GmcmProxy_ForwardsWithTheModuleManifest()
    {
        IManifest host = GameHost.Mod.ModManifest;
        // Wraps a test config menu so calls on it pass through the module proxy for AutomaticGates
        // with the host manifest.
        IConfigMenu proxy = (IConfigMenu)HostedModuleGmcmProxy.Wrap(new ConfigMenu(), typeof(IConfigMenu), host, "AutomaticGates");
        // ConfigMenu echoes the manifest it receives. The result shows the host's id with
        // ".Module.AutomaticGates" added and the host's name followed by " — AutomaticGates",
        // while the text argument passes through unchanged.
        Assert.Equal($"garnovex.LorvoTix.Module.AutomaticGates|{host.Name} — AutomaticGates|x", proxy.Register(host, "x"));
    }

    [Fact]
    public void ModuleLoader_AbsentOrThrowingModuleGoesIntoFailures()
    {
        // An empty temp folder has no AutomaticGates.dll, so the loader records a failure saying
        // the file is missing.
        Assert.Equal("AutomaticGates: AutomaticGates.dll isn't in the mod folder.", LoadFailures(Directory.CreateTempSubdirectory().FullName, "AutomaticGates", "AutomaticGates.dll"));
        // The test assembly contains ThrowingModule, so loading "Throwing" from it reaches Entry
        // and records that exception's message under the key.
        Assert.Equal("Throwing: Entry failed.", LoadFailures(AppContext.BaseDirectory, "Throwing", "LorvoTix.Tests.dll"));
    }

    [Fact]
    public void SpawnPanSpot_RefusedWithoutALoadedSave()
    {
        // The finally block sets the flag back so later tests still see a loaded world.
        Context.IsWorldReady = false;
        try { Assert.Contains(Warn + "Load a save before spawning a panning spot.", Game.Run("tf_spawn_pan_spot")); }
        finally { Context.IsWorldReady = true; }
    }

    [Fact]
    public void Trellis_BlockedWithoutThePatch()
    {
        Harmony harmony = new(GameHost.Mod.ModManifest.UniqueID);
        // Removes only the host's postfix on isPassable, leaving any other patches in place.
        harmony.Unpatch(AccessTools.Method(typeof(HoeDirt), nameof(HoeDirt.isPassable)), HarmonyPatchType.Postfix, harmony.Id);
        // Without the postfix the raised crop at (5,25) blocks the walk, and the player stays at
        // (5,24).
        try { Assert.Contains("[walk] blocked; [walk] at 5,24 in Farm", PlantTrellisAndWalk(5)); }
        finally { _ = new TrellisPassThrough(harmony); }
    }

    [Fact]
    public void SkullCavernProgress_FarmhandCheckpointStored_ForeignDayOrFloorRefused()
    {
        Game.Farmhand();
        // The farmhand reaches mine level 135, displayed floor 15, and that checkpoint is stored
        // on the main player.
        Game.Run("sleep", "screen 1", "warp UndergroundMine135 6 6");
        Assert.Equal($"{Game1.Date.TotalDays}:15", Progress);
        string refused = $"{Warn}Ignored an invalid Skull Cavern elevator progress request from player {Game1.player.UniqueMultiplayerID}.";
        // Two forged requests: yesterday's day with the right floor, and today's day with floor
        // 20, which the sender never reached.
        foreach (object forged in new object[] { new { Day = Game1.Date.TotalDays - 1, Floor = 15 }, new { Day = Game1.Date.TotalDays, Floor = 20 } })
        {
            GameHost.Mod.Helper.Multiplayer.SendMessage(forged, "SkullCavernElevatorProgress", [GameHost.Mod.ModManifest.UniqueID]);
            // Each forged message arrives on the next tick and is logged as refused.
            Assert.Contains(refused, Game.Run("tick"));
        }
        Game.Run("screen 0");
        // Back on the host, the stored checkpoint is still the farmhand's genuine one.
        Assert.Equal($"{Game1.Date.TotalDays}:15", Progress);
    }

    private static string PlantTrellisAndWalk(int x)
    {
        // Picks a seed by season, then hoes the tile below the player, waits for the tool and
        // plants there.
        string seed = Game1.season switch { Season.Summer => "(O)302", Season.Fall => "(O)301", _ => "(O)473" };
        Game.Run("warp Farm " + x + " 24", "give " + seed, "hold (T)Hoe", $"use {x} 25", "tick 30", "hold " + seed, $"use {x} 25");
        // The crop must have raised seeds, otherwise the walk on the next line would test nothing.
        Assert.True(((HoeDirt)Game1.getFarm().terrainFeatures[new Vector2(x, 25)]).crop.raisedSeeds.Value);
        // Walks to the tile two below the start, so the path crosses the planted tile.
        return Game.Run($"walk {x} 26");
    }

    private static string LoadFailures(string modFolder, string key, string file)
    {
        IManifest manifest = GameHost.Mod.ModManifest;
        // A fresh host whose helper is rooted at the given folder; it shares the running mod's
        // monitor and manifest.
        ModEntry host = new() { Helper = new ModHelper(modFolder, manifest), Monitor = GameHost.Mod.Monitor, ModManifest = manifest };
        // Loads only the single given definition through the private loader method, so any failure
        // comes from that definition alone.
        typeof(ModEntry).GetMethod("LoadModule", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(host, [new ModuleDefinition(key, file)]);
        // Preflight reports FAILED when loading went wrong, and its Failures field carries the
        // "key: message" text that the tests compare.
        IDictionary<string, string> preflight = ((ValidationApi)host.GetApi()!).Preflight("qol");
        Assert.Equal("FAILED", preflight["State"]);
        return preflight["Failures"];
    }

    /// <summary>
    /// Reads a private instance field by reflection. A wrong name makes GetField return null, and
    /// the null-forgiving call then throws NullReferenceException.
    /// </summary>
    private static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;
    private static string Center(ClickableComponent component) => $"{component.bounds.Center.X} {component.bounds.Center.Y}";

    public interface IConfigMenu { string Register(IManifest mod, string text); }
    /// <summary>
    /// Joins the manifest id, the manifest name and the text with '|', so the caller can see which
    /// manifest the proxy passed on.
    /// </summary>
    private sealed class ConfigMenu : IConfigMenu { public string Register(IManifest mod, string text) => $"{mod.UniqueID}|{mod.Name}|{text}"; }
}

/// <summary>A hosted module whose Entry throws, loaded from this assembly by the host's loader.</summary>
public sealed class ThrowingModule : Mod
{
    /// <summary>
    /// Its message "Entry failed." is the text the loader test expects to find in Failures.
    /// </summary>
    public override void Entry(IModHelper helper) => throw new InvalidOperationException("Entry failed.");
}
