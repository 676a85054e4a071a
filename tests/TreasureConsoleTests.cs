// Console tests of BillboardTV: the Treasure Trail channel, clues, game-menu tab, tokens command, validation, Treasure Machine and farmhand play, through the console.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BillboardTV;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Host;
using StardewValley;
using StardewValley.Menus;
using Xunit;

namespace LorvoTix.Tests;

public class TreasureConsoleTests
{
    /// <summary>
    /// Spin is the click the tests use as the machine's spin button.
    /// </summary>
    private const string KeyPrefix = "garnovex.LorvoTix/Treasure", Spin = "click 640 480";
    private static Farmer Host => Game1.MasterPlayer;

    /// <summary>
    /// Runs Game.Run once with no commands before the first test. Catalog's initializer runs before
    /// this body.
    /// </summary>
    static TreasureConsoleTests() => Game.Run();
    /// <summary>
    /// The clue catalog shipped next to the test assembly, used to build the expected clue text and
    /// to look up target kinds.
    /// </summary>
    private static readonly TreasureCatalog Catalog = JsonSerializer.Deserialize<TreasureCatalog>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "treasure-clues.json")));

    private static Farmer Farmhand()
    {
        Farmer farmhand = Game.Farmhand();
        Game.Run("tick 60");
        return farmhand;
    }

    /// <summary>
    /// Writes a hunt for today whose targets are the given ids in order, starting with Step left at
    /// its default.
    /// </summary>
    private static void Hunt(Farmer who, params string[] ids) => Save(who, new TreasureHuntState { Day = Game1.Date.TotalDays, TargetIds = [.. ids] });

    private static void Save(Farmer who, TreasureHuntState state)
    {
        // Also removes the LuckExperience entry, so a rewritten hunt starts without one.
        who.modData[KeyPrefix + "Hunt"] = JsonSerializer.Serialize(state);
        who.modData.Remove(KeyPrefix + "LuckExperience");
    }

    private static TreasureHuntState State(Farmer who) => JsonSerializer.Deserialize<TreasureHuntState>(who.modData[KeyPrefix + "Hunt"]);
    /// <summary>
    /// An absent key counts as zero tokens.
    /// </summary>
    private static int Tokens(Farmer who) => int.Parse(who.modData.GetValueOrDefault(KeyPrefix + "Tokens", "0"));
    /// <summary>
    /// Returns null when no reward is reserved.
    /// </summary>
    private static TreasureSpinReservation Pending(Farmer who) => who.modData.TryGetValue(KeyPrefix + "PendingReward", out string json) ? JsonSerializer.Deserialize<TreasureSpinReservation>(json) : null;
    /// <summary>
    /// Sums the stack sizes of every slot holding the qualified id; empty slots are skipped.
    /// </summary>
    private static int Count(Farmer who, string id) => who.Items.Where(item => item?.QualifiedItemId == id).Sum(item => item.Stack);

    // Chooses the Fjord Treasure Trail on the TV of the active screen's house.
    private static string WatchChannel(string house)
    {
        string question = Game.Run("close", $"warp {house} 8 3", "act 8 2");
        // Channel numbers come from the printed question, so the answer doesn't depend on the
        // order of the channel list.
        return Game.Run("answer " + Regex.Match(question, @"(\d+)\. Fjord Treasure Trail").Groups[1].Value);
    }

    // Opens the player's own Treasure Machine with the given tokens; returns the backpack to restore.
    private static List<Item> OpenMachine(Farmer who, int screen, int tokens)
    {
        Game.Run($"screen {screen}", "close");
        // Sets the exact balance and clears any reservation before the machine at (2,3) in the
        // player's home is used.
        who.modData[KeyPrefix + "Tokens"] = tokens.ToString();
        who.modData.Remove(KeyPrefix + "PendingReward");
        Game.Run($"warp {who.homeLocation} 2 4", "act 2 3");
        Assert.IsType<TreasureSlotMenu>(Game1.activeClickableMenu);
        // Clears the whole backpack so rewards always have room. The caller restores the returned
        // list.
        return Backpack(who, keepTools: false);
    }

    // Empties the backpack (but for the tools when asked) so the test's items fit; returns what to restore.
    private static List<Item> Backpack(Farmer who, bool keepTools)
    {
        // The copy is taken before removal so that Restore can put everything back.
        List<Item> items = who.Items.ToList();
        who.Items.RemoveAll(item => !keepTools || item is not Tool);
        return items;
    }

    private static void FillBackpack(Farmer who)
    {
        who.Items.Clear();
        // Fills every slot up to MaxItems with 999-item stacks, so no reward can fit.
        for (int i = 0; i < who.MaxItems; i++) who.Items.Add(ItemRegistry.Create("(O)330", 999));
    }

    private static void Restore(Farmer who, List<Item> items)
    {
        who.Items.Clear();
        who.Items.AddRange(items);
    }

    [Fact]
    public void TvChannel_StartsTodaysHunt_ShowsCurrentClue_ThenNoMoreClues()
    {
        Game.Run("screen 0");
        // Removing the hunt makes the channel start a new one for today.
        Host.modData.Remove(KeyPrefix + "Hunt");
        string first = WatchChannel("FarmHouse");
        TreasureHuntState state = State(Host);
        // A new hunt holds 2 to 5 targets, and the first clue is shown right away.
        Assert.InRange(state.TargetIds.Count, 2, 5);
        Assert.Contains("Today's trail is yours alone.", first);
        Assert.Contains(Clue(state.TargetIds[0]), first);

        // With Step 1 the channel shows the second target's clue.
        state.Step = 1;
        Save(Host, state);
        Assert.Contains(Clue(state.TargetIds[1]), WatchChannel("FarmHouse"));
        // Step equal to the number of targets means the trail is finished, and the channel says
        // so.
        state.Step = state.TargetIds.Count;
        Save(Host, state);
        Assert.Contains("There are no more clues today.", WatchChannel("FarmHouse"));
        Game.Run("close");

        static string Clue(string id)
        {
            TreasureTarget target = Catalog.Targets.Single(target => target.Id == id);
            // Expected text: the clue formatted for the lower-case season, a newline, then the
            // location tip with its leading '^' removed.
            return target.FormatClue(Game1.Date.Season.ToString().ToLowerInvariant()) + "\n" + TreasureTrailPresentation.GetLocationTip(target).TrimStart('^');
        }
    }

    [Fact]
    public void Clues_EveryKindAndTimedAction_CompletesThroughItsTrigger_WithTokenAndLuckXp()
    {
        Game.Run("screen 0", "close");
        // Sleeps past a day that is already later than 6:40, so that "time 640" can start the run
        // before the timed clues.
        if (Game1.timeOfDay > 640) Game.Run("sleep");
        List<Item> items = Backpack(Host, keepTools: true);
        Game.Run("time 640", "give (O)472 3", "give (T)BambooPole");
        // Twelve targets covering every clue kind. Each command group below completes the current
        // target in order.
        Hunt(Host, "T001", "P001", "T002", "L001", "T004", "O001", "B001", "T003", "N001", "M001", "T005", "I001");
        int tokens = Tokens(Host), luck = Host.experiencePoints[Farmer.luckSkill];
        string output = Game.Run(
            "warp Farm 5 24", "hold (T)Hoe", "use 5 25", "tick 60", "hold (T)WateringCan", "use 5 25", "tick 60", "close",
            "hold (T)Hoe", "use 6 24", "tick 60", "use 4 24", "tick 60", "use 5 23", "tick 60",
            "hold (O)472", "use 6 24", "use 4 24", "use 5 23", "close",
            "warp Mountain 14 16", "walk 14 15", "hold (T)BambooPole", "use 14 14", "tick 120", "close",
            "warp Mountain 24 22", "walk 24 24", "close",
            "warp Beach 15 2", "close",
            "warp Town 20 20", "walk 20 22", "close",
            "warp Town 22 16", "walk 22 15", "act 22 14", "close",
            "warp Town 18 10", "walk 18 9", "act 18 8", "close",
            "warp Town 15 14", "walk 15 13", "act 15 12", "close", "close",
            "warp Town 25 23", "walk 25 25", "close", "walk 3 25", "walk 3 27", "close", "walk 27 27", "walk 27 3", "close",
            "warp Town 15 19", "sit", "time 700", "close",
            "warp SeedShop 12 8", "walk 12 10", "close");
        Restore(Host, items);
        // Each of the twelve targets pays one token and 50 luck XP, which adds 12 tokens and 600
        // XP.
        Assert.Equal(12, Regex.Matches(output, "You found a treasure token!").Count);
        // The planting clue reports partial progress before it completes.
        Assert.Contains("Planting clue: 2 of 3 planted.", output);
        Assert.Contains("Checkpoint reached.", output);
        Assert.True(State(Host).IsComplete);
        Assert.Equal((tokens + 12, luck + 12 * 50), (Tokens(Host), Host.experiencePoints[Farmer.luckSkill]));
    }

    [Fact]
    public void Clues_WrongSeedRefusedUnchanged_ExpiredTimedClueReplaced()
    {
        Game.Run("screen 0", "close");
        // The run needs 13:10 to still lie ahead today, so the time change below can expire T004.
        if (Game1.timeOfDay > 1300) Game.Run("sleep");
        Hunt(Host, "P001", "O001");
        int tokens = Tokens(Host);
        List<Item> items = Backpack(Host, keepTools: true);
        string refused = Game.Run("give (O)477", "warp Farm 8 24", "hold (T)Hoe", "use 8 25", "tick 60", "hold (O)477", "use 8 25");
        Restore(Host, items);
        Assert.Contains("This clue needs Parsnip Seeds.", refused);
        // A wrong seed leaves both Step and PlantProgress at 0.
        Assert.Equal((0, 0), (State(Host).Step, State(Host).PlantProgress));

        Hunt(Host, "T004", "O001");
        // Moving the clock to 13:10 expires timed clue T004 and swaps it for a target of another
        // kind.
        string replaced = Game.Run("time 1310");
        TreasureHuntState state = State(Host);
        Assert.Contains($"Replaced expired Treasure Trail clue T004 with {state.CurrentTargetId}", replaced);
        Assert.NotEqual("Timed", Catalog.Targets.Single(target => target.Id == state.CurrentTargetId).Kind);
        // The replacement keeps Step at 0, leaves the second target as it was and grants no token.
        Assert.Equal((0, "O001", tokens), (state.Step, state.TargetIds[1], Tokens(Host)));
    }

    [Fact]
    public void GameMenu_AddsTreasureTabAndPage_RightTriggerOnExitTabMovesToIt()
    {
        // Opens the game menu on tab 9. On the next action the right trigger moves it to the added
        // tab 10.
        Game.Run("screen 0", "close", "menu", "tab 9");
        var menu = (GameMenu)Game1.activeClickableMenu;
        Assert.Equal(11, menu.tabs.Count);
        Assert.Equal(10, menu.getTabNumberFromName(menu.tabs[10].name));
        string output = Game.Run("pad RightTrigger", "state", "close");
        Assert.Equal(10, menu.currentTab);
        Assert.Contains("page 10: TreasureTrailPage", output);
    }

    [Fact]
    public void TokensCommand_AddsToHostOrNamedPlayer_RefusesEachCodedCase()
    {
        Farmer farmhand = Farmhand();
        Game.Run("screen 0");
        int host = Tokens(Host), hand = Tokens(farmhand);
        // With no arguments the command adds 50 tokens to the host. With an amount and a name it
        // adds that amount to the named player.
        Assert.Contains($"Added 50 treasure tokens to {Host.Name} ({Host.UniqueMultiplayerID}). Balance: {host + 50}.", Game.Run("tf_treasure_tokens"));
        Assert.Contains($"Added 5 treasure tokens to {farmhand.Name} ({farmhand.UniqueMultiplayerID}). Balance: {hand + 5}.", Game.Run($"tf_treasure_tokens 5 {farmhand.Name}"));
        // An amount of 10001 gets the usage text.
        Assert.Contains("Usage: tf_treasure_tokens", Game.Run("tf_treasure_tokens 10001"));
        Assert.Contains("No saved player exactly matches 'Nobody'.", Game.Run("tf_treasure_tokens 5 Nobody"));
        string name = farmhand.Name;
        // Gives the farmhand the host's name so two saved players match. The original name is
        // restored right after.
        farmhand.Name = Host.Name;
        string twoNamed = Game.Run($"tf_treasure_tokens 5 {Host.Name}");
        farmhand.Name = name;
        Context.IsWorldReady = false;
        string noSave = Game.Run("tf_treasure_tokens");
        Context.IsWorldReady = true;
        string onFarmhand = Game.Run("screen 1", "tf_treasure_tokens", "screen 0");
        Assert.Contains($"More than one saved player is named '{Host.Name}'.", twoNamed);
        Assert.Contains("Load a save before granting treasure tokens.", noSave);
        Assert.Contains("tf_treasure_tokens is host-only", onFarmhand);
        // None of the refusals changed a balance: only the +50 and +5 grants took effect.
        Assert.Equal((host + 50, hand + 5), (Tokens(Host), Tokens(farmhand)));
    }

    [Fact]
    public void ValidationApi_ReportsComputedStatus_PassedOnTheLoadedWorld()
    {
        string passed = Game.Run("screen 0", "close", "api BillboardTV GetValidationStatus", "api BillboardTV ValidateAllClues");
        // An unparsable reservation string makes both the status and the clue validation fail. It
        // is removed again right after.
        Host.modData[KeyPrefix + "PendingReward"] = "{";
        string failed = Game.Run("api BillboardTV GetValidationStatus", "api BillboardTV ValidateAllClues");
        Host.modData.Remove(KeyPrefix + "PendingReward");
        Assert.Contains("{\"State\":\"PASSED\",\"CatalogCount\":\"12\"", passed);
        Assert.Contains("\"RunnableTargetCount\":\"12\"", passed);
        Assert.Contains("\"TriggerableTargetCount\":\"12\"", passed);
        Assert.Contains("[api] ValidateAllClues: true", passed);
        Assert.Contains("{\"State\":\"FAILED\"", failed);
        Assert.Contains("\"PendingRewardsValid\":\"False\"", failed);
        Assert.Contains("[api] ValidateAllClues: false", failed);
    }

    [Fact]
    public void Machines_PlacedInEveryHouse_CatchUpTokensGrantedOnce()
    {
        Farmer farmhand = Farmhand();
        Game.Run("screen 0", "close", "warp FarmHouse 5 9");
        Assert.Equal("Fjord Treasure Machine", Game1.bigCraftableData[TreasureHuntManager.MachineId].Name);
        // Removes the host's machine together with its installed and catch-up flags, so the next
        // update places it again and makes the one-time grant.
        Utility.getHomeOfFarmer(Host).Objects.Remove(Machines(Host).Single().Key);
        Host.modData.Remove(KeyPrefix + "MachineInstalled");
        Host.modData.Remove(KeyPrefix + "TokenCatchUpV1");
        int tokens = Tokens(Host), grant = TreasureEconomy.GetCatchUpTokenGrant(Game1.Date.TotalDays);
        // The second run sleeps and ticks again; because the catch-up flag is set again, it grants
        // nothing.
        string placed = Game.Run("tick 60"), again = Game.Run("sleep", "tick 60");
        Assert.Contains($"Granted {grant} one-time Treasure Machine catch-up tokens to {Host.Name} ({Host.UniqueMultiplayerID}); balance: {tokens + grant}.", placed);
        Assert.DoesNotContain("Granted", again);
        Assert.Equal(tokens + grant, Tokens(Host));
        // Each house ends with exactly one machine owned by that player.
        Assert.All(new[] { Host, farmhand }, who => Assert.Single(Machines(who)));

        static List<KeyValuePair<Microsoft.Xna.Framework.Vector2, StardewValley.Object>> Machines(Farmer who)
            => Utility.getHomeOfFarmer(who).Objects.Pairs.Where(pair => pair.Value.QualifiedItemId == TreasureHuntManager.MachineQualifiedId
                && pair.Value.modData[KeyPrefix + "MachineOwner"] == who.UniqueMultiplayerID.ToString()).ToList();
    }

    [Fact]
    public void MachineSpin_SpendsTokenTurnsReelsAndPays_RefusesWithoutTokenOrRoom()
    {
        List<Item> items = OpenMachine(Host, 0, 1);
        int money = Host.Money;
        string started = Game.Run(Spin);
        // The reward is reserved when the spin starts, before anything is paid.
        TreasureReward reward = Pending(Host).Reward;
        int had = Count(Host, reward.ItemId);
        Assert.Contains("The relics begin to turn...", started);
        Assert.Equal(0, Tokens(Host));
        string paid = Game.Run("tick 200", "state");
        // The reels come to rest on the symbols for the reward's tier, at the three pixel
        // positions that "state" reports.
        IReadOnlyList<string> reels = TreasureEconomy.GetResultReelSymbols(reward.Tier);
        Assert.Contains($"Won {reward.Text}!", paid);
        Assert.Contains($"Reels: {reels[0]}@496,296 {reels[1]}@640,296 {reels[2]}@784,296", paid);
        Assert.Equal((had + reward.Count, money + reward.Gold), (Count(Host, reward.ItemId), Host.Money));
        Assert.Null(Pending(Host));

        // With no token left the spin is refused.
        Assert.Contains("You need a treasure token to spin.", Game.Run(Spin));
        Host.modData[KeyPrefix + "Tokens"] = "1";
        FillBackpack(Host);
        // A full backpack refuses the spin before the token is spent or a reward is reserved.
        string full = Game.Run(Spin);
        Restore(Host, items);
        Game.Run("close");
        Assert.Contains("Make room in your backpack before spinning.", full);
        Assert.Equal(1, Tokens(Host));
        Assert.Null(Pending(Host));
    }

    [Fact]
    public void MachineSpin_AfterElevenDrySpins_TwelfthIsAtLeastExceptional()
    {
        List<Item> items = OpenMachine(Host, 0, 3);
        for (int i = 0; i < 3; i++)
        {
            // Sets the dry-spin counter to 11 before each of the three spins, so every spin is the
            // twelfth and pays Exceptional or better.
            Host.modData[KeyPrefix + "DrySpinsV1"] = "11";
            Game.Run(Spin);
            Assert.InRange(Pending(Host).Reward.Tier, TreasureRewardTier.Exceptional, TreasureRewardTier.Jackpot);
            Game.Run("tick 200");
            // Paying out resets the counter to "0".
            Assert.Equal("0", Host.modData[KeyPrefix + "DrySpinsV1"]);
        }
        Restore(Host, items);
        Game.Run("close");
    }

    [Fact]
    public void PendingReward_HeldWhenBackpackFillsBeforeClaim_PaidByNextSpinWithoutNewRoll()
    {
        List<Item> items = OpenMachine(Host, 0, 0);
        TreasureSpinReservation held;
        // Spins until the reserved reward carries no gold, paying out any gold rewards along the
        // way. Only an item-only reward can then be blocked by a full backpack.
        do
        {
            Host.modData[KeyPrefix + "Tokens"] = "1";
            Game.Run(Spin);
            held = Pending(Host);
            if (held.Reward.Gold > 0) Game.Run("tick 200");
        } while (held.Reward.Gold > 0);
        FillBackpack(Host);
        // The payout finds the backpack full, so it keeps the reservation exactly as it was.
        string refused = Game.Run("tick 200");
        // Empties the backpack so the resumed spin has room.
        Host.Items.Clear();
        Assert.Contains("Make room in your backpack, then spin again to collect the reserved reward.", refused);
        Assert.Equal(held, Pending(Host));

        int had = Count(Host, held.Reward.ItemId);
        // With zero tokens, spinning again replays the held reward instead of rolling a new one or
        // charging a token.
        string resumed = Game.Run(Spin);
        Assert.Contains("Your reserved reward returns to the reels...", resumed);
        Assert.Equal((held.Reward, 0), (Pending(Host).Reward, Tokens(Host)));
        Assert.Contains($"Won {held.Reward.Text}!", Game.Run("tick 200"));
        Assert.Equal(had + held.Reward.Count, Count(Host, held.Reward.ItemId));
        Assert.Null(Pending(Host));
        Restore(Host, items);
        Game.Run("close");
    }

    [Fact]
    public void Farmhand_Channel_Clue_SpinPaidOnce_ReplayedRequestAndForeignSessionResponseIgnored()
    {
        Farmer farmhand = Farmhand();
        long hostId = Host.UniqueMultiplayerID;
        Hunt(farmhand, "O001", "I001");
        farmhand.modData[KeyPrefix + "Tokens"] = "0";
        var held = new List<(ModMessageReceivedEventArgs Args, int From, long[] To)>();
        ModMessageReceivedEventArgs spinRequest = null;
        bool keptUntilAck = false;
        // Runs only on the host's screen. It records the spin request for a later replay, and at
        // the claim request notes whether the farmhand's reservation still exists.
        EventHandler<ModMessageReceivedEventArgs> onHost = (_, e) =>
        {
            if (!Context.IsMainPlayer) return;
            // Takes the host's reply to the start request out of the delivery queue and holds it,
            // so a forged copy can be delivered first.
            if (e.Type == "Treasure/StartRequest") held.Add(GameHost.Messages.Dequeue());
            if (e.Type == "Treasure/SpinRequest") spinRequest = e;
            if (e.Type == "Treasure/SpinClaimRequest") keptUntilAck = Pending(farmhand) is not null;
        };
        GameHost.Mod.Helper.Events.Multiplayer.ModMessageReceived += onHost;
        try
        {
            Game.Run("screen 1");
            string asked = WatchChannel(farmhand.homeLocation);
            var response = held.Single();
            JsonNode foreign = JsonNode.Parse(response.Args.Json);
            foreign["Session"] = "another";
            // Delivers a copy of the reply carrying a different Session value; the farmhand must
            // ignore it.
            GameHost.Messages.Enqueue((new ModMessageReceivedEventArgs { FromModID = response.Args.FromModID, FromPlayerID = hostId, Type = response.Args.Type, Json = foreign.ToJsonString() }, response.From, response.To));
            string dropped = Game.Run("tick");
            // Only the genuine reply, delivered on the following tick, shows the clue.
            GameHost.Messages.Enqueue(response);
            Assert.DoesNotContain("[dialogue]", asked + dropped);
            Assert.Contains("Something glints in the grass", Game.Run("tick"));

            int luck = farmhand.experiencePoints[Farmer.luckSkill];
            Assert.Contains("You found a treasure token!", Game.Run("close", "warp Town 20 20", "walk 20 22", "close"));
            Assert.Equal((1, luck + 50), (Tokens(farmhand), farmhand.experiencePoints[Farmer.luckSkill]));

            List<Item> items = OpenMachine(farmhand, 1, 1);
            Assert.Contains("The relics begin to turn...", Game.Run(Spin));
            TreasureSpinReservation reservation = Pending(farmhand);
            int had = Count(farmhand, reservation.Reward.ItemId), money = farmhand.Money;
            Assert.Contains($"Won {reservation.Reward.Text}!", Game.Run("tick 200"));
            // The reservation was still present when the claim request reached the host, so it is
            // kept until the claim is acknowledged.
            Assert.True(keptUntilAck);
            Assert.Null(Pending(farmhand));
            // The paid claim's id is kept as the farmhand's receipt.
            Assert.Equal(reservation.ClaimId, farmhand.modData[KeyPrefix + "RewardReceipt"]);
            Assert.Equal((had + reservation.Reward.Count, money + reservation.Reward.Gold), (Count(farmhand, reservation.Reward.ItemId), farmhand.Money));

            farmhand.modData[KeyPrefix + "Tokens"] = "1";
            // Replays the earlier spin request from screen 1. With a token available it must
            // neither spend it nor reserve a reward.
            GameHost.Messages.Enqueue((spinRequest, 1, [hostId]));
            Game.Run("tick");
            Assert.Equal(1, Tokens(farmhand));
            Assert.Null(Pending(farmhand));
            Restore(farmhand, items);
        }
        finally
        {
            // Unsubscribing in finally keeps the handler from seeing messages in later tests.
            GameHost.Mod.Helper.Events.Multiplayer.ModMessageReceived -= onHost;
            Game.Run("close", "screen 0");
        }
    }

    [Fact]
    public void Farmhand_ExpiredTimedClue_AsksHostAtTimeChange_ShowsHostsClueAndTokens()
    {
        Farmer farmhand = Farmhand();
        Game.Run("screen 0", "close");
        if (Game1.timeOfDay > 1300) Game.Run("sleep");
        Hunt(farmhand, "T004", "O001");
        farmhand.modData[KeyPrefix + "Tokens"] = "0";
        Game.Run("screen 1");
        WatchChannel(farmhand.homeLocation);
        // Sets the farmhand's balance after the channel has started the hunt, so the count shown
        // later has to come from the host's answer.
        farmhand.modData[KeyPrefix + "Tokens"] = "9";
        var types = new List<string>();
        EventHandler<ModMessageReceivedEventArgs> record = (_, e) => types.Add(e.Type);
        GameHost.Mod.Helper.Events.Multiplayer.ModMessageReceived += record;
        // Moving to 13:10 on the farmhand's screen sends one StateRequest and receives one
        // Response.
        Game.Run("close", "time 1310");
        GameHost.Mod.Helper.Events.Multiplayer.ModMessageReceived -= record;
        int tokens = BillboardTV.ModEntry.Treasure.GetVisibleTokenCount();
        // Reads the farmhand's local hunt state through the private GetLocalState while screen 1
        // is still active.
        var local = (TreasureHuntState)typeof(TreasureHuntManager).GetMethod("GetLocalState", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(BillboardTV.ModEntry.Treasure, null);
        Game.Run("screen 0");
        Assert.Equal(["Treasure/StateRequest", "Treasure/Response"], types);
        Assert.Equal(9, tokens);
        // The local state has dropped the expired T004 and matches the current target stored on
        // the farmhand.
        Assert.NotEqual("T004", local.CurrentTargetId);
        Assert.Equal(State(farmhand).CurrentTargetId, local.CurrentTargetId);
    }
}
