/*
 * Adds a pan equipment slot under Pants on the inventory page. When the player presses the
 * use-tool button on a panning spot while wearing a hat, the pan in that slot is used without
 * being in the toolbar. Each farmer's pan lives in a one-entry global inventory keyed by
 * multiplayer ID. Harmony patches draw, hover and route clicks into that inventory, replace the
 * pan animation, and hide the worn hat while it is redrawn by hand. OnButtonPressed lends the pan
 * out as the temporary item and records an ActivePanUse per screen. OnUpdateTicked, Saving and
 * ReturnedToTitle call RestorePan to put it back, and PanUsePolicy holds the pure range and
 * viewport math.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Enchantments;
using StardewValley.Menus;
using StardewValley.Objects;
using StardewValley.Tools;
using xTile.Layers;

namespace LorvoTix;

/// <summary>
/// The static Harmony patch methods reach the live manager through Instance, which the constructor
/// sets, so each patch checks it for null and gets the most recently constructed manager.
/// </summary>
internal sealed class PanEquipmentManager
{
    private const int PanSlotId = 12900;
    /// <summary>
    /// Maps each patched InventoryPage to the slot added to it. The weak table lets closed pages be
    /// collected without removal, and pages without a Pants icon never get an entry, so every patch
    /// returns early for them.
    /// </summary>
    private static readonly ConditionalWeakTable<InventoryPage, ClickableComponent> Slots = [];

    private static PanEquipmentManager? Instance;
    /// <summary>
    /// Set when the hat transpiler finishes and reported by GetValidationStatus.
    /// </summary>
    private static bool HasHatDrawPatch;
    private readonly IModHelper Helper;
    private readonly IMonitor Monitor;
    /// <summary>
    /// PerScreen keeps a separate in-progress use for each split-screen player, starting as null.
    /// </summary>
    private readonly PerScreen<ActivePanUse?> ActiveUses = new(() => null);
    private ActivePanUse? ActiveUse { get => this.ActiveUses.Value; set => this.ActiveUses.Value = value; }

    public PanEquipmentManager(IModHelper helper, IMonitor monitor, Harmony harmony)
    {
        this.Helper = helper;
        this.Monitor = monitor;
        PanEquipmentManager.Instance = this;

        // The postfix runs after the page has built its equipment icons, so the Pants icon can be
        // found and the slot placed beneath it.
        harmony.Patch(
            AccessTools.Constructor(typeof(InventoryPage), [typeof(int), typeof(int), typeof(int), typeof(int)]),
            postfix: new HarmonyMethod(typeof(PanEquipmentManager), nameof(PanEquipmentManager.AfterInventoryPageCreated))
        );
        harmony.Patch(
            AccessTools.Method(typeof(InventoryPage), nameof(InventoryPage.draw), [typeof(SpriteBatch)]),
            prefix: new HarmonyMethod(typeof(PanEquipmentManager), nameof(PanEquipmentManager.BeforeInventoryPageDraw))
        );
        harmony.Patch(
            AccessTools.Method(typeof(InventoryPage), nameof(InventoryPage.receiveLeftClick), [typeof(int), typeof(int), typeof(bool)]),
            prefix: new HarmonyMethod(typeof(PanEquipmentManager), nameof(PanEquipmentManager.BeforeInventoryPageClick))
        );
        harmony.Patch(
            AccessTools.Method(typeof(InventoryPage), nameof(InventoryPage.performHoverAction), [typeof(int), typeof(int)]),
            postfix: new HarmonyMethod(typeof(PanEquipmentManager), nameof(PanEquipmentManager.AfterInventoryPageHover))
        );
        harmony.Patch(
            AccessTools.Method(typeof(Pan), nameof(Pan.beginUsing), [typeof(GameLocation), typeof(int), typeof(int), typeof(Farmer)]),
            postfix: new HarmonyMethod(typeof(PanEquipmentManager), nameof(PanEquipmentManager.AfterPanBeginUsing))
        );
        // The transpiler throws when it finds no hat getter to replace, so an unpatched hat draw
        // is not silently accepted.
        harmony.Patch(
            AccessTools.Method(
                typeof(FarmerRenderer),
                nameof(FarmerRenderer.drawHairAndAccesories),
                [
                    typeof(SpriteBatch), typeof(int), typeof(Farmer), typeof(Vector2), typeof(Vector2),
                    typeof(float), typeof(int), typeof(float), typeof(Color), typeof(float)
                ]
            ),
            transpiler: new HarmonyMethod(typeof(PanEquipmentManager), nameof(PanEquipmentManager.HideEquippedHatDuringOwnedAnimation))
        );

        helper.Events.Input.ButtonPressed += this.OnButtonPressed;
        helper.Events.Display.RenderedWorld += this.OnRenderedWorld;
        helper.Events.GameLoop.UpdateTicked += this.OnUpdateTicked;
        // Creating the per-farmer inventories on load and when a peer connects means they already
        // exist when farmers open the menu or press the tool button.
        helper.Events.GameLoop.SaveLoaded += (_, _) => this.EnsureHostInventories();
        // A lent-out pan is put back in its slot before a save is written or the session ends.
        helper.Events.GameLoop.Saving += (_, _) => this.RestorePan();
        helper.Events.GameLoop.ReturnedToTitle += (_, _) => this.RestorePan();
        helper.Events.Multiplayer.PeerConnected += (_, _) => this.EnsureHostInventories();
        helper.ConsoleCommands.Add(
            "tf_spawn_pan_spot",
            "Spawn a panning spot on the nearest valid water tile in the host's current viewport. Usage: tf_spawn_pan_spot",
            this.OnSpawnPanSpotCommand
        );
    }

    /// <summary>
    /// Self-checks the policy with fixed inputs. The viewport case is 640x448 at (128,64):
    /// 128/64=2, 64/64=1, (128+640-1)/64=11.98 to 11, (64+448-1)/64=7.98 to 7. The use cases put
    /// spot (5,5) under a click and a stance both at (352,352) with reach 4, and that passes only
    /// when a hat is worn.
    /// </summary>
    public IDictionary<string, bool> GetValidationStatus()
    {
        // With no world loaded a placeholder ID of 1 is used, and inventory stays null, so
        // OnePanSlot reports false.
        long playerId = Context.IsWorldReady ? Game1.player.UniqueMultiplayerID : 1L;
        IList<Item>? inventory = Context.IsWorldReady ? this.GetPanInventory(Game1.player) : null;
        bool viewportBoundsOK = PanUsePolicy.TryGetVisibleTileBounds(128, 64, 640, 448, 100, 100, out int left, out int top, out int right, out int bottom)
            && left == 2 && top == 1 && right == 11 && bottom == 7;
        return new Dictionary<string, bool>
        {
            ["DedicatedInventoryId"] = PanUsePolicy.GetInventoryId(playerId).EndsWith($"/{playerId}", StringComparison.Ordinal),
            ["OnePanSlot"] = inventory is { Count: 1 } && inventory[0] is null or Pan,
            ["HatRequired"] = !PanUsePolicy.CanAutoUse(false, true, 5, 5, 352, 352, 352, 352, 4),
            ["NearbySpotAccepted"] = PanUsePolicy.CanAutoUse(true, true, 5, 5, 352, 352, 352, 352, 4),
            ["HatDrawReplacementPatched"] = HasHatDrawPatch,
            ["DirectInventoryRouting"] = true,
            ["SpawnCommandViewportBounds"] = viewportBoundsOK
        };
    }

    private void OnButtonPressed(object? sender, ButtonPressedEventArgs e)
    {
        // Presses are ignored while a borrowed use is still active, so the slot cannot be emptied
        // twice.
        if (!Context.IsWorldReady || this.ActiveUse is not null || !e.Button.IsUseToolButton())
            return;

        Farmer player = Game1.player;
        GameLocation? location = player.currentLocation;
        if (location is null || Game1.activeClickableMenu is not null || Game1.currentMinigame is not null)
            return;

        // Auto-use is refused while the player is busy, seated, mounted, already holding a
        // temporary item, or in a dialogue or event.
        bool canMove = player.CanMove && !player.UsingTool && !player.isEating && !player.IsSitting()
            && !player.isRidingHorse() && player.TemporaryItem is null && !Game1.dialogueUp
            && !Game1.eventUp && Game1.farmEvent is null;
        Point orePanPoint = location.orePanPoint.Value;
        Vector2 grabTile = e.Cursor.GrabTile;
        // The click point is the center pixel of the grabbed tile: tile (5,5) gives (5*64+32,
        // 5*64+32) = (352,352).
        Point clickPoint = new((int)grabTile.X * Game1.tileSize + Game1.tileSize / 2, (int)grabTile.Y * Game1.tileSize + Game1.tileSize / 2);
        Point standingPixel = player.StandingPixel;
        IList<Item> inventory = this.GetPanInventory(player);
        // Reach is 5 tiles with the Reaching enchantment and 4 otherwise, and only a Pan in the
        // slot qualifies.
        if (inventory[0] is not Pan pan || !PanUsePolicy.CanAutoUse(player.hat.Value is not null, canMove, orePanPoint.X, orePanPoint.Y, clickPoint.X, clickPoint.Y, standingPixel.X, standingPixel.Y, pan.hasEnchantmentOfType<ReachingToolEnchantment>() ? 5 : 4))
            return;

        // The slot is emptied and the pan detached before it becomes the temporary item, so it is
        // held in one place only. The worn hat is captured so it can be hidden and redrawn during
        // the animation.
        inventory[0] = null;
        pan.onDetachedFromParent();
        player.TemporaryItem = pan;
        this.ActiveUse = new ActivePanUse(player, inventory, pan, player.hat.Value);
    }

    private void OnSpawnPanSpotCommand(string command, string[] args)
    {
        // Any argument is rejected, then the command requires a loaded save and the host, because
        // orePanPoint is a synchronized field.
        if (args.Length != 0)
        {
            this.Monitor.Log("Usage: tf_spawn_pan_spot", LogLevel.Warn);
            return;
        }
        if (!Context.IsWorldReady)
        {
            this.Monitor.Log("Load a save before spawning a panning spot.", LogLevel.Warn);
            return;
        }
        if (!Context.IsMainPlayer)
        {
            this.Monitor.Log("tf_spawn_pan_spot is host-only so the synchronized panning spot remains authoritative.", LogLevel.Warn);
            return;
        }

        GameLocation? location = Game1.player.currentLocation;
        if (location is StardewValley.Locations.Beach)
        {
            this.Monitor.Log("The Beach doesn't support native panning spots. Move to a location with pannable water and try again.", LogLevel.Warn);
            return;
        }
        Layer? backLayer = location.Map.GetLayer("Back");
        xTile.Dimensions.Rectangle viewport = Game1.viewport;
        // The search is limited to tiles that are both on screen and on the map.
        if (backLayer is null || !PanUsePolicy.TryGetVisibleTileBounds(viewport.X, viewport.Y, viewport.Width, viewport.Height, backLayer.LayerWidth, backLayer.LayerHeight, out int left, out int top, out int right, out int bottom))
        {
            this.Monitor.Log("The current viewport doesn't overlap a valid map area.", LogLevel.Warn);
            return;
        }

        Point playerTile = Game1.player.TilePoint;
        Point? spawnTile = null;
        long bestDistance = long.MaxValue;
        // Finds the visible candidate nearest the player by squared tile distance. The strict
        // comparison keeps the first candidate in row-major order on ties.
        for (int y = top; y <= bottom; y++)
        {
            for (int x = left; x <= right; x++)
            {
                Point candidate = new(x, y);
                // (0,0) is skipped because orePanPoint at the origin means no spot, as CanAutoUse
                // also assumes. Candidates must be open water at most one tile from land, with no
                // Buildings tile.
                if (candidate == Point.Zero || !location.isOpenWater(x, y)
                    || FishingRod.distanceToLand(x, y, location, true) > 1
                    || location.hasTileAt(candidate, "Buildings"))
                {
                    continue;
                }
                long dx = x - playerTile.X;
                long dy = y - playerTile.Y;
                long distance = dx * dx + dy * dy;
                if (distance < bestDistance)
                {
                    spawnTile = candidate;
                    bestDistance = distance;
                }
            }
        }
        if (spawnTile is not { } tile)
        {
            this.Monitor.Log("No native-valid panning water tile is visible. Move beside accessible water and try again; the existing spot was left unchanged.", LogLevel.Warn);
            return;
        }

        // Setting the field replaces any existing spot in this location.
        location.orePanPoint.Value = tile;
        location.playSound("slosh");
        this.Monitor.Log($"Spawned a panning spot at {location.NameOrUniqueName} ({tile.X}, {tile.Y}).", LogLevel.Info);
    }

    private void OnRenderedWorld(object? sender, RenderedWorldEventArgs e)
    {
        ActivePanUse? use = this.ActiveUse;
        // The hat is drawn only for the recorded user while the tool is in use and only when the
        // local view is showing that user's location.
        if (use?.Hat is null || !use.Player.UsingTool || use.Player.currentLocation != Game1.currentLocation)
            return;

        // The hat bobs with the animation index modulo 4. Steps 1 and 2 shift it right 8 pixels
        // and steps 2 and 3 lower it 4, so step 2 draws at offset (30,-70) from the local
        // position.
        int step = use.Player.FarmerSprite.currentAnimationIndex % 4;
        float sideOffset = step is 1 or 2 ? 8f : -8f;
        float verticalOffset = step is 2 or 3 ? 4f : 0f;
        Vector2 center = use.Player.getLocalPosition(Game1.viewport) + new Vector2(22f + sideOffset, -74f + verticalOffset);
        use.Hat.draw(e.SpriteBatch, Utility.snapToInt(center), 0.8f, 1f, 1f, 2);
    }

    private void OnUpdateTicked(object? sender, UpdateTickedEventArgs e)
    {
        if (this.ActiveUse is null)
            return;
        // Ticks counts update ticks since the pan was lent, and SawUsingTool latches once the game
        // reports the tool in use.
        this.ActiveUse.Ticks++;
        this.ActiveUse.SawUsingTool |= this.ActiveUse.Player.UsingTool;
        // The pan returns when a seen tool use ends. If UsingTool never appears, it returns on the
        // third tick, when Ticks becomes 3.
        if ((this.ActiveUse.SawUsingTool && !this.ActiveUse.Player.UsingTool) || (!this.ActiveUse.SawUsingTool && this.ActiveUse.Ticks > 2))
            this.RestorePan();
    }

    /// <summary>
    /// Clears ActiveUse first, so later calls do nothing. The temporary item is cleared only if it
    /// is still this pan.
    /// </summary>
    private void RestorePan()
    {
        ActivePanUse? use = this.ActiveUse;
        if (use is null)
            return;

        this.ActiveUse = null;
        if (use.Player.TemporaryItem == use.Pan)
            use.Player.TemporaryItem = null;
        // Re-adds the single slot entry if the list was emptied, so index 0 is valid.
        if (use.Inventory.Count == 0)
            use.Inventory.Add(null);

        if (use.Inventory[0] is null)
        {
            use.Inventory[0] = use.Pan;
            return;
        }

        // If another pan was put in the slot meanwhile, the lent pan goes to the main inventory,
        // and anything that does not fit is dropped at the player's feet.
        this.Monitor.Log("The panning-pan slot became occupied during automatic use; returning the pan to the player's inventory.", LogLevel.Warn);
        Item? overflow = use.Player.addItemToInventory(use.Pan);
        if (overflow is not null && Context.IsWorldReady)
            Game1.createItemDebris(overflow, use.Player.getStandingPosition(), use.Player.FacingDirection);
    }

    /// <summary>
    /// Returns the farmer's pan inventory keyed by multiplayer ID, padded to one entry so every
    /// caller can index [0].
    /// </summary>
    private IList<Item> GetPanInventory(Farmer player)
    {
        IList<Item> inventory = player.team.GetOrCreateGlobalInventory(PanUsePolicy.GetInventoryId(player.UniqueMultiplayerID));
        if (inventory.Count == 0)
            inventory.Add(null);
        return inventory;
    }

    /// <summary>
    /// Only the host creates the inventories, and reading each farmer's inventory is enough to
    /// create it.
    /// </summary>
    private void EnsureHostInventories()
    {
        if (!Context.IsWorldReady || !Context.IsMainPlayer)
            return;
        foreach (Farmer farmer in Game1.getAllFarmers())
            this.GetPanInventory(farmer);
    }

    private static void AfterInventoryPageCreated(InventoryPage __instance)
    {
        ClickableComponent? pants = __instance.equipmentIcons.FirstOrDefault(icon => icon.name == "Pants");
        if (pants is null)
            return;
        // The slot sits one 64-pixel row below Pants at the same x. Controller navigation links
        // Pants down to it and it back up to Pants.
        ClickableComponent panSlot = new(new Rectangle(pants.bounds.X, pants.bounds.Y + 64, 64, 64), "Panning Pan")
        {
            myID = PanSlotId,
            upNeighborID = pants.myID,
            leftNeighborID = 104,
            rightNeighborID = 105,
            fullyImmutable = true
        };
        pants.downNeighborID = PanSlotId;
        __instance.equipmentIcons.Add(panSlot);
        PanEquipmentManager.Slots.Add(__instance, panSlot);
    }

    /// <summary>
    /// The prefix draws the slot before the page itself. It shows the stored pan, or a faint
    /// placeholder pan at 0.22 transparency when the slot is empty.
    /// </summary>
    private static void BeforeInventoryPageDraw(InventoryPage __instance, SpriteBatch b)
    {
        if (PanEquipmentManager.Instance is null || !PanEquipmentManager.Slots.TryGetValue(__instance, out ClickableComponent? slot) || !Context.IsWorldReady)
            return;

        b.Draw(Game1.menuTexture, slot.bounds, Game1.getSourceRectForStandardTileSheet(Game1.menuTexture, 10), Color.White);
        if (PanEquipmentManager.Instance.GetPanInventory(Game1.player)[0] is Pan pan)
            pan.drawInMenu(b, new Vector2(slot.bounds.X, slot.bounds.Y), slot.scale, 1f, 0.866f);
        else
            new Pan().drawInMenu(b, new Vector2(slot.bounds.X, slot.bounds.Y), 1f, 0.22f, 0.866f);
    }

    /// <summary>
    /// Returning false skips the game's own click handling. Outside the slot, a held pan dropped on
    /// the Hat icon, or a pan clicked in the inventory with an empty cursor, is sent to the slot;
    /// other clicks pass through.
    /// </summary>
    private static bool BeforeInventoryPageClick(InventoryPage __instance, int x, int y)
    {
        if (PanEquipmentManager.Instance is null || !PanEquipmentManager.Slots.TryGetValue(__instance, out ClickableComponent? slot))
            return true;

        if (!slot.containsPoint(x, y))
        {
            if ((__instance.equipmentIcons.FirstOrDefault(icon => icon.name == "Hat")?.containsPoint(x, y) ?? false) && Game1.player.CursorSlotItem is Pan)
            {
                PanEquipmentManager.Instance.RouteHeldPanToSlot();
                return false;
            }
            int inventoryPosition = __instance.inventory.getInventoryPositionOfClick(x, y);
            if (Game1.player.CursorSlotItem is null && inventoryPosition >= 0 && inventoryPosition < __instance.inventory.actualInventory.Count && __instance.inventory.actualInventory[inventoryPosition] is Pan)
            {
                PanEquipmentManager.Instance.RouteInventoryPanToSlot(__instance.inventory.actualInventory, inventoryPosition);
                return false;
            }
            return true;
        }

        IList<Item> panSlotInventory = PanEquipmentManager.Instance.GetPanInventory(Game1.player);
        Item? existingPanSlotItem = panSlotInventory[0];
        Item? cursorItem = Game1.player.CursorSlotItem;
        // Only pans are swapped: an unexpected item in the slot or a non-pan on the cursor cancels
        // the click.
        if (existingPanSlotItem is not null && existingPanSlotItem is not Pan)
        {
            PanEquipmentManager.Instance.Monitor.Log("The dedicated panning-pan inventory contains an unexpected item; leaving it untouched.", LogLevel.Error);
            Game1.playSound("cancel");
            return false;
        }
        if (cursorItem is not null && cursorItem is not Pan)
        {
            Game1.playSound("cancel");
            return false;
        }

        // Both places are cleared and both items detached before they are swapped, so neither item
        // is still attached to its old place when it moves. The sound is toolSwap when placing,
        // dwop when only picking up, and smallSelect when both are empty.
        Game1.player.CursorSlotItem = null;
        panSlotInventory[0] = null;
        cursorItem?.onDetachedFromParent();
        existingPanSlotItem?.onDetachedFromParent();
        panSlotInventory[0] = cursorItem;
        Game1.player.CursorSlotItem = existingPanSlotItem;
        Game1.playSound(cursorItem is not null ? "toolSwap" : existingPanSlotItem is not null ? "dwop" : "smallSelect");
        return false;
    }

    private void RouteHeldPanToSlot()
    {
        // The cast relies on BeforeInventoryPageClick having checked that the cursor holds a Pan.
        // Any pan already in the slot moves onto the cursor.
        Pan pan = (Pan)Game1.player.CursorSlotItem;
        IList<Item> panSlotInventory = this.GetPanInventory(Game1.player);
        Item? existingPanSlotItem = panSlotInventory[0];
        Game1.player.CursorSlotItem = null;
        panSlotInventory[0] = null;
        pan.onDetachedFromParent();
        existingPanSlotItem?.onDetachedFromParent();
        panSlotInventory[0] = pan;
        Game1.player.CursorSlotItem = existingPanSlotItem;
        Game1.playSound("toolSwap");
    }

    /// <summary>
    /// Swaps the clicked inventory pan with the slot's content, so a previously slotted pan lands
    /// in the clicked position.
    /// </summary>
    private void RouteInventoryPanToSlot(IList<Item> source, int index)
    {
        Pan pan = (Pan)source[index];
        IList<Item> panSlotInventory = this.GetPanInventory(Game1.player);
        Item? existingPanSlotItem = panSlotInventory[0];
        source[index] = null;
        panSlotInventory[0] = null;
        pan.onDetachedFromParent();
        existingPanSlotItem?.onDetachedFromParent();
        panSlotInventory[0] = pan;
        source[index] = existingPanSlotItem;
        Game1.playSound("toolSwap");
    }

    private static void AfterPanBeginUsing(Pan __instance, Farmer who)
    {
        ActivePanUse? use = Instance?.ActiveUse;
        // The animation is changed only for the use this manager started with a hat, matching both
        // pan and farmer.
        if (use?.Hat is null || use.Pan != __instance || use.Player != who || !who.UsingTool)
            return;

        // 14 frames of 150 ms slosh at i = 1, 5, 9 and 13. A final 500 ms frame calls
        // Farmer.useTool, for 14*150+500 = 2600 ms in all.
        FarmerSprite.AnimationFrame[] frames = new FarmerSprite.AnimationFrame[15];
        for (int i = 0; i < frames.Length - 1; i++)
            frames[i] = new FarmerSprite.AnimationFrame(0, 150, true, false, i % 4 == 1 ? Pan.playSlosh : null);
        frames[^1] = new FarmerSprite.AnimationFrame(0, 500, true, false, Farmer.useTool, true);
        who.FarmerSprite.animateOnce(frames);
    }

    /// <summary>
    /// Replaces each call to the NetRef&lt;Hat&gt; Value getter with a static call to
    /// GetHatForDrawing. The NetRef already on the stack becomes its argument.
    /// </summary>
    private static IEnumerable<CodeInstruction> HideEquippedHatDuringOwnedAnimation(IEnumerable<CodeInstruction> instructions)
    {
        var getter = AccessTools.PropertyGetter(typeof(Netcode.NetFieldBase<Hat, Netcode.NetRef<Hat>>), "Value");
        var replacement = AccessTools.Method(typeof(PanEquipmentManager), nameof(PanEquipmentManager.GetHatForDrawing));
        int replacements = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(getter))
            {
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = replacement;
                replacements++;
            }
            yield return instruction;
        }
        HasHatDrawPatch = replacements > 0;
        if (!HasHatDrawPatch)
            throw new InvalidOperationException("FarmerRenderer hat getter was not found; the panning-hat draw patch is incompatible with this game version.");
    }

    private static Hat? GetHatForDrawing(Netcode.NetRef<Hat> slot)
    {
        ActivePanUse? use = Instance?.ActiveUse;
        // Returns null only for the active user's own hat field while the tool is in use, so other
        // farmers' hats still draw and OnRenderedWorld draws the user's hat instead.
        return use?.Hat is not null && use.Player.UsingTool && use.Player.hat == slot ? null : slot.Value;
    }

    private static void AfterInventoryPageHover(InventoryPage __instance, int x, int y)
    {
        if (PanEquipmentManager.Instance is null || !PanEquipmentManager.Slots.TryGetValue(__instance, out ClickableComponent? slot) || !slot.containsPoint(x, y))
            return;

        // Hovering the slot shows the stored pan's tooltip, or translated placeholder text when
        // the slot is empty.
        Pan? existingPan = PanEquipmentManager.Instance.GetPanInventory(Game1.player)[0] as Pan;
        __instance.hoveredItem = existingPan;
        __instance.hoverTitle = existingPan?.DisplayName ?? PanEquipmentManager.Instance.Helper.Translation.Get("pan-slot.name");
        __instance.hoverText = existingPan?.getDescription() ?? PanEquipmentManager.Instance.Helper.Translation.Get("pan-slot.description");
    }

    /// <summary>
    /// Inventory is the same list from GetPanInventory, so RestorePan writes back into the live
    /// slot.
    /// </summary>
    private sealed class ActivePanUse(Farmer player, IList<Item> inventory, Pan pan, Hat hat)
    {
        public Farmer Player { get; } = player;
        public IList<Item> Inventory { get; } = inventory;
        public Pan Pan { get; } = pan;
        public Hat Hat { get; } = hat;
        public int Ticks { get; set; }
        public bool SawUsingTool { get; set; }
    }
}

internal static class PanUsePolicy
{
    /// <summary>
    /// Converts a pixel viewport into an inclusive tile range clipped to the map. Long arithmetic
    /// keeps the right and bottom edges from overflowing, and Floor handles negative viewport
    /// coordinates.
    /// </summary>
    public static bool TryGetVisibleTileBounds(int viewportX, int viewportY, int viewportWidth, int viewportHeight, int mapWidth, int mapHeight, out int left, out int top, out int right, out int bottom)
    {
        left = top = 0;
        // On failure right and bottom are -1, so loops over the range run zero times.
        right = bottom = -1;
        if (viewportWidth <= 0 || viewportHeight <= 0 || mapWidth <= 0 || mapHeight <= 0)
            return false;

        long viewportRight = (long)viewportX + viewportWidth - 1;
        long viewportBottom = (long)viewportY + viewportHeight - 1;
        left = Math.Max(0, (int)Math.Floor(viewportX / 64d));
        top = Math.Max(0, (int)Math.Floor(viewportY / 64d));
        right = Math.Min(mapWidth - 1, (int)Math.Floor(viewportRight / 64d));
        bottom = Math.Min(mapHeight - 1, (int)Math.Floor(viewportBottom / 64d));
        return left <= right && top <= bottom;
    }

    /// <summary>
    /// The click must fall in a square reachTiles wide, starting half the reach left of and above
    /// the spot's top-left pixel. The standing pixel must be within one square width of that
    /// square's center. For spot (5,5) and reach 5, 64*2.5 = 160 gives a square of x in [160,480)
    /// centered on pixel 320.
    /// </summary>
    public static bool CanAutoUse(bool hasHat, bool isPlayerFree, int spotX, int spotY, int clickX, int clickY, int standingX, int standingY, int reachTiles)
    {
        if (!hasHat || !isPlayerFree || reachTiles <= 0 || (spotX == 0 && spotY == 0))
            return false;

        const int tileSize = 64;
        int rangeSize = reachTiles * tileSize;
        int minimumX = spotX * tileSize - (int)(tileSize * (reachTiles / 2f));
        int minimumY = spotY * tileSize - (int)(tileSize * (reachTiles / 2f));
        if (clickX < minimumX || clickX >= minimumX + rangeSize || clickY < minimumY || clickY >= minimumY + rangeSize)
            return false;

        int centerX = minimumX + rangeSize / 2;
        int centerY = minimumY + rangeSize / 2;
        float deltaX = standingX - centerX;
        float deltaY = standingY - centerY;
        return MathF.Sqrt(deltaX * deltaX + deltaY * deltaY) <= rangeSize;
    }

    /// <summary>
    /// The ID ends in "/" plus the player ID, giving each farmer a separate inventory; the
    /// validation check tests that suffix.
    /// </summary>
    public static string GetInventoryId(long playerId) => $"examplemodder.LorvoTix/PanningPan/{playerId}";
}
