// Stand-in of SMAPI's core (not SMAPI's code): loads the mod, starts the world, raises events per screen and runs console lines.
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Newtonsoft.Json;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Menus;

namespace StardewModdingAPI.Host;

/// <summary>
/// Drives one loaded mod against the stub game by turning console lines into game actions. After
/// each step, every screen's objects and location are compared with the last snapshot to raise
/// SMAPI-style events, with Context.ScreenId set per screen. Queued mod messages are then delivered
/// until none remain.
/// </summary>
public static class GameHost
{
    public static Mod Mod { get; private set; }
    public static object? Api { get; private set; }
    internal static ModHelper Helper;
    internal static ModEvents Events => (ModEvents)Helper.Events;
    internal static readonly HashSet<SButton> ButtonsDown = new();
    internal static readonly Queue<(ModMessageReceivedEventArgs Args, int From, long[]? To)> Messages = new();
    internal static ICursorPosition Cursor => CursorAt(Screens[Context.ScreenId].Cursor ?? Game1.player.GetGrabTile());
    private static readonly List<Screen> Screens = new();
    private static uint Ticks;
    private static int Active;

    public static void LoadMod(string modFolder)
    {
        modFolder = Path.GetFullPath(modFolder);
        Manifest manifest = JsonConvert.DeserializeObject<Manifest>(File.ReadAllText(Path.Combine(modFolder, "manifest.json")));
        Type type = Assembly.LoadFrom(Path.Combine(modFolder, manifest.EntryDll)).GetTypes().Single(type => type.IsSubclassOf(typeof(Mod)) && !type.IsAbstract);
        Mod = (Mod)Activator.CreateInstance(type);
        Mod.ModManifest = manifest;
        Mod.Monitor = new Monitor(manifest.Name);
        Mod.Helper = Helper = new ModHelper(modFolder, manifest);
        Mod.Entry(Helper);
        Api = Mod.GetApi();
    }

    public static void StartWorld()
    {
        Game1.NewWorld();
        Context.IsWorldReady = true;
        StartScreen();
        AfterStep();
    }

    public static void Tick(int n)
    {
        for (int i = 0; i < n; i++)
        {
            Game1.UpdateTick();
            Ticks++;
            // Only UpdateTicked is raised per tick, while SMAPI also raises UpdateTicking before
            // each game update.
            Raise(Events.GameLoop, "UpdateTicked", new UpdateTickedEventArgs { Ticks = Ticks });
            if (Ticks % 60 == 0) Raise(Events.GameLoop, "OneSecondUpdateTicked", new OneSecondUpdateTickedEventArgs());
            AfterStep();
        }
    }

    /// <summary>Runs one console line (a mod command or a game command); returns false for <c>quit</c>.</summary>
    public static bool Run(string line)
    {
        string[] words = Regex.Matches(line, "\"([^\"]*)\"|\\S+").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
        if (words.Length == 0) return true;
        string name = words[0];
        string[] args = words[1..];
        Context.ScreenId = Active;
        if (name == "quit") return false;
        if (Helper.Commands.TryGetValue(name, out Action<string, string[]> callback)) callback(name, args);
        else RunGameCommand(name, args);
        AfterStep();
        return true;
    }

