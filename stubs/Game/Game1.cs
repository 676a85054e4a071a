// Stand-in of Stardew Valley's Game1 (not the game's code): per-screen state, a small world built in code, and the player's actions.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley.GameData.BigCraftables;
using StardewValley.GameData.Objects;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using SContext = StardewModdingAPI.Context;

namespace StardewValley;

public class Game1
{
    private sealed class Screen { public Farmer player; public IClickableMenu menu; public Action afterDialogues; }
    private static readonly List<Screen> screens = new();
    private static Screen S => SContext.ScreenId < screens.Count ? screens[SContext.ScreenId] : null;

    public const int tileSize = 64;
    public static Farmer player => S?.player;
    public static Farmer MasterPlayer => screens.Count > 0 ? screens[0].player : null;
    public static GameLocation currentLocation => player?.currentLocation;
    public static IClickableMenu activeClickableMenu { get => S?.menu; set { if (S != null) S.menu = value; } }
    public static Action afterDialogues { get => S?.afterDialogues; set { if (S != null) S.afterDialogues = value; } }
    public static bool dialogueUp => activeClickableMenu is DialogueBox;
    public static bool eventUp, uiMode;
    public static Event CurrentEvent;
    public static Minigames.IMinigame currentMinigame;
    public static Events.FarmEvent farmEvent;
    public static int year = 1, dayOfMonth = 1, timeOfDay = 600;
    public static Season season;
    public static WorldDate Date => new(year, season, dayOfMonth);
    public static ulong uniqueIDForThisGame = 270415061UL;
    /// <summary>
    /// Fixed at 1280 by 720 in this stub, while the game's UI viewport follows the window size and
    /// UI scale.
    /// </summary>
    public static xTile.Dimensions.Rectangle uiViewport => new(0, 0, 1280, 720);
    public static xTile.Dimensions.Rectangle viewport
    {
        get
        {
            if (currentLocation?.Map.Layers[0] is not { } back) return uiViewport;
            int x = Math.Clamp((int)player.Position.X + 32 - 640, 0, Math.Max(0, back.LayerWidth * 64 - 1280));
            int y = Math.Clamp((int)player.Position.Y + 32 - 360, 0, Math.Max(0, back.LayerHeight * 64 - 720));
            return new(x, y, 1280, 720);
        }
    }
    public static SpriteBatch spriteBatch;
    public static Texture2D staminaRect, mouseCursors, menuTexture, objectSpriteSheet;
    public static SpriteFont smallFont, dialogueFont;
    public static Color textColor = new(34, 17, 34);
    public static GameTime currentGameTime = new();
    public static LocalizedContentManager content = new();
    public static IDictionary<string, BigCraftableData> bigCraftableData = new Dictionary<string, BigCraftableData>();
    public static IDictionary<string, ObjectData> objectData = new Dictionary<string, ObjectData>();
    public static IList<GameLocation> locations = new List<GameLocation>();
    public static Multiplayer Multiplayer { get; } = new();
    public static FarmerTeam team = new();

