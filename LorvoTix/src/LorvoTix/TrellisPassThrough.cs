using System.Reflection;
using HarmonyLib;
using StardewValley;
using StardewValley.TerrainFeatures;

namespace LorvoTix;

/// <summary>Lets farmers walk through trellis (raised) crops, which the game otherwise treats as solid.</summary>
internal sealed class TrellisPassThrough
{
    private static readonly MethodInfo Target = AccessTools.Method(typeof(HoeDirt), nameof(HoeDirt.isPassable), [typeof(Character)]);
    private readonly Harmony Harmony;

    public TrellisPassThrough(Harmony harmony)
    {
        this.Harmony = harmony;
        harmony.Patch(Target, postfix: new HarmonyMethod(typeof(TrellisPassThrough), nameof(AfterIsPassable)));
    }

    /// <summary>Computed checks: the patch is this mod's, and a raised crop lets a farmer through but not an animal.</summary>
    public IDictionary<string, bool> GetValidationStatus()
    {
        HoeDirt dirt = new(HoeDirt.dry, Game1.getFarm()) { crop = new Crop("473", 0, 0, Game1.getFarm()) };
        return new Dictionary<string, bool>
        {
            ["PatchOwned"] = Harmony.GetPatchInfo(Target)?.Postfixes.Any(patch => patch.owner == this.Harmony.Id) == true,
            ["RaisedCrop"] = dirt.crop.raisedSeeds.Value,
            ["FarmerPasses"] = Game1.player is not null && dirt.isPassable(Game1.player),
            ["NonFarmerBlocked"] = !dirt.isPassable(new FarmAnimal("White Chicken", 0, 0))
        };
    }

    private static void AfterIsPassable(HoeDirt __instance, Character c, ref bool __result)
    {
        if (c is Farmer && __instance.crop?.raisedSeeds.Value == true)
            __result = true;
    }
}