    private static void RunGameCommand(string name, string[] args)
    {
        int I(int index) => int.Parse(args[index]);
        Vector2 T(int index) => new(I(index), I(index + 1));
        Farmer player = Game1.player;
        switch (name)
        {
            case "warp": Game1.warpFarmer(args[0], I(1), I(2), 2); break;
            case "walk": Walk(I(0), I(1)); break;
            case "press": Press(args[0].Split('+').Select(Enum.Parse<SButton>).ToArray(), args.Length > 2 ? T(1) : null); break;
            case "act": Press([SButton.MouseRight], T(0)); break;
            case "use": Press([SButton.MouseLeft], T(0)); break;
            case "pad": Press([ToSButton(Enum.Parse<Buttons>(args[0]))], null); break;
            case "give": Console.WriteLine(player.addItemToInventoryBool(ItemRegistry.Create(args[0], args.Length > 1 ? I(1) : 1)) ? $"[give] {args[0]}" : "[give] inventory full"); break;
            case "hold": player.CurrentToolIndex = int.TryParse(args[0], out int slot) && slot < player.Items.Count ? slot : player.Items.FindIndex(item => item?.QualifiedItemId == args[0] || item?.ItemId == args[0]); break;
            case "place": Place(ItemRegistry.Create(args[0]), T(1)); break;
            case "sit": player.isSitting.Value = true; break;
            case "time": AdvanceTime(I(0)); break;
            case "tick": Tick(args.Length > 0 ? I(0) : 1); break;
            case "sleep": Sleep(); break;
            case "menu": Game1.activeClickableMenu = new GameMenu(); break;
            case "tab": ((GameMenu)Game1.activeClickableMenu).changeTab(I(0)); break;
            case "click": Game1.activeClickableMenu.receiveLeftClick(I(0), I(1)); break;
            case "hover": Game1.activeClickableMenu.performHoverAction(I(0), I(1)); break;
            case "answer": ((DialogueBox)Game1.activeClickableMenu).Answer(I(0)); break;
            case "close": Game1.exitActiveMenu(); break;
            case "join": Join(args[0]); break;
            case "screen": Context.ScreenId = Active = I(0); Console.WriteLine($"[screen] {Active}: {Game1.player.Name}"); break;
            case "state": PrintState(); break;
            case "asset": PrintAsset(args[0], args.Length > 1 ? args[1] : null); break;
            case "api": CallApi(args); break;
            default: Console.WriteLine($"Unknown command '{name}'."); break;
        }
    }

    // Calls a method of the mod's GetApi(), or of a hosted module's: api [module key] <method> [args].
    private static void CallApi(string[] args)
    {
        object api = Api;
        if (api.GetType().GetMethod(args[0]) is null)
            (api, args) = (((IDictionary<string, Mod>)Mod.GetType().GetField("Loaded", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Mod))[args[0]].GetApi(), args[1..]);
        Console.WriteLine($"[api] {args[0]}: {JsonConvert.SerializeObject(api.GetType().GetMethod(args[0]).Invoke(api, BindingFlags.DoNotWrapExceptions, null, args[1..], null))}");
    }

    private static void Walk(int x, int y)
    {
        Farmer player = Game1.player;
        GameLocation location = player.currentLocation;
        while (player.TilePoint != new Point(x, y) && player.currentLocation == location)
        {
            Point step = new(Math.Sign(x - player.TilePoint.X), player.TilePoint.X != x ? 0 : Math.Sign(y - player.TilePoint.Y));
            if (!Game1.MovePlayer(step.X, step.Y)) { Console.Write("[walk] blocked; "); break; }
            Tick(12);
        }
        Console.WriteLine($"[walk] at {player.TilePoint.X},{player.TilePoint.Y} in {player.currentLocation.NameOrUniqueName}");
    }

    private static void Place(Item item, Vector2 tile)
    {
        Farmer player = Game1.player;
        Item held = player.TemporaryItem;
        player.TemporaryItem = item;
        Console.WriteLine(Game1.pressUseToolButton(tile) ? $"[place] {item.QualifiedItemId} at {tile.X},{tile.Y}" : "[place] can't place there");
        player.TemporaryItem = held;
    }

    private static void Press(SButton[] buttons, Vector2? tile)
    {
        Screens[Active].Cursor = tile ?? Game1.player.GetGrabTile();
        ICursorPosition cursor = Cursor;
        ButtonsDown.UnionWith(buttons);
        foreach (SButton button in buttons) Raise(Events.Input, "ButtonPressed", new ButtonPressedEventArgs { Button = button, Cursor = cursor }, Active);
        Raise(Events.Input, "ButtonsChanged", new ButtonsChangedEventArgs { Cursor = cursor }, Active);
        SButton[] down = buttons.Where(ButtonsDown.Contains).ToArray();
        // Buttons count as released right after the press handling, and no ButtonReleased event is
        // raised, while SMAPI raises one when a button comes up.
        ButtonsDown.Clear();
        foreach (SButton button in down)
        {
            if (Game1.activeClickableMenu != null)
            {
                if (button >= SButton.ControllerA) Game1.activeClickableMenu.receiveGamePadButton(ToButtons(button));
            }
            else if (button.IsUseToolButton()) Game1.pressUseToolButton(cursor.Tile);
            else if (button.IsActionButton()) Game1.pressActionButton(cursor.Tile);
        }
    }