    public static IEnumerable<Farmer> getAllFarmers() => screens.Select(s => s.player).ToList();
    /// <summary>
    /// Returns every farmer in this stub, unlike the game, which leaves out farmhands who are
    /// offline.
    /// </summary>
    public static IEnumerable<Farmer> getOnlineFarmers() => getAllFarmers();
    public static Farm getFarm() => (Farm)getLocationFromName("Farm");
    public static GameLocation getLocationFromName(string name)
    {
        if (locations.FirstOrDefault(l => l.NameOrUniqueName == name) is { } found) return found;
        if (name == null || !name.StartsWith("UndergroundMine") || !int.TryParse(name[15..], out int level)) return null;
        var mine = MineShaft.activeMines.FirstOrDefault(m => m.mineLevel == level);
        if (mine == null) MineShaft.activeMines.Add(mine = new MineShaft(level));
        return mine;
    }
    /// <summary>
    /// mustBeVillager is ignored here, while the game uses it to skip characters that are not
    /// villagers.
    /// </summary>
    public static NPC getCharacterFromName(string name, bool mustBeVillager = true)
        => locations.SelectMany(l => l.characters).FirstOrDefault(n => n.Name == name);
    /// <summary>
    /// Writes the message to the console instead of showing it on screen as the game does.
    /// </summary>
    public static void addHUDMessage(HUDMessage message) => Console.WriteLine("[hud] " + message.message);
    public static void showRedMessage(string message) => addHUDMessage(new HUDMessage(message, HUDMessage.error_type));
    public static void drawObjectDialogue(string dialogue) => activeClickableMenu = new DialogueBox(dialogue);
    public static Vector2 GlobalToLocal(xTile.Dimensions.Rectangle viewport, Vector2 globalPosition) => globalPosition - new Vector2(viewport.X, viewport.Y);
    /// <summary>
    /// Returns the text unchanged, while the game inserts line breaks so that it fits the given
    /// width in that font.
    /// </summary>
    public static string parseText(string text, SpriteFont whichFont, int width) => text;
    /// <summary>
    /// Assumes 24 tiles per row and ignores the texture's width, which the game uses to find the
    /// tile's row and column.
    /// </summary>
    public static Rectangle getSourceRectForStandardTileSheet(Texture2D tileSheet, int tilePosition, int width = 16, int height = 16) => new(tilePosition % 24 * width, tilePosition / 24 * height, width, height);
    /// <summary>
    /// Plays nothing and always reports success, unlike the game, which plays the named sound cue.
    /// </summary>
    public static bool playSound(string cueName) => true;
    /// <summary>
    /// Only writes a console message, while the game drops the item as debris in the location.
    /// </summary>
    public static void createItemDebris(Item item, Vector2 pixelOrigin, int direction) => Console.WriteLine($"[hud] {item.DisplayName} fell on the ground.");
    public static string shortDayNameFromDayOfSeason(int dayOfSeason) => new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" }[(dayOfSeason - 1) % 7];
    public static string getTimeOfDayString(int time) => $"{(time / 100 % 12 == 0 ? 12 : time / 100 % 12)}:{time % 100:00} {(time % 2400 < 1200 ? "am" : "pm")}";

    public static void exitActiveMenu()
    {
        var menu = activeClickableMenu;
        activeClickableMenu = null;
        if (menu is DialogueBox && afterDialogues is { } after)
        {
            afterDialogues = null;
            after();
        }
    }

    /// <summary>Stand-in: a new save (spring 1, year 1, 6:00) with the host in the FarmHouse on screen 0.</summary>
    public static void NewWorld()
    {
        screens.Clear(); locations.Clear(); MineShaft.activeMines.Clear(); team = new();
        year = dayOfMonth = 1; season = Season.Spring; timeOfDay = 600;
        objectData = DataLoader.Objects(content);
        bigCraftableData = DataLoader.BigCraftables(content);
        World.Build();
        var host = new Farmer("Farmer", Multiplayer.getNewID(), "FarmHouse");
        screens.Add(new Screen { player = host });
        World.Place(host, "FarmHouse", 5, 9);
    }

    /// <summary>Stand-in: a farmhand with their own Cabin on the Farm, played on the next screen.</summary>
    public static Farmer AddFarmhand(string name)
    {
        var who = new Farmer(name, Multiplayer.getNewID(), "Cabin" + (screens.Count == 1 ? "" : screens.Count));
        World.AddCabin(who.homeLocation, screens.Count);
        screens.Add(new Screen { player = who });
        World.Place(who, who.homeLocation, 5, 9);
        return who;
    }

    /// <summary>
    /// Places the player at once in this stub, unlike the game, which fades the screen out and
    /// warps afterwards.
    /// </summary>
    public static void warpFarmer(string locationName, int tileX, int tileY, int facingDirection)
    {
        if (getLocationFromName(locationName) is { } location)
            World.Place(player, location.NameOrUniqueName, tileX, tileY, facingDirection);
    }

    public static void enterMine(int whatLevel) => warpFarmer("UndergroundMine" + whatLevel, 6, 6, 2);

    /// <summary>Stand-in: one tile step of the current player; false when blocked.</summary>
    public static bool MovePlayer(int dx, int dy)
    {
        var who = player;
        var location = who.currentLocation;
        who.FacingDirection = dy < 0 ? 0 : dx > 0 ? 1 : dy > 0 ? 2 : 3;
        who.isSitting.Value = false;
        int x = who.TilePoint.X + dx, y = who.TilePoint.Y + dy;
        if (location.warps.FirstOrDefault(w => w.X == x && w.Y == y) is { } warp)
        {
            warpFarmer(warp.TargetName, warp.TargetX, warp.TargetY, who.FacingDirection);
            return true;
        }
        if (location.isCollidingPosition(new Rectangle(x * 64 + 8, y * 64 + 8, 48, 48), viewport, true, 0, false, who))
            return false;
        who.Position = new Vector2(x, y) * 64;
        return true;
    }

