/*
 * Runs a single validation suite for the bundled modules against a loaded save. Preflight and
 * Verify check that every defined module loaded without recorded failures. Setup changes the
 * current world (backpack size, friendship flags, a planted bush and possibly an added farm
 * animal) and records boolean gameplay outcomes plus string diagnostics in shared dictionaries, so
 * Verify only reports what the latest Setup stored and Setup must run on the host first. Modules
 * are reached through the Loaded map, either by reflection on their methods or through their
 * GetApi objects, and the four drawing calls are forwarded to the BetterRanching API.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using StardewValley;
using StardewValley.Menus;
using StardewValley.TerrainFeatures;
using StardewValley.Tools;
using xTile.Dimensions;

namespace LorvoTix;

/// <summary>Public validation API used only by Fjord QoL disposable test arrangement.</summary>
public sealed partial class ValidationApi
{
    /// <summary>
    /// modData marker set on an animal that Setup creates, so it can be told apart from the save's
    /// own animals.
    /// </summary>
    private const string ValidationAnimalKey = "garnovex.LorvoTix/ValidationAnimal";
    /// <summary>
    /// Each definition's key must appear in Loaded for Status to report PASSED.
    /// </summary>
    private readonly ModuleDefinition[] Definitions;
    private readonly IDictionary<string, Mod> Loaded;
    /// <summary>
    /// Any entry here makes Status report FAILED, whatever else loaded.
    /// </summary>
    private readonly IDictionary<string, string> Failures;
    private readonly SkullCavernElevatorManager SkullCavernElevator;
    private readonly TrellisPassThrough TrellisPassThrough;
    private readonly PierreStoreHours PierreStoreHours;
    private readonly PanEquipmentManager PanEquipment;
    /// <summary>
    /// Verify requires an exact entry count here with every value true, so the set of keys written
    /// by Setup matters.
    /// </summary>
    private readonly Dictionary<string, bool> Gameplay = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> ModuleDiagnostics = new(StringComparer.Ordinal);
    /// <summary>
    /// Stays "not-run" until Setup records the fixture location; Verify reports it either way.
    /// </summary>
    private string FixtureLocation = "not-run";

    internal ValidationApi(ModuleDefinition[] definitions, IDictionary<string, Mod> loaded, IDictionary<string, string> failures, SkullCavernElevatorManager skullCavernElevator, TrellisPassThrough trellisPassThrough, PierreStoreHours pierreStoreHours, PanEquipmentManager panEquipment)
    {
        this.Definitions = definitions;
        this.Loaded = loaded;
        this.Failures = failures;
        this.SkullCavernElevator = skullCavernElevator;
        this.TrellisPassThrough = trellisPassThrough;
        this.PierreStoreHours = pierreStoreHours;
        this.PanEquipment = panEquipment;
    }

    /// <summary>
    /// One suite with no dependencies; every method here ignores suiteId.
    /// </summary>
    public IReadOnlyList<string> GetTestSuiteIds() => ["qol"];
    public IReadOnlyList<string> GetTestDependencies(string suiteId) => [];

    public IDictionary<string, string> Preflight(string suiteId) => this.Ready();

    public IDictionary<string, string> Setup(string suiteId)
    {
        // Returns early without clearing anything, so results from an earlier Setup remain visible
        // to Verify.
        if (!Context.IsWorldReady || !Context.IsMainPlayer)
            return new Dictionary<string, string>
            {
                ["State"] = "FAILED",
                ["Message"] = "QoL validation requires the host to load a disposable save."
            };
        // Clearing first keeps keys from an earlier run from counting toward Verify's total.
        this.Gameplay.Clear();
        this.ModuleDiagnostics.Clear();
        // The player's current location serves as the fixture location and is where the test bush
        // is planted.
        GameLocation location = Game1.currentLocation;
        this.FixtureLocation = location.NameOrUniqueName;

        // 1. Bigger Backpack grows the runtime max-slot value.
        this.Invoke("BiggerBackpack", "command", "player_setbackpacksize", new[] { "48" });
        // Passes only if the limit is exactly 48 and the item list itself grew to at least 48
        // slots.
        this.Gameplay["BiggerBackpack48Slots"] = Game1.player.MaxItems == 48 && Game1.player.Items.Count >= 48;
        this.Gameplay["BiggerBackpackCapacity"] = Game1.player.MaxItems == 48 && Game1.player.Items.Count >= 48;

        // Throws if the module isn't loaded; a missing method or non-bool result records false.
        this.Gameplay["AutomaticGateOpenClose"] = this.InvokeApiBool("AutomaticGates", "ValidateOpenAndClose");

        // 2. Friends Forever: an ordinary NPC and Homestead animals keep friendship progress at day end.
        NPC robin = Game1.getCharacterFromName("Robin", true) ?? throw new InvalidOperationException("Robin wasn't available for Friends Forever validation.");
        // With no existing friendship entry, a one-point change creates one so its flag can be
        // reset.
        if (!Game1.player.friendshipData.TryGetValue(robin.Name, out Friendship? robinFriendship))
        {
            Game1.player.changeFriendship(1, robin);
            robinFriendship = Game1.player.friendshipData[robin.Name];
        }
        // Reset so that a true value afterwards can only come from the module's end-of-day
        // handling.
        robinFriendship.TalkedToToday = false;
        // Gathers animals from every Farm location except the one named "Farm".
        FarmAnimal[] farmAnimals = Game1.locations
            .OfType<Farm>()
            .Where(farm => farm.NameOrUniqueName != "Farm")
            .SelectMany(farm => farm.getAllFarmAnimals())
            .ToArray();
        // A chicken is added only when no such animals exist and another farm exists; with no
        // other farm the array stays empty and the animal check records false.
        if (farmAnimals.Length == 0
            && Game1.locations.OfType<Farm>().FirstOrDefault(farm => farm.NameOrUniqueName != "Farm") is Farm homestead)
        {
            FarmAnimal animal = new("White Chicken", Game1.Multiplayer.getNewID(), Game1.player.UniqueMultiplayerID)
            {
                Name = "Fjord Validation Animal"
            };
            animal.modData[ValidationAnimalKey] = "true";
            homestead.Animals.Add(animal.myID.Value, animal);
            farmAnimals = [animal];
        }
        foreach (FarmAnimal animal in farmAnimals)
            animal.wasPet.Value = false;
        // Calls the module's non-public EndDay instance method, passing two null arguments.
        this.Invoke("FriendsForever", "EndDay", null, null);
        this.Gameplay["FriendsForeverNpc"] = robinFriendship.TalkedToToday;
        this.Gameplay["FriendsForeverHomesteadAnimals"] = farmAnimals.Length > 0 && farmAnimals.All(animal => animal.wasPet.Value);

        // 3. Destroyable Bushes: choose an open tile away from objects/features, plant one using
        // the production Bush constructor, confirm it's recognized destructible, then break it with an axe.
        Vector2 bushTile = FindOpenTile(location);
        Bush testBush = new(bushTile, Bush.smallBush, location, -1);
        location.largeTerrainFeatures.Add(testBush);
        bool wasDestroyable = testBush.isDestroyable();
        // Uses the highest-upgrade axe in the inventory; without one, destroyed stays false.
        Axe? axe = Game1.player.Items.OfType<Axe>().OrderByDescending(tool => tool.UpgradeLevel).FirstOrDefault();
        bool destroyed = false;
        if (axe is not null)
            for (int attempt = 0; attempt < 20 && !destroyed; attempt++)
                destroyed = testBush.performToolAction(axe, 0, bushTile);
        // An unbroken bush stays in the location.
        if (destroyed)
            location.largeTerrainFeatures.Remove(testBush);
        this.Gameplay["DestroyableBush"] = wasDestroyable && destroyed;
        this.Gameplay["DestroyableBushAuthority"] = this.InvokeApiBool("DestroyableBushes", "ValidateMultiplayerPolicy");

        // 4. Pierre's general store hours, schedule and dialogue contract.
        this.ValidatePierresGeneralStore();

        // 5. Quality-of-life upgrade recipe contract.
        Dictionary<string, string> craftingRecipes = DataLoader.CraftingRecipes(Game1.content);
        // The expected prefixes go into diagnostics regardless of whether the policy check passed.
        this.Gameplay["UpgradeRecipePolicy"] = CraftingRecipePolicy.HasExpectedRecipes(craftingRecipes);
        foreach ((string recipeName, string prefix) in CraftingRecipePolicy.ExpectedIngredientPrefixes)
            this.ModuleDiagnostics[$"UpgradeRecipes.{recipeName}"] = prefix;

        // 6-10. Restored modules expose compact game-state checks used by the host suite.
        foreach (string moduleKey in new[] { "BillboardTV", "FastAnimations", "GardenPotOptions", "PrismaticTools", "ZoomLevel" })
        {
            // The as-cast gives null for an unloaded module, a missing method or a result of
            // another type, which records false.
            IDictionary<string, string>? status = this.InvokeApi(moduleKey, "GetValidationStatus") as IDictionary<string, string>;
            // For example a status of State=PASSED records true, while State=FAILED or no State
            // key records false.
            bool gameplay = status is not null && status.TryGetValue("State", out string? state) && state == "PASSED";
            this.Gameplay[$"{moduleKey}Gameplay"] = gameplay;
            if (status is not null)
                foreach (KeyValuePair<string, string> entry in status)
                    this.ModuleDiagnostics[$"{moduleKey}.{entry.Key}"] = entry.Value;
        }

        // 11. Skull Cavern Elevator checks.
        foreach (KeyValuePair<string, bool> entry in this.SkullCavernElevator.GetValidationStatus())
            this.Gameplay[$"SkullCavernElevator.{entry.Key}"] = entry.Value;

        // 12. Trellis Pass-Through checks.
        foreach (KeyValuePair<string, bool> entry in this.TrellisPassThrough.GetValidationStatus())
            this.Gameplay[$"TrellisPassThrough.{entry.Key}"] = entry.Value;

        // 13. Panning pan equipment checks.
        foreach (KeyValuePair<string, bool> entry in this.PanEquipment.GetValidationStatus())
            this.Gameplay[$"PanningPan.{entry.Key}"] = entry.Value;
        // Always READY once the world checks pass; failed gameplay checks surface only in Verify.
        return new Dictionary<string, string>
        {
            ["State"] = "READY",
            ["Message"] = "Exercised 48-slot backpack, NPC and Homestead-animal friendship protection, axe destruction of a real bush, and Pierre's Wednesday/Sunday shop contract."
        };
    }

    /// <summary>
    /// No per-tick work; the suite completes immediately.
    /// </summary>
    public IDictionary<string, string> Update(string suiteId) => new Dictionary<string, string> { ["State"] = "COMPLETE" };

    public IDictionary<string, string> Verify(string suiteId)
    {
        // Starts from module-load status, then overlays gameplay values as "True"/"False" strings
        // and diagnostics; a diagnostic with the same key as a gameplay entry overwrites it.
        Dictionary<string, string> status = this.Status();
        foreach (KeyValuePair<string, bool> entry in this.Gameplay)
            status[entry.Key] = entry.Value.ToString();
        foreach (KeyValuePair<string, string> entry in this.ModuleDiagnostics)
            status[entry.Key] = entry.Value;
        status["FixtureLocation"] = this.FixtureLocation;
        // Needs exactly 44 recorded entries, all true: a missing or extra key fails, and so does
        // Verify before any Setup, where the count is 0.
        bool gameplayPassed = this.Gameplay.Count == 44 && this.Gameplay.Values.All(value => value);
        // Both the load status and the gameplay checks must pass.
        status["State"] = status["State"] == "PASSED" && gameplayPassed ? "PASSED" : "FAILED";
        status["PlayerChecklist"] = "Use the supplied prismatic axe/pickaxe, Farm Mover, Iridium Rod, Horse Flute, and Return Scepter for optional visual/input checks.";
        return status;
    }

    /// <summary>
    /// Nothing is undone: the backpack size, any tagged animal and an unbroken bush remain in the
    /// save.
    /// </summary>
    public void Cleanup(string suiteId)
    {
    }

    /// <summary>
    /// Each drawing overload throws InvalidOperationException if BetterRanching isn't loaded or
    /// exposes no API.
    /// </summary>
    public void DrawHeartBubble(SpriteBatch spriteBatch, Character character, Func<bool> displayHeart) => this.BetterRanchingApi().DrawHeartBubble(spriteBatch, character, displayHeart);

    public void DrawHeartBubble(SpriteBatch spriteBatch, float xPosition, float yPosition, int spriteWidth, Func<bool> displayHeart) => this.BetterRanchingApi().DrawHeartBubble(spriteBatch, xPosition, yPosition, spriteWidth, displayHeart);

    public void DrawItemBubble(SpriteBatch spriteBatch, FarmAnimal animal, bool ranchingInProgress) => this.BetterRanchingApi().DrawItemBubble(spriteBatch, animal, ranchingInProgress);

    public void DrawItemBubble(SpriteBatch spriteBatch, float xPosition, float yPosition, int spriteWidth, bool isShortTarget, int produceIcon, Func<bool> displayItem, Func<bool> displayHeart) => this.BetterRanchingApi().DrawItemBubble(spriteBatch, xPosition, yPosition, spriteWidth, isShortTarget, produceIcon, displayItem, displayHeart);

    /// <summary>
    /// Returned as dynamic, so member calls bind at run time and a missing member fails only when
    /// called.
    /// </summary>
    private dynamic BetterRanchingApi()
    {
        if (!this.Loaded.TryGetValue("BetterRanching", out Mod? module))
            throw new InvalidOperationException("BetterRanching module isn't loaded.");
        return module.GetApi() ?? throw new InvalidOperationException("BetterRanching API isn't available.");
    }

    /// <summary>
    /// Finds only non-public instance methods; throws if the module or method is missing, and
    /// reflection wraps any exception from the target in TargetInvocationException.
    /// </summary>
    private void Invoke(string moduleKey, string method, params object?[] arguments)
    {
        if (!this.Loaded.TryGetValue(moduleKey, out Mod? module))
            throw new InvalidOperationException(moduleKey + " isn't loaded.");
        (module.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic) ?? throw new MissingMethodException(module.GetType().FullName, method)).Invoke(module, arguments);
    }

    /// <summary>
    /// Looks up a public static method and unboxes its result directly to int.
    /// </summary>
    private int InvokeStaticInt(string moduleKey, string method, params object?[] arguments)
    {
        if (!this.Loaded.TryGetValue(moduleKey, out Mod? module))
            throw new InvalidOperationException(moduleKey + " isn't loaded.");
        return (int)(module.GetType().GetMethod(method, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public) ?? throw new MissingMethodException(module.GetType().FullName, method)).Invoke(null, arguments)!;
    }

    /// <summary>
    /// Strict about the module and its API (both throw) but lenient about the method, where absence
    /// or a non-bool result gives false.
    /// </summary>
    private bool InvokeApiBool(string moduleKey, string method)
    {
        if (!this.Loaded.TryGetValue(moduleKey, out Mod? module))
            throw new InvalidOperationException(moduleKey + " isn't loaded.");
        object api = module.GetApi() ?? throw new InvalidOperationException(moduleKey + " validation API isn't available.");
        object? value = api.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)?.Invoke(api, null);
        return value is bool b && b;
    }

    /// <summary>
    /// Lenient at every step: a missing module, API or method yields null instead of throwing.
    /// </summary>
    private object? InvokeApi(string moduleKey, string method)
    {
        if (!this.Loaded.TryGetValue(moduleKey, out Mod? module))
            return null;
        object? api = module.GetApi();
        return api?.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)?.Invoke(api, null);
    }

    /// <summary>
    /// Menus are closed before and after so the check starts clean and leaves no dialogue open;
    /// closed means the action was handled and opened a dialogue box rather than, say, a shop menu.
    /// </summary>
    private static bool IsPierresCounterClosed(GameLocation seedShop)
    {
        Game1.exitActiveMenu();
        bool closed = seedShop.performAction(["Buy", "General"], Game1.player, new Location(0, 0))
            && Game1.activeClickableMenu is DialogueBox;
        Game1.exitActiveMenu();
        return closed;
    }

    /// <summary>
    /// Schedule stops are '/'-separated with the time first; for example "900 SeedShop 5 6 2"
    /// matches because 900 is within 830 to before 2100 and the location matches
    /// case-insensitively.
    /// </summary>
    private static bool HasSeedShopStopDuringSundayAwayHours(string schedule)
    {
        foreach (string stop in schedule.Split('/'))
        {
            string[] parts = stop.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2
                && int.TryParse(parts[0], out int time)
                && time is >= 830 and < 2100
                && parts[1].Equals("SeedShop", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Scans every tile within the first layer's size for a Buildings-layer Action such as
    /// "LockedDoorWarp 6 29 SeedShop 900 2100", matching the fourth token SeedShop and the fifth
    /// 900.
    /// </summary>
    private static bool HasNineAmSeedShopDoor(GameLocation town)
    {
        int width = town.Map.Layers[0].LayerWidth;
        int height = town.Map.Layers[0].LayerHeight;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                string? action = town.doesTileHaveProperty(x, y, "Action", "Buildings");
                if (string.IsNullOrWhiteSpace(action))
                    continue;
                string[] parts = action.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 5 && parts[0] == "LockedDoorWarp" && parts[3] == "SeedShop" && parts[4] == "900")
                    return true;
            }
        return false;
    }

    /// <summary>
    /// Searches row by row from the top-left, skipping a two-tile border, and returns the first
    /// tile without an object, without a large feature covering the point one pixel inside its
    /// 64-pixel corner, and with a Back tile.
    /// </summary>
    private static Vector2 FindOpenTile(GameLocation location)
    {
        int width = location.Map.Layers[0].LayerWidth;
        int height = location.Map.Layers[0].LayerHeight;
        for (int y = 2; y < height - 2; y++)
            for (int x = 2; x < width - 2; x++)
            {
                Vector2 tile = new(x, y);
                if (location.Objects.ContainsKey(tile) || location.largeTerrainFeatures.Any(feature => feature.getBoundingBox().Contains(x * 64 + 1, y * 64 + 1)))
                    continue;
                if (location.Map.GetLayer("Back")?.Tiles[x, y] is not null)
                    return tile;
            }
        // Reached only when every candidate tile is occupied or lacks a Back tile.
        throw new InvalidOperationException("No open tile was available for the QoL bush fixture.");
    }

    private Dictionary<string, string> Status()
    {
        // Extra loaded modules don't matter; only missing definitions or recorded failures cause
        // FAILED.
        bool passed = this.Failures.Count == 0 && this.Definitions.All(p => this.Loaded.ContainsKey(p.Key));
        return new Dictionary<string, string>
        {
            ["State"] = passed ? "PASSED" : "FAILED",
            ["Expected"] = string.Join(",", this.Definitions.Select(p => p.Key)),
            ["Loaded"] = string.Join(",", this.Loaded.Keys),
            ["Failures"] = string.Join("; ", this.Failures.Select(p => p.Key + ": " + p.Value))
        };
    }

    /// <summary>
    /// Renames PASSED to READY for Preflight and leaves FAILED unchanged.
    /// </summary>
    private Dictionary<string, string> Ready()
    {
        Dictionary<string, string> values = this.Status();
        if (values["State"] == "PASSED")
            values["State"] = "READY";
        return values;
    }
}