    private static SButton ToSButton(Buttons button) => Enum.Parse<SButton>(button is Buttons.A or Buttons.B or Buttons.X or Buttons.Y or Buttons.Back or Buttons.Start ? "Controller" + button : button.ToString());
    private static Buttons ToButtons(SButton button) => Enum.Parse<Buttons>(button.ToString().Replace("Controller", ""));
    private static ICursorPosition CursorAt(Vector2 tile) => new CursorPosition(tile, tile);

    private static void AdvanceTime(int time)
    {
        while (Game1.timeOfDay < time)
        {
            Game1.performTenMinuteClockUpdate();
            Raise(Events.GameLoop, "TimeChanged", new TimeChangedEventArgs { NewTime = Game1.timeOfDay });
            AfterStep();
        }
    }

    private static void Sleep()
    {
        // No DayEnding or Saved event is raised around the save, unlike SMAPI, which raises
        // DayEnding before Saving and Saved after it.
        Raise(Events.GameLoop, "Saving", new SavingEventArgs());
        Game1.NewDay();
        Raise(Events.GameLoop, "DayStarted", new DayStartedEventArgs());
    }

    private static void Join(string name)
    {
        long id = Game1.AddFarmhand(name).UniqueMultiplayerID;
        // Only PeerConnected is raised, and only on screen 0, while SMAPI raises
        // PeerContextReceived for a joining player before it.
        Raise(Events.Multiplayer, "PeerConnected", new PeerConnectedEventArgs { Peer = new Peer(id) }, 0);
        StartScreen();
        Console.WriteLine($"[join] {name} on screen {Screens.Count - 1}");
    }

    private static void StartScreen()
    {
        int screen = Screens.Count;
        Context.ScreenId = screen;
        Screens.Add(new Screen { Player = Game1.player, Location = Game1.player.currentLocation });
        Watch(screen);
        Raise(Events.GameLoop, "SaveLoaded", new SaveLoadedEventArgs(), screen);
        Raise(Events.GameLoop, "DayStarted", new DayStartedEventArgs(), screen);
    }

    private static void AfterStep()
    {
        do
            for (int screen = 0; screen < Screens.Count; screen++) Watch(screen);
        while (DeliverMessages());
        Context.ScreenId = Active;
    }

    private static bool DeliverMessages()
    {
        if (Messages.Count == 0) return false;
        while (Messages.TryDequeue(out var message))
            for (int screen = 0; screen < Screens.Count; screen++)
                if (screen != message.From && (message.To == null || message.To.Contains(Screens[screen].Player.UniqueMultiplayerID)))
                    Raise(Events.Multiplayer, "ModMessageReceived", message.Args, screen);
        return true;
    }

    private static void Watch(int screen)
    {
        Context.ScreenId = screen;
        Screen state = Screens[screen];
        foreach (GameLocation location in Game1.locations.Concat(Screens.Select(s => s.Player.currentLocation)).Distinct())
        {
            Dictionary<Vector2, StardewValley.Object> now = location.objects.Pairs.ToDictionary();
            if (state.Objects.TryGetValue(location, out var old))
            {
                var added = now.Where(pair => old.GetValueOrDefault(pair.Key) != pair.Value).ToList();
                var removed = old.Where(pair => now.GetValueOrDefault(pair.Key) != pair.Value).ToList();
                if (added.Count + removed.Count > 0) Raise(Events.World, "ObjectListChanged", new ObjectListChangedEventArgs { Location = location, Added = added, Removed = removed }, screen);
            }
            state.Objects[location] = now;
        }
        if (state.Location != state.Player.currentLocation)
        {
            state.Location = state.Player.currentLocation;
            // SMAPI's Warped event also reports the location that was left, which is not set here.
            Raise(Events.Player, "Warped", new WarpedEventArgs { Player = state.Player, NewLocation = state.Location, IsLocalPlayer = true }, screen);
        }
    }

