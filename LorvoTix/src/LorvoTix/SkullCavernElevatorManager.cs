using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Locations;
using StardewValley.Menus;

using Location = xTile.Dimensions.Location;

// ReSharper disable once CheckNamespace
namespace LorvoTix;

/// <summary>
/// Adds a daily Skull Cavern elevator reached through a panel beside the cave's entrance.
/// Progress is stored on the host and advances each time a player reaches a fifth floor.
/// </summary>
internal sealed class SkullCavernElevatorManager
{
    /// <summary>
    /// Stored on the host player as "day:checkpoint". A value from another day reads as 0.
    /// </summary>
    private const string ProgressKey = "garnovex.LorvoTix/SkullCavernElevator";
    private const string ProgressMessage = "SkullCavernElevatorProgress";
    private static readonly MethodInfo PrepareElevator = AccessTools.Method(typeof(MineShaft), "prepareElevator");
    private static readonly MethodInfo SetElevatorLit = AccessTools.Method(typeof(MineShaft), "setElevatorLit");
    /// <summary>
    /// The static Harmony patches reach the manager through this; the most recently constructed
    /// instance wins.
    /// </summary>
    private static SkullCavernElevatorManager? Instance;

    private readonly IModHelper Helper;
    private readonly IMonitor Monitor;
    private readonly IManifest Manifest;
    private readonly Harmony Harmony;
    private Point? LobbyPanelTile;

    /// <summary>Carries a guest's checkpoint for the current day to the host.</summary>
    private sealed record ProgressUpdate(int Day, int Floor);

    public SkullCavernElevatorManager(IModHelper helper, IMonitor monitor, IManifest manifest, Harmony harmony)
    {
        Helper = helper;
        Monitor = monitor;
        Manifest = manifest;
        Harmony = harmony;
        Instance = this;

        // Let the native level reset run before adding the elevator to every fifth floor.
        harmony.Patch(
            AccessTools.Method(typeof(MineShaft), "resetLocalState"),
            postfix: new HarmonyMethod(typeof(SkullCavernElevatorManager), nameof(AfterMineReset)));
        harmony.Patch(
            original: AccessTools.Method(typeof(MineShaft), nameof(MineShaft.checkAction)),
            prefix: new HarmonyMethod(typeof(SkullCavernElevatorManager), nameof(BeforeMineAction)));
        harmony.Patch(
            original: AccessTools.Method(typeof(GameLocation), nameof(GameLocation.checkAction)),
            prefix: new HarmonyMethod(typeof(SkullCavernElevatorManager), nameof(BeforeLocationAction)));
        helper.Events.GameLoop.DayStarted += OnDayStarted;
        helper.Events.Player.Warped += OnWarped;
        helper.Events.Display.RenderedWorld += OnRenderedWorld;
        helper.Events.Multiplayer.ModMessageReceived += OnModMessageReceived;
    }

    /// <summary>Rounds a displayed Skull Cavern floor down to its five-floor checkpoint.</summary>
    internal static int CheckpointForDisplayedFloor(int floor) => Math.Max(0, floor / 5 * 5);

    /// <summary>Returns the exact mine ID vanilla uses for a displayed Skull Cavern floor.</summary>
    internal static int ToMineLevel(int displayedFloor) => 120 + displayedFloor;

