using System.Globalization;

namespace Stardew.Velrifen.AutomaticGates.Framework
{
    // A gate key "x,y|Location" read back.
    public readonly record struct GateKeyData(string LocationName, float X, float Y);

    public static class GateKeyParser
    {
        public static bool TryParse(string key, out GateKeyData parsed)
        {
            parsed = default;
            int bar = key.IndexOf('|');
            string[] xy = bar < 0 ? [] : key[..bar].Split(',');
            if (xy.Length != 2
                || !float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            {
                return false;
            }

            parsed = new GateKeyData(key[(bar + 1)..], x, y);
            return true;
        }
    }
}
