/*
 * Rewrites GameLocation.lockedDoorWarp so Pierre's door no longer closes on Wednesday. A Harmony
 * transpiler finds the one place where "Wed" is loaded and passed to string.Equals, and swaps that
 * Equals call for ShouldApplyVanillaWeeklyClosure. The swap consumes the same two strings, so the
 * rest of the method is unchanged. The constructor installs the patch at once, and HasOwnedPatch
 * checks for a transpiler owned by this Harmony ID.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using StardewValley;

// ReSharper disable once CheckNamespace
namespace LorvoTix;

/// <summary>
/// Removes vanilla's Wednesday closure of Pierre's door without changing Pierre's independent Wednesday travel system.
/// </summary>
internal sealed class PierreStoreHours
{
    private readonly Harmony Harmony;

    /// <summary>Whether this mod's exact transpiler is currently installed.</summary>
    internal bool HasOwnedPatch => Harmony.GetPatchInfo(Target)?.Transpilers.Any(patch => patch.owner == Harmony.Id) == true;

    /// <summary>Vanilla's exact locked-door check.</summary>
    private readonly MethodInfo Target;

    internal PierreStoreHours(Harmony harmony)
    {
        Harmony = harmony;
        Target = AccessTools.Method(typeof(GameLocation), nameof(GameLocation.lockedDoorWarp), new[] { typeof(Microsoft.Xna.Framework.Point), typeof(string), typeof(int), typeof(int), typeof(string), typeof(int) });
        harmony.Patch(Target, transpiler: new HarmonyMethod(typeof(PierreStoreHours), nameof(RemoveVanillaWednesdayClosure)));
    }

    private static IEnumerable<CodeInstruction> RemoveVanillaWednesdayClosure(IEnumerable<CodeInstruction> instructions)
    {
        var patched = instructions.ToList();
        var shouldApplyClosure = AccessTools.Method(typeof(PierreStoreHours), nameof(ShouldApplyVanillaWeeklyClosure));
        var replacements = 0;

        // The loop stops one short of the end so that patched[i + 1] always exists.
        for (var i = 0; i < patched.Count - 1; i++)
        {
            if (patched[i].opcode != OpCodes.Ldstr || patched[i].operand as string != "Wed"
                || patched[i + 1].operand is not System.Reflection.MethodInfo { DeclaringType: var type } method || type != typeof(string) || method.Name != nameof(string.Equals))
                continue;

            var replacement = new CodeInstruction(OpCodes.Call, shouldApplyClosure);
            // Moving the labels and exception blocks keeps jumps that targeted the old call
            // pointed at its replacement.
            replacement.labels.AddRange(patched[i + 1].labels);
            replacement.blocks.AddRange(patched[i + 1].blocks);
            patched[i + 1] = replacement;
            replacements++;
        }

        // Zero or several matches throw, so Harmony fails the patch instead of changing an
        // unexpected check.
        if (replacements != 1)
            throw new System.InvalidOperationException($"Expected one vanilla Pierre Wednesday-door check, found {replacements}.");

        return patched;
    }

    /// <summary>
    /// If the closure day is "Wed" this always returns false. Any other day is compared ordinally,
    /// so ("Mon", "Mon") returns true.
    /// </summary>
    internal static bool ShouldApplyVanillaWeeklyClosure(string actualDay, string vanillaClosureDay)
        => !string.Equals(vanillaClosureDay, "Wed", System.StringComparison.Ordinal)
           && string.Equals(actualDay, vanillaClosureDay, System.StringComparison.Ordinal);
}