    /// <summary>Computed checks of the patches, the floor arithmetic and the progress-request policy.</summary>
    internal IDictionary<string, bool> GetValidationStatus()
    {
        // Must list the same methods the constructor patches, or PatchesOwned reports the wrong
        // set.
        MethodInfo[] patched = [AccessTools.Method(typeof(MineShaft), "resetLocalState"), AccessTools.Method(typeof(MineShaft), nameof(MineShaft.checkAction)), AccessTools.Method(typeof(GameLocation), nameof(GameLocation.checkAction))];
        // Policy examples: floor 17 rounds to 15, so a request for 15 on day 3 passes. A request
        // for the wrong day, for 20, or with no sender fails.
        return new Dictionary<string, bool>
        {
            ["PatchesOwned"] = patched.All(method => Harmony.GetPatchInfo(method)?.Owners.Contains(Harmony.Id) == true),
            ["CheckpointRounding"] = CheckpointForDisplayedFloor(14) == 10 && CheckpointForDisplayedFloor(15) == 15 && CheckpointForDisplayedFloor(-3) == 0,
            ["MineLevel"] = ToMineLevel(5) == 125,
            ["ProgressPolicy"] = SkullCavernProgressRequestPolicy.IsValid(true, true, 17, 3, 3, 15)
                && !SkullCavernProgressRequestPolicy.IsValid(true, true, 17, 2, 3, 15)
                && !SkullCavernProgressRequestPolicy.IsValid(true, true, 17, 3, 3, 20)
                && !SkullCavernProgressRequestPolicy.IsValid(false, false, -1, 3, 3, 15)
        };
    }

    /// <summary>
    /// mineLevel above 120 with mine area 121 marks Skull Cavern. Displayed floor = mineLevel -
    /// 120, so level 125 is floor 5.
    /// </summary>
    private static bool IsSkullFloor(MineShaft mine)
        => mine.mineLevel > 120 && mine.mineLevel != 77377 && mine.getMineArea(-1) == 121;

    private void OnDayStarted(object? sender, DayStartedEventArgs e)
    {
        // The panel position is recomputed after each day starts.
        LobbyPanelTile = null;

        // Progress only lasts for one day, so the host resets it each morning.
        if (Context.IsMainPlayer)
            WriteProgress(0);
    }

    private void OnWarped(object? sender, WarpedEventArgs e)
    {
        if (e.NewLocation.NameOrUniqueName == "SkullCave")
            LobbyPanelTile = FindLobbyPanel(e.NewLocation);

        // Reaching floor 17 records checkpoint 15.
        if (e.NewLocation is MineShaft mine && IsSkullFloor(mine))
            RecordCheckpoint(CheckpointForDisplayedFloor(mine.mineLevel - 120));
    }

    private void OnModMessageReceived(object? sender, ModMessageReceivedEventArgs e)
    {
        // Only the host stores progress, and only from this mod's own progress messages.
        if (!Context.IsMainPlayer || e.FromModID != Manifest.UniqueID || e.Type != ProgressMessage)
            return;

        var update = e.ReadAs<ProgressUpdate>();
        // The sender's floor is taken from the host's view of that farmer, not from the message.
        var senderFarmer = Game1.getOnlineFarmers().FirstOrDefault(candidate => candidate.UniqueMultiplayerID == e.FromPlayerID);
        var mine = senderFarmer?.currentLocation as MineShaft;
        var isSkullFloor = mine is not null && IsSkullFloor(mine);
        // -1 stands for "not on a Skull floor"; the policy rejects it regardless.
        var floor = isSkullFloor ? mine!.mineLevel - 120 : -1;

        // Checkpoints must belong to the current day and match the Skull Cavern floor the sender is on.
        if (!SkullCavernProgressRequestPolicy.IsValid(senderFarmer is not null, isSkullFloor, floor, update.Day, Game1.Date.TotalDays, update.Floor))
        {
            Monitor.Log($"Ignored an invalid Skull Cavern elevator progress request from player {e.FromPlayerID}.", LogLevel.Warn);
            return;
        }

        // Taking the max keeps delayed messages from rolling progress back.
        WriteProgress(Math.Max(ReadProgress(), update.Floor));
    }

    private void RecordCheckpoint(int checkpoint)
    {
        // A checkpoint at or below stored progress is dropped, so repeat warps don't resend
        // messages.
        if (checkpoint <= ReadProgress())
            return;

        if (Context.IsMainPlayer)
            WriteProgress(checkpoint);
        else
            Helper.Multiplayer.SendMessage(new ProgressUpdate(Game1.Date.TotalDays, checkpoint), ProgressMessage, new[] { Manifest.UniqueID });
    }

