// Stand-in of the BiggerBackpack module (not its code): its console command sets the player's backpack size.
using StardewModdingAPI;
using StardewValley;

namespace BiggerBackpack;

public sealed class ModEntry : Mod
{
    public override void Entry(IModHelper helper) => helper.ConsoleCommands.Add("player_setbackpacksize", "Sets the backpack size: player_setbackpacksize <slots>.", this.command);

    private void command(string name, string[] args)
    {
        Farmer player = Game1.player;
        player.MaxItems = int.Parse(args[0]);
        while (player.Items.Count < player.MaxItems) player.Items.Add(null);
    }
}
