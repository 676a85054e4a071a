using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Menus;

namespace LorvoTix;

/// <summary>Lists the day's Skull Cavern checkpoints (every fifth floor up to the checkpoint) and takes the player to the chosen one.</summary>
internal sealed class SkullCavernElevatorMenu : IClickableMenu
{
    private readonly List<ClickableComponent> FloorButtons = [];
    private readonly string Title;

    public SkullCavernElevatorMenu(int checkpoint, ITranslationHelper translation)
        : base(Game1.uiViewport.Width / 2 - 320, Game1.uiViewport.Height / 2 - 160, 640, 320)
    {
        this.Title = translation.Get("elevator.title");
        this.allClickableComponents = [];
        for (int floor = 5, i = 0; floor <= checkpoint; floor += 5, i++)
        {
            ClickableComponent button = new(new Rectangle(this.xPositionOnScreen + 32 + i % 8 * 72, this.yPositionOnScreen + 96 + i / 8 * 72, 64, 64), floor.ToString(), floor.ToString()) { myID = floor };
            this.FloorButtons.Add(button);
            this.allClickableComponents.Add(button);
        }
    }

    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        ClickableComponent? button = this.FloorButtons.FirstOrDefault(button => button.containsPoint(x, y));
        if (button is null)
            return;
        Game1.exitActiveMenu();
        Game1.enterMine(SkullCavernElevatorManager.ToMineLevel(button.myID));
    }

    public override void draw(SpriteBatch b)
    {
        b.Draw(Game1.staminaRect, new Rectangle(this.xPositionOnScreen, this.yPositionOnScreen, this.width, this.height), new Color(31, 36, 45));
        b.DrawString(Game1.dialogueFont, this.Title, new Vector2(this.xPositionOnScreen + 32, this.yPositionOnScreen + 24), Color.White);
        foreach (ClickableComponent button in this.FloorButtons)
        {
            b.Draw(Game1.staminaRect, button.bounds, new Color(103, 112, 125));
            Vector2 size = Game1.smallFont.MeasureString(button.name);
            b.DrawString(Game1.smallFont, button.name, new Vector2(button.bounds.Center.X - size.X / 2, button.bounds.Center.Y - size.Y / 2), Game1.textColor);
        }
        this.drawMouse(b);
    }
}