    private int ReadProgress()
    {
        if (!Context.IsWorldReady || !Game1.MasterPlayer.modData.TryGetValue(ProgressKey, out var saved))
            return 0;

        var parts = saved.Split(':');
        // Example: "17:15" read on day 17 gives 15. A stale day, a malformed value or a negative
        // floor give 0, even before DayStarted resets it.
        return parts.Length == 2 && int.TryParse(parts[0], out var day) && day == Game1.Date.TotalDays && int.TryParse(parts[1], out var floor)
            ? Math.Max(0, floor)
            : 0;
    }

    /// <summary>
    /// Only host-side paths call this. The floor is rounded down first, so 17 is stored as 15.
    /// </summary>
    private void WriteProgress(int floor)
        => Game1.MasterPlayer.modData[ProgressKey] = $"{Game1.Date.TotalDays}:{CheckpointForDisplayedFloor(floor)}";

    private static void AfterMineReset(MineShaft __instance)
    {
        // Only every fifth Skull floor (5, 10, 15, ...) gets an elevator.
        if (Instance is null || !IsSkullFloor(__instance) || (__instance.mineLevel - 120) % 5 != 0)
            return;

        // This uses the game's built-in elevator rather than creating a separate exit.
        try
        {
            // The elevator is prepared before it is lit. Reflection failures are logged rather
            // than thrown, so the level reset still completes.
            PrepareElevator.Invoke(__instance, null);
            SetElevatorLit.Invoke(__instance, null);
            // RecordCheckpoint ignores a checkpoint already stored, so this and OnWarped don't
            // double-write.
            Instance.RecordCheckpoint(__instance.mineLevel - 120);
        }
        catch (Exception ex)
        {
            Instance.Monitor.Log($"Couldn't prepare the Skull Cavern elevator on floor {__instance.mineLevel - 120}: {ex.GetBaseException().Message}", LogLevel.Error);
        }
    }

    private static bool BeforeMineAction(MineShaft __instance, Location tileLocation, Farmer who, ref bool __result)
    {
        // Any other tile, player or location falls through to the game's own handler.
        if (Instance is null || !who.IsLocalPlayer || !IsSkullFloor(__instance) || __instance.getTileIndexAt(tileLocation, "Buildings", "mine") != 112)
            return true;

        Instance.OpenMenu();
        // Reports the action as handled and skips the original method.
        __result = true;
        return false;
    }

    private static bool BeforeLocationAction(GameLocation __instance, Location tileLocation, Farmer who, ref bool __result)
    {
        if (Instance is null || !who.IsLocalPlayer || __instance.NameOrUniqueName != "SkullCave")
            return true;

        // Found lazily in case the panel hasn't been drawn yet.
        Instance.LobbyPanelTile ??= Instance.FindLobbyPanel(__instance);
        if (Instance.LobbyPanelTile is not { } elevatorTile || tileLocation.X != elevatorTile.X || tileLocation.Y != elevatorTile.Y)
            return true;

        Instance.OpenMenu();
        __result = true;
        return false;
    }

    private void OpenMenu()
    {
        var checkpoint = ReadProgress();
        // With no checkpoint for today, a message is shown instead of the menu.
        if (checkpoint == 0)
            Game1.drawObjectDialogue(Helper.Translation.Get("elevator.none"));
        else
            Game1.activeClickableMenu = new SkullCavernElevatorMenu(checkpoint, Helper.Translation);
    }