    public static bool pressActionButton(Vector2 tile)
    {
        tile = Reach(player, tile);
        return currentLocation.checkAction(new xTile.Dimensions.Location((int)tile.X, (int)tile.Y), viewport, player);
    }

    public static bool pressUseToolButton(Vector2 tile)
    {
        var who = player;
        var location = who.currentLocation;
        if (who.CurrentItem is Tool and not (Tools.Pan or Tools.FishingRod)) tile = Reach(who, tile);
        else Face(who, tile);
        who.lastClick = tile * 64 + new Vector2(32, 32);
        switch (who.CurrentItem)
        {
            case Tool tool when !who.UsingTool:
                tool.lastUser = who;
                who.toolBeingUsed = tool;
                who.UsingTool = true;
                if (!tool.beginUsing(location, (int)who.lastClick.X, (int)who.lastClick.Y, who)) who.UsingTool = false;
                return true;
            case Object seed when Crop.Data.ContainsKey(seed.ItemId):
                if (!location.terrainFeatures.TryGetValue(tile, out var feature) || feature is not HoeDirt dirt || !dirt.plant(seed.ItemId, who, false)) return false;
                who.reduceActiveItemByOne();
                return true;
            case Object obj:
                if (!location.CanItemBePlacedHere(tile, false, CollisionMask.All, CollisionMask.None, false)) return false;
                location.objects[tile] = obj.ItemId switch
                {
                    "322" or "323" or "324" or "298" => new Fence(tile, obj.ItemId, false),
                    "325" => new Fence(tile, "322", true),
                    _ => ItemRegistry.Create<Object>(obj.QualifiedItemId)
                };
                who.reduceActiveItemByOne();
                return true;
        }
        return false;
    }

    private static void Face(Farmer who, Vector2 tile)
    {
        var d = tile - who.Tile;
        if (d != Vector2.Zero) who.FacingDirection = Math.Abs(d.X) > Math.Abs(d.Y) ? (d.X > 0 ? 1 : 3) : (d.Y > 0 ? 2 : 0);
    }

    private static Vector2 Reach(Farmer who, Vector2 tile)
    {
        Face(who, tile);
        return Math.Max(Math.Abs(tile.X - who.Tile.X), Math.Abs(tile.Y - who.Tile.Y)) <= 1 ? tile : who.GetGrabTile();
    }

    /// <summary>Stand-in: one update tick (1/60 s) of every screen's farmer animation and menu.</summary>
    public static void UpdateTick()
    {
        var step = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 60);
        currentGameTime = new GameTime(currentGameTime.TotalGameTime + step, step);
        int saved = SContext.ScreenId;
        for (int i = 0; i < screens.Count; i++)
        {
            SContext.ScreenId = i;
            screens[i].player.FarmerSprite.Update(step.TotalMilliseconds);
            screens[i].menu?.update(currentGameTime);
        }
        SContext.ScreenId = saved;
    }

    /// <summary>
    /// Only advances the clock and moves NPCs here, while the game's ten-minute update also updates
    /// locations and their objects.
    /// </summary>
    public static void performTenMinuteClockUpdate()
    {
        timeOfDay += timeOfDay % 100 == 50 ? 50 : 10;
        World.MoveNpcs();
    }

    /// <summary>Stand-in: the next morning (6:00); dirt dries, farmers wake at home.</summary>
    public static void NewDay()
    {
        if (++dayOfMonth > 28)
        {
            dayOfMonth = 1;
            if (season == Season.Winter) { season = Season.Spring; year++; }
            else season++;
        }
        timeOfDay = 600;
        MineShaft.activeMines.Clear();
        foreach (var location in locations)
            foreach (var dirt in location.terrainFeatures.Values.OfType<HoeDirt>())
                dirt.dayUpdate();
        foreach (var who in getAllFarmers())
        {
            foreach (var friendship in who.friendshipData.Values) friendship.TalkedToToday = false;
            World.Place(who, who.homeLocation, 5, 9);
        }
        World.MoveNpcs();
    }
}
