// Stand-in of Stardew Valley's menus (not the game's code): game menu with its ten tabs, inventory page, dialogue box; nothing is drawn.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewValley.Objects;

namespace StardewValley.Menus;

/// <summary>
/// Menu types keep positions and clickable bounds so that clicks, hovers and gamepad buttons pass
/// from the game menu to its current page. On the inventory page they move items between slots, the
/// cursor and the hat slot. Dialogue is printed to the console.
/// </summary>
public abstract class IClickableMenu
{
    public static int borderWidth = 32, spaceToClearTopBorder = 96, spaceToClearSideBorder = 16, tabYPositionRelativeToMenuY = -48;
    public int xPositionOnScreen, yPositionOnScreen, width, height;
    public List<ClickableComponent> allClickableComponents; // null until the menu fills it, as in the game
    protected IClickableMenu _childMenu;

    protected IClickableMenu() { }
    protected IClickableMenu(int x, int y, int width, int height, bool showUpperRightCloseButton = false)
    {
        xPositionOnScreen = x;
        yPositionOnScreen = y;
        this.width = width;
        this.height = height;
    }

    public virtual void draw(SpriteBatch b) { }
    public virtual void receiveLeftClick(int x, int y, bool playSound = true) { }
    public virtual void performHoverAction(int x, int y) { }
    public virtual void receiveGamePadButton(Buttons button) { }
    public virtual void update(GameTime time) { }
    public virtual bool readyToClose() => true;
    public IClickableMenu GetChildMenu() => _childMenu;
    public void drawMouse(SpriteBatch b, bool ignore_transparency = false, int cursor = -1) { }
}

public class ClickableComponent
{
    public Rectangle bounds;
    public string name, label;
    public int myID = -500, upNeighborID = -1, downNeighborID = -1, leftNeighborID = -1, rightNeighborID = -1;
    public bool tryDefaultIfNoDownNeighborExists, fullyImmutable, visible = true;
    public float scale = 1f;

    public ClickableComponent(Rectangle bounds, string name) : this(bounds, name, name) { }
    public ClickableComponent(Rectangle bounds, string name, string label)
    {
        this.bounds = bounds;
        this.name = name;
        this.label = label;
    }

    public bool containsPoint(int x, int y) => visible && bounds.Contains(x, y);
}

public class GameMenu : IClickableMenu
{
    public const int inventoryTab = 0, exitTab = 9;
    private static readonly string[] TabNames = ["inventory", "skills", "social", "map", "crafting", "animals", "powers", "collections", "options", "exit"];
    public int currentTab;
    public List<ClickableComponent> tabs = new();
    public List<IClickableMenu> pages = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameMenu(bool playOpeningSound = true)
        : base(Game1.uiViewport.Width / 2 - 432, Game1.uiViewport.Height / 2 - 332, 864, 664, true)
    {
        for (int i = 0; i < TabNames.Length; i++)
        {
            tabs.Add(new ClickableComponent(new Rectangle(xPositionOnScreen + 64 + 64 * i, yPositionOnScreen + tabYPositionRelativeToMenuY + 64, 64, 64), TabNames[i], TabNames[i])
            {
                myID = 12340 + i, leftNeighborID = i > 0 ? 12339 + i : -1, rightNeighborID = i < TabNames.Length - 1 ? 12341 + i : -1
            });
            pages.Add(i == inventoryTab ? new InventoryPage(xPositionOnScreen, yPositionOnScreen, width, height) : new GameMenuPage(xPositionOnScreen, yPositionOnScreen, width, height));
            pages[i].allClickableComponents = new();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int getTabNumberFromName(string name) => Array.IndexOf(TabNames, name);

    /// <summary>
    /// Only sets the tab. playSound is ignored here, while the game's changeTab plays a sound when
    /// it is true.
    /// </summary>
    public void changeTab(int whichTab, bool playSound = true) => currentTab = whichTab;

    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        foreach (var tab in tabs)
            if (tab.containsPoint(x, y) && getTabNumberFromName(tab.name) is var number and > -1)
            {
                changeTab(number);
                return;
            }
        pages[currentTab].receiveLeftClick(x, y, playSound);
    }

    public override void performHoverAction(int x, int y) => pages[currentTab].performHoverAction(x, y);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void receiveGamePadButton(Buttons button)
    {
        if (button == Buttons.RightTrigger && currentTab < exitTab && pages[currentTab].readyToClose()) changeTab(currentTab + 1);
        else if (button == Buttons.LeftTrigger && currentTab > 0 && pages[currentTab].readyToClose()) changeTab(currentTab - 1);
        else pages[currentTab].receiveGamePadButton(button);
    }

    public override bool readyToClose() => pages[currentTab].readyToClose();
    public override void update(GameTime time) => pages[currentTab].update(time);
}

/// <summary>Stand-in of the game menu pages the project never names (skills, social, map, ...).</summary>
public class GameMenuPage(int x, int y, int width, int height) : IClickableMenu(x, y, width, height);

public class InventoryMenu : IClickableMenu
{
    public IList<Item> actualInventory;
    public List<ClickableComponent> inventory = new();

