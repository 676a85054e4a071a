// Stand-in of the game's maps and save (not the game's code): small locations built in code for the console world.
using Microsoft.Xna.Framework;
using StardewValley.Buildings;
using StardewValley.Locations;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;

namespace StardewValley;

internal static class World
{
    private static readonly Dictionary<string, string> Lines = new()
    {
        ["Pierre"] = "Welcome to Pierre's! Have a look around.",
        ["Lewis"] = "Good to see you, @. The valley's glad to have you.",
        ["Abigail"] = "Oh, hey. Going on an adventure today?",
        ["Robin"] = "Hi, @! If you ever need a building, come see me.",
        ["Willy"] = "Ahoy, @. The fish are bitin' today."
    };

    internal static void Build()
    {
        var farm = Add(new Farm("Farm", 30, 30)).Fill(2, 7, 27, 27, "Back", "Diggable").Fill(22, 20, 27, 26, "Back", "Water").Fill(3, 2, 8, 4, "Buildings");
        farm.Map.GetLayer("Buildings").Tiles[5, 4] = null;
        Warp(farm, 5, 4, "FarmHouse", 5, 10); Warp(farm, 30, 15, "Town", 1, 15); Warp(farm, 15, -1, "Mountain", 15, 28);
        var house = Room(new FarmHouse("FarmHouse"), 12, 12, 5, 11, "Farm", 5, 5);
        house.furniture.Add(new TV("1466", new Vector2(8, 2)));

        var town = Add(new GameLocation("Town", 30, 30)).Fill(8, 2, 13, 5, "Buildings");
        town.setMapTile(10, 5, 0, "Buildings", "town", "LockedDoorWarp 6 29 SeedShop 900 2100");
        Warp(town, -1, 15, "Farm", 28, 15); Warp(town, 15, 30, "Beach", 15, 1); Warp(town, 30, 5, "Desert", 1, 10);
        foreach (var (x, y) in new[] { (18, 8), (19, 8), (22, 14) }) town.largeTerrainFeatures.Add(new Bush(new Vector2(x, y), Bush.smallBush, town));
        Npc(town, "Lewis", 15, 12); Npc(town, "Abigail", 5, 20);

        var shop = Room(new GameLocation("SeedShop", 30, 30), 30, 30, 6, 30, "Town", 10, 6).Fill(2, 18, 6, 18, "Buildings");
        shop.setMapTile(4, 18, 0, "Buildings", "shop", "Buy General");
        Npc(shop, "Pierre", 25, 4);

        var mountain = Add(new GameLocation("Mountain", 30, 30)).Fill(8, 6, 20, 14, "Back", "Water");
        Warp(mountain, 15, 30, "Farm", 15, 1);
        Npc(mountain, "Robin", 22, 20);

        var beach = Add(new Beach("Beach", 30, 30)).Fill(0, 18, 29, 29, "Back", "Water");
        Warp(beach, 15, -1, "Town", 15, 28);
        Npc(beach, "Willy", 10, 12);

        var desert = Add(new GameLocation("Desert", 20, 20));
        Warp(desert, -1, 10, "Town", 28, 5); Warp(desert, 10, -1, "SkullCave", 7, 3);

        var cave = Room(new GameLocation("SkullCave", 15, 15), 15, 15, 7, 0, "Desert", 10, 1).Fill(1, 1, 13, 2, "Buildings");
        cave.Map.GetLayer("Buildings").Tiles[7, 1] = cave.Map.GetLayer("Buildings").Tiles[7, 2] = null;
        cave.setMapTile(7, 12, 0, "Buildings", "mine", "SkullDoor");
        MoveNpcs();
    }

    internal static void AddCabin(string name, int index)
    {
        var farm = Game1.getFarm();
        int x = 10 + 6 * index;
        farm.buildings.Add(new Building("Cabin", x, 2, 5, 3) { indoors = name });
        Warp(farm, x + 2, 5, name, 5, 10);
        Room(new Cabin(name), 12, 12, 5, 11, "Farm", x + 2, 6).furniture.Add(new TV("1466", new Vector2(8, 2)));
    }

    internal static void Place(Farmer who, string locationName, int x, int y, int facing = 2)
    {
        var location = Game1.getLocationFromName(locationName);
        who.currentLocation = location;
        who.Position = new Vector2(x, y) * 64;
        who.FacingDirection = facing;
        who.isSitting.Value = false;
        location.resetLocalState();
    }

    internal static void MoveNpcs()
    {
        // Only Pierre is moved, and he jumps straight to the last schedule stop whose time has
        // passed. A stop holds time, location, tile x, tile y and facing. Today's day name picks
        // the schedule, with the default one used when there is none. In the game, NPCs walk their
        // schedule routes over the day.
        if (Game1.getCharacterFromName("Pierre") is not { } pierre) return;
        var schedule = Game1.content.Load<Dictionary<string, string>>("Characters/schedules/Pierre");
        string[] stop = (schedule.GetValueOrDefault(Game1.shortDayNameFromDayOfSeason(Game1.dayOfMonth)) ?? schedule["default"])
            .Split('/').Select(s => s.Split(' ')).Last(p => int.Parse(p[0]) <= Game1.timeOfDay);
        pierre.currentLocation.characters.Remove(pierre);
        pierre.currentLocation = Game1.getLocationFromName(stop[1]);
        pierre.currentLocation.characters.Add(pierre);
        pierre.Position = new Vector2(int.Parse(stop[2]), int.Parse(stop[3])) * 64;
        pierre.FacingDirection = int.Parse(stop[4]);
    }

    private static T Add<T>(T location) where T : GameLocation
    {
        Game1.locations.Add(location);
        return location;
    }

    private static GameLocation Room(GameLocation room, int w, int h, int doorX, int doorY, string target, int tx, int ty)
    {
        Add(room).Fill(0, 0, w - 1, 1, "Buildings").Fill(0, 0, 0, h - 1, "Buildings").Fill(w - 1, 0, w - 1, h - 1, "Buildings").Fill(0, h - 1, w - 1, h - 1, "Buildings");
        room.Map.GetLayer("Buildings").Tiles[doorX, Math.Min(doorY, h - 1)] = null;
        Warp(room, doorX, doorY, target, tx, ty);
        return room;
    }

    private static void Warp(GameLocation from, int x, int y, string target, int tx, int ty) => from.warps.Add(new Warp(x, y, target, tx, ty, false));

    private static void Npc(GameLocation location, string name, int x, int y)
        => location.characters.Add(new NPC(name, new Vector2(x, y), Lines[name]) { currentLocation = location });
}
