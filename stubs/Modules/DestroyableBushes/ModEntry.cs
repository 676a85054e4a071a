// Stand-in of the DestroyableBushes module (not its code): every bush can be destroyed with an axe.
using HarmonyLib;
using StardewModdingAPI;
using StardewValley.TerrainFeatures;

namespace DestroyableBushes;

public sealed class ModEntry : Mod
{
    public override void Entry(IModHelper helper)
        => new Harmony(this.ModManifest.UniqueID + ".DestroyableBushes").Patch(AccessTools.Method(typeof(Bush), nameof(Bush.isDestroyable)), postfix: new HarmonyMethod(typeof(ModEntry), nameof(AfterIsDestroyable)));

    public override object? GetApi() => new DestroyableBushesApi();

    private static void AfterIsDestroyable(ref bool __result) => __result = true;
}

/// <summary>The module's API: the stand-in has no multiplayer policy to report.</summary>
public sealed class DestroyableBushesApi { }
