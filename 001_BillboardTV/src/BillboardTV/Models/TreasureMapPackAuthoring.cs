using System.Text.Json;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Delegates;
using StardewValley.GameData;
using StardewValley.GameData.Locations;
using StardewValley.Triggers;

namespace BillboardTV
{
    public sealed record TreasureActionResult(bool Accepted, bool Completed, string Kind, string Message);
}