    private Point? FindLobbyPanel(GameLocation location)
    {
        // Prefer the warp back to the desert, falling back to any warp.
        var warp = location.warps.FirstOrDefault(warp => warp.TargetName.Equals("Desert", StringComparison.OrdinalIgnoreCase))
                   ?? location.warps.FirstOrDefault();
        // No warp or no Buildings layer means no panel, and clicks in the lobby behave normally.
        if (warp is null || location.Map.GetLayer("Buildings") is not { } buildings)
            return null;

        var exit = new Point(warp.X, warp.Y);
        for (var radius = 1; radius <= 8; radius++)
        {
            // The loops clamp a square to the map; the distance test below keeps only the diamond
            // ring at this radius.
            for (var y = Math.Max(0, exit.Y - radius); y <= Math.Min(buildings.LayerHeight - 1, exit.Y + radius); y++)
            {
                for (var x = Math.Max(0, exit.X - radius); x <= Math.Min(buildings.LayerWidth - 1, exit.X + radius); x++)
                {
                    // The tile below must exist and be passable so the panel can be reached from
                    // it.
                    if (Math.Abs(x - exit.X) + Math.Abs(y - exit.Y) != radius || buildings.Tiles[x, y] is null
                        || location.doesTileHaveProperty(x, y, "Action", "Buildings") is not null
                        || location.doesTileHaveProperty(x, y, "TouchAction", "Back") is not null
                        || y + 1 >= buildings.LayerHeight
                        || !location.isTilePassable(new Vector2(x, y + 1)))
                        continue;

                    // The first free wall tile in expanding rings around the exit, with walkable ground below it.
                    return new Point(x, y);
                }
            }
        }

        // No qualifying tile within 8 tiles of the exit leaves the lobby without a panel.
        return null;
    }

    // Draws the lobby elevator panel.
    private void OnRenderedWorld(object? sender, RenderedWorldEventArgs e)
    {
        if (Game1.currentLocation?.NameOrUniqueName != "SkullCave")
            return;
        LobbyPanelTile ??= FindLobbyPanel(Game1.currentLocation);
        if (LobbyPanelTile is not { } tile)
            return;

        // Layer depth follows the tile row, like other world objects.
        var panel = Game1.GlobalToLocal(Game1.viewport, new Vector2(tile.X * 64, tile.Y * 64 - 32));
        // Example: tile row 10 gives 11 * 64 / 10000 = 0.0704. The 0.999 cap leaves room for the
        // +.0003 offsets that stack the four draws in order.
        var depth = Math.Min(0.999f, (tile.Y + 1) * 64 / 10000f);
        e.SpriteBatch.Draw(Game1.staminaRect, new Rectangle((int)panel.X, (int)panel.Y, 64, 96), null, new Color(31, 36, 45), 0, Vector2.Zero, SpriteEffects.None, depth);
        e.SpriteBatch.Draw(Game1.staminaRect, new Rectangle((int)panel.X + 4, (int)panel.Y + 4, 56, 88), null, new Color(103, 112, 125), 0, Vector2.Zero, SpriteEffects.None, depth + .0001f);
        e.SpriteBatch.Draw(Game1.staminaRect, new Rectangle((int)panel.X + 31, (int)panel.Y + 4, 2, 88), null, new Color(45, 50, 58), 0, Vector2.Zero, SpriteEffects.None, depth + .0002f);
        e.SpriteBatch.Draw(Game1.mouseCursors, panel + new Vector2(44, 44), new Rectangle(256, 256, 10, 10), Color.White, 0, Vector2.Zero, 2f, SpriteEffects.None, depth + .0003f);
    }
}

/// <summary>Decides whether a farmhand's checkpoint message may be stored on the host.</summary>
internal static class SkullCavernProgressRequestPolicy
{
    /// <summary>The sender is online on a Skull Cavern floor, the message is for today, and its checkpoint is the one of the floor the sender is on.</summary>
    public static bool IsValid(bool hasSender, bool isSkullFloor, int senderFloor, int requestDay, int today, int requestFloor)
        => hasSender && isSkullFloor && requestDay == today && requestFloor > 0
           && requestFloor == SkullCavernElevatorManager.CheckpointForDisplayedFloor(senderFloor);
}
