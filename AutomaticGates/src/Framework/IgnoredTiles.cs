using Microsoft.Xna.Framework;
using System.Collections.Generic;

namespace AutomaticGates.Framework
{
    // The tiles one player told the mod to leave alone, per location name.
    public class IgnoredTiles
    {
        public string Name { get; set; }
        public string Farm { get; set; }
        /// <summary>
        /// Maps a location name to its ignored tiles. Names whose list empties are dropped when
        /// ignores change.
        /// </summary>
        public Dictionary<string, List<Vector2>> TilesLocation { get; set; } = new();
    }
}
