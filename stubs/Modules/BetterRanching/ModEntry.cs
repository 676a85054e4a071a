// Stand-in of the BetterRanching module (not its code): its API draws a plain bubble with a heart or a produce icon above an animal or a position.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;

namespace BetterRanching;

public sealed class ModEntry : Mod
{
    public override void Entry(IModHelper helper) { }

    public override object? GetApi() => new BetterRanchingApi();
}

public sealed class BetterRanchingApi
{
    public void DrawHeartBubble(SpriteBatch spriteBatch, Character character, Func<bool> displayHeart)
        => this.DrawHeartBubble(spriteBatch, character.Position.X, character.Position.Y, 64, displayHeart);

    public void DrawHeartBubble(SpriteBatch spriteBatch, float xPosition, float yPosition, int spriteWidth, Func<bool> displayHeart)
        => this.DrawItemBubble(spriteBatch, xPosition, yPosition, spriteWidth, false, -1, () => false, displayHeart);

    // The stand-in's animals carry no produce: the bubble shows the heart of an animal not yet petted, hidden while ranching.
    public void DrawItemBubble(SpriteBatch spriteBatch, FarmAnimal animal, bool ranchingInProgress)
        => this.DrawItemBubble(spriteBatch, animal.Position.X, animal.Position.Y, 64, false, -1, () => false, () => !ranchingInProgress && !animal.wasPet.Value);

    public void DrawItemBubble(SpriteBatch spriteBatch, float xPosition, float yPosition, int spriteWidth, bool isShortTarget, int produceIcon, Func<bool> displayItem, Func<bool> displayHeart)
    {
        bool item = displayItem() && produceIcon >= 0, heart = displayHeart();
        if (!item && !heart) return;
        Vector2 local = Game1.GlobalToLocal(Game1.viewport, new Vector2(xPosition + spriteWidth / 2f, yPosition - (isShortTarget ? 16 : 64)));
        int height = item && heart ? 88 : 48;
        Rectangle bubble = new((int)local.X - 24, (int)local.Y - height, 48, height);
        spriteBatch.Draw(Game1.staminaRect, bubble, Color.Black);
        spriteBatch.Draw(Game1.staminaRect, new Rectangle(bubble.X + 2, bubble.Y + 2, bubble.Width - 4, bubble.Height - 4), Color.White);
        if (item) spriteBatch.Draw(Game1.objectSpriteSheet, new Rectangle(bubble.X + 8, bubble.Y + 8, 32, 32), Game1.getSourceRectForStandardTileSheet(Game1.objectSpriteSheet, produceIcon), Color.White);
        if (heart) spriteBatch.Draw(Game1.mouseCursors, new Rectangle(bubble.X + 10, bubble.Bottom - 36, 28, 24), new Rectangle(211, 428, 7, 6), Color.White);
    }
}
