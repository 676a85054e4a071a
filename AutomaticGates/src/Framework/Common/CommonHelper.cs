using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;

namespace AutomaticGates.Framework.Common
{
    // Draw helpers for the overlay: a white pixel and a plain scroll box behind text.
    internal static class CommonHelper
    {
        // The game's 1x1 white texture.
        public static Texture2D Pixel => Game1.staminaRect;

        // The width and height of the scroll's border.
        public static readonly Vector2 ScrollEdgeSize = new(12f, 12f);

        /// <summary>
        /// textRect keeps the text size. The wheat fill grows by padding and the brown border by 12
        /// more per side. Example: size 100x50 with padding 5 gives a 134x84 outer box, whose
        /// top-left corner is exactly position.
        /// </summary>
        public static void DrawScroll(SpriteBatch spriteBatch, Vector2 position, Vector2 size, out Vector2 textPosition, out Rectangle textRect, int padding)
        {
            textPosition = position + ScrollEdgeSize + new Vector2(padding);
            textRect = new Rectangle((int)textPosition.X, (int)textPosition.Y, (int)size.X, (int)size.Y);
            Rectangle inner = textRect;
            inner.Inflate(padding, padding);
            Rectangle outer = inner;
            outer.Inflate((int)ScrollEdgeSize.X, (int)ScrollEdgeSize.Y);
            spriteBatch.Draw(Pixel, outer, Color.SaddleBrown);
            spriteBatch.Draw(Pixel, inner, Color.Wheat);
        }
    }
}