    /// <summary>Raises a mod event on the given screens (all screens when none given), with <see cref="Context.ScreenId"/> set to each; a failing handler is logged as SMAPI does.</summary>
    internal static void Raise(object group, string name, EventArgs args, params int[] screens)
    {
        int previous = Context.ScreenId;
        foreach (int screen in screens.Length > 0 ? screens : Enumerable.Range(0, Screens.Count))
        {
            Context.ScreenId = screen;
            if (group.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(group) is not Delegate handlers) continue;
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try { handler.DynamicInvoke(null, args); }
                catch (TargetInvocationException ex) { Console.WriteLine($"[SMAPI] [Error] {Mod.ModManifest.Name} failed in the {group.GetType().Name[..^6]}.{name} event: {ex.InnerException}"); }
            }
        }
        Context.ScreenId = previous;
    }

    private static void PrintState()
    {
        Farmer player = Game1.player;
        Console.WriteLine($"[state] screen {Active}: {player.Name} ({player.UniqueMultiplayerID}) in {player.currentLocation.NameOrUniqueName} at {player.TilePoint.X},{player.TilePoint.Y} facing {player.FacingDirection}; {Game1.timeOfDay} {Game1.Date.Season} {Game1.dayOfMonth} Y{Game1.year}; {player.Money}g");
        Console.WriteLine("[state] items: " + string.Join(", ", player.Items.Select((item, slot) => item == null ? null : $"{slot}:{item.QualifiedItemId} {item.DisplayName} x{item.Stack}{(slot == player.CurrentToolIndex ? " (held)" : "")}").Where(text => text != null)));
        Console.WriteLine($"[state] hat: {player.hat.Value?.DisplayName}; cursor: {player.CursorSlotItem?.DisplayName}; temporary: {player.TemporaryItem?.DisplayName}");
        if (Game1.activeClickableMenu != null) PrintMenu(Game1.activeClickableMenu, "[state] menu: ");
    }

    private static void PrintMenu(IClickableMenu menu, string label, string indent = "")
    {
        Console.WriteLine($"{indent}{label}{menu.GetType().Name} at {menu.xPositionOnScreen},{menu.yPositionOnScreen} size {menu.width}x{menu.height}");
        foreach (FieldInfo field in menu.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            object value = field.GetValue(menu);
            if (value is IClickableMenu child && child != menu) PrintMenu(child, field.Name + ": ", indent + "  ");
            if (field.Name.StartsWith("hover") && value is string { Length: > 0 } text) Console.WriteLine($"{indent}  {field.Name}: {text}");
            IEnumerable<ClickableComponent> components = value switch { ClickableComponent one => [one], IEnumerable<ClickableComponent> list => list, _ => null };
            if (components != null && field.Name != nameof(IClickableMenu.allClickableComponents))
                Console.WriteLine($"{indent}  {field.Name}: " + string.Join(" ", components.Select(c => $"{c.name}@{c.bounds.Center.X},{c.bounds.Center.Y}")));
        }
        if (menu is GameMenu game) PrintMenu(game.pages[game.currentTab], $"page {game.currentTab}: ", indent + "  ");
    }

    private static void PrintAsset(string name, string? key)
    {
        object asset = Game1.content.Load<object>(name);
        Console.WriteLine($"[asset] {name}{(key == null ? "" : $" [{key}]")}: {JsonConvert.SerializeObject(key == null ? asset : ((System.Collections.IDictionary)asset)[key])}");
    }

    private sealed class Screen
    {
        public Farmer Player;
        public GameLocation Location;
        public Vector2? Cursor;
        public readonly Dictionary<GameLocation, Dictionary<Vector2, StardewValley.Object>> Objects = new();
    }

    private sealed record CursorPosition(Vector2 Tile, Vector2 GrabTile) : ICursorPosition;
    private sealed record Peer(long PlayerID) : IMultiplayerPeer;
}
