using StardewModdingAPI.Utilities;
using System.Collections.Generic;

namespace AutomaticGates.Framework
{
    // The mod's settings, read from and written to config.json in the mod folder.
    public class ModConfig
    {
        /// <summary>
        /// In milliseconds. Zero or less closes a gate at once, without scheduling.
        /// </summary>
        public int GateDelay { get; set; } = 500;
        /// <summary>
        /// Decreasing stops once GateDelay is below this step, so the keys never make the delay
        /// negative.
        /// </summary>
        public int DelayIncrement { get; set; } = 100;
        public bool HideOverlayScroll { get; set; }
        /// <summary>
        /// Keyed by the host's player ID and filled on save load when absent.
        /// </summary>
        public Dictionary<long, IgnoredTiles>? IgnoredGates { get; set; }
        public KeybindList ToggleOverlay { get; set; } = KeybindList.Parse("F7");
        public KeybindList HideOverlayScrollKey { get; set; } = KeybindList.Parse("F8");
        public KeybindList AddIgnore { get; set; } = KeybindList.Parse("Insert");
        public KeybindList RemoveIgnore { get; set; } = KeybindList.Parse("Delete");
        public KeybindList IncreaseDelay { get; set; } = KeybindList.Parse("PageUp");
        public KeybindList DecreaseDelay { get; set; } = KeybindList.Parse("PageDown");
    }
}
