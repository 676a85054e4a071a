using HarmonyLib;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Objects;

namespace BillboardTV;

// The BillboardTV module: runs the Fjord Treasure Trail and adds its channel to every TV.
public sealed class ModEntry : Mod
{
    private const string ChannelKey = "garnovex.LorvoTix_FjordTreasureTrail";
    internal static TreasureHuntManager Treasure;

    public override void Entry(IModHelper helper)
    {
        var harmony = new Harmony(ModManifest.UniqueID);
        Treasure = new TreasureHuntManager(this, harmony);
        harmony.Patch(AccessTools.Method(typeof(GameLocation), nameof(GameLocation.createQuestionDialogue), [typeof(string), typeof(Response[]), typeof(GameLocation.afterQuestionBehavior)]),
            prefix: new HarmonyMethod(typeof(ModEntry), nameof(BeforeQuestion)));
    }

    public override object GetApi() => Treasure.GetValidationApi();

    // The TV asks its channel question with selectChannel as the answer handler: add the channel before "(Leave)" and route its answer.
    private static void BeforeQuestion(ref Response[] answerChoices, ref GameLocation.afterQuestionBehavior afterDialogueBehavior)
    {
        // Only questions answered by a TV are changed; all others pass through unchanged.
        if (afterDialogueBehavior?.Target is not TV) return;
        // Captured so every other answer still reaches the TV's own handler.
        GameLocation.afterQuestionBehavior selectChannel = afterDialogueBehavior;
        // Keeps "(Leave)" last: A, B, (Leave) becomes A, B, the channel, (Leave). An empty choices
        // array makes the range throw.
        answerChoices = [.. answerChoices[..^1], new Response(ChannelKey, "Fjord Treasure Trail"), answerChoices[^1]];
        afterDialogueBehavior = (who, answer) =>
        {
            if (answer == ChannelKey) Treasure.ShowTreasureChannel(who);
            else selectChannel(who, answer);
        };
    }
}