    public InventoryMenu(int xPosition, int yPosition, bool playerInventory, IList<Item> actualInventory = null)
        : base(xPosition, yPosition, 768, 204)
    {
        this.actualInventory = actualInventory ?? Game1.player.Items;
        for (int i = 0; i < Math.Max(Game1.player.MaxItems, this.actualInventory.Count); i++)
            inventory.Add(new ClickableComponent(new Rectangle(xPosition + i % 12 * 64, yPosition + i / 12 * 68, 64, 64), i.ToString()) { myID = i });
    }

    public int getInventoryPositionOfClick(int x, int y)
        => inventory.FirstOrDefault(slot => slot.containsPoint(x, y)) is { } slot && int.Parse(slot.name) < actualInventory.Count ? int.Parse(slot.name) : -1;
}

public class InventoryPage : IClickableMenu
{
    public InventoryMenu inventory;
    public List<ClickableComponent> equipmentIcons = new();
    public Item hoveredItem;
    public string hoverText = "", hoverTitle = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public InventoryPage(int x, int y, int width, int height) : base(x, y, width, height)
    {
        inventory = new InventoryMenu(x + spaceToClearSideBorder + borderWidth, y + spaceToClearTopBorder + borderWidth, true);
        int top = y + borderWidth + spaceToClearTopBorder + 256 - 12;
        var slots = new (string Name, int Id)[] { ("Left Ring", 102), ("Right Ring", 103), ("Boots", 104), ("Hat", 101), ("Shirt", 108), ("Pants", 109) };
        for (int i = 0; i < slots.Length; i++)
            equipmentIcons.Add(new ClickableComponent(new Rectangle(x + 48 + i / 3 * 64, top + i % 3 * 64, 64, 64), slots[i].Name) { myID = slots[i].Id });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void draw(SpriteBatch b) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        var who = Game1.player;
        if (equipmentIcons.FirstOrDefault(icon => icon.containsPoint(x, y)) is { } icon)
        {
            // Only the Hat icon takes a click here. The ring, boots, shirt and pants icons do
            // nothing, while the game's inventory page equips items through each of them.
            if (icon.name == "Hat" && who.CursorSlotItem is null or Hat)
                (who.hat.Value, who.CursorSlotItem) = ((Hat)who.CursorSlotItem, who.hat.Value);
            return;
        }
        int slot = inventory.getInventoryPositionOfClick(x, y);
        if (slot < 0) return;
        var items = inventory.actualInventory;
        if (who.CursorSlotItem != null && items[slot] != null && items[slot].canStackWith(who.CursorSlotItem))
        {
            // The whole cursor stack is added with no cap at the item's maximum stack size. The
            // game leaves any amount over the cap on the cursor.
            items[slot].Stack += who.CursorSlotItem.Stack;
            who.CursorSlotItem = null;
        }
        else (items[slot], who.CursorSlotItem) = (who.CursorSlotItem, items[slot]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void performHoverAction(int x, int y)
    {
        int slot = inventory.getInventoryPositionOfClick(x, y);
        hoveredItem = slot >= 0 ? inventory.actualInventory[slot]
            : equipmentIcons.FirstOrDefault(icon => icon.name == "Hat" && icon.containsPoint(x, y)) != null ? Game1.player.hat.Value : null;
        hoverTitle = hoveredItem?.DisplayName ?? "";
        hoverText = hoveredItem?.getDescription() ?? "";
    }
}

public class DialogueBox : IClickableMenu
{
    public List<Response> responses = new();
    public bool isQuestion;

    public DialogueBox(string dialogue) : base(0, 0, 1200, 384)
    {
        Console.WriteLine("[dialogue] " + dialogue.Replace("^", Environment.NewLine));
    }

    public DialogueBox(string dialogue, List<Response> responses, int width = 1200) : base(0, 0, width, 384)
    {
        this.responses = responses;
        isQuestion = true;
        Console.WriteLine("[question] " + dialogue.Replace("^", Environment.NewLine));
        for (int i = 0; i < responses.Count; i++) Console.WriteLine($"  {i}. {responses[i].responseText}");
    }

    /// <summary>Stand-in: picks the answer numbered <paramref name="index"/> (0-based, as printed) of the open question.</summary>
    public void Answer(int index)
    {
        var location = Game1.currentLocation;
        var behavior = location.afterQuestion;
        location.afterQuestion = null;
        Game1.exitActiveMenu();
        behavior?.Invoke(Game1.player, responses[index].responseKey);
    }

    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        if (!isQuestion) Game1.exitActiveMenu();
    }
}
