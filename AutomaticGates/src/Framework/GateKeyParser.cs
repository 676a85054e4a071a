using System;
using Microsoft.Xna.Framework;

namespace Stardew.Velrifen.AutomaticGates.Framework
{
    // A gate key "x,y|Location" read back.
    public readonly record struct GateKeyData(string LocationName, float X, float Y);

    public static class GateKeyParser
    {
        // The coordinates are read by ModEntry.GetVector2, the module's own invariant-culture reader.
        public static bool TryParse(string key, out GateKeyData parsed)
        {
            parsed = default;
            // Splits at the first bar, so everything after it, bars included, becomes the location
            // name.
            int bar = key.IndexOf('|');
            if (bar < 0)
            {
                return false;
            }

            try
            {
                Vector2 tile = ModEntry.GetVector2(key[..bar]);
                parsed = new GateKeyData(key[(bar + 1)..], tile.X, tile.Y);
                return true;
            }
            catch (FormatException)
            {
                // Malformed coordinates report false instead of throwing.
                return false;
            }
        }
    }
}
