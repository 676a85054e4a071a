// Stand-in of the FriendsForever module (not its code): at day end, the player's friendships and the farm animals count as tended, so none decays.
using StardewModdingAPI;
using StardewValley;

namespace FriendsForever;

public sealed class ModEntry : Mod
{
    public override void Entry(IModHelper helper) => helper.Events.GameLoop.Saving += this.EndDay;

    private void EndDay(object sender, object e)
    {
        foreach (Friendship friendship in Game1.player.friendshipData.Values) friendship.TalkedToToday = true;
        foreach (FarmAnimal animal in Game1.locations.OfType<Farm>().SelectMany(farm => farm.getAllFarmAnimals())) animal.wasPet.Value = true;
    }
}
