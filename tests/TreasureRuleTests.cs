// Rule tests of BillboardTV: the treasure economy, clue actions, catalog validation and the request channel.
using BillboardTV;
using Xunit;

namespace LorvoTix.Tests;

public class TreasureRuleTests
{
    /// <summary>
    /// Builds a target with a seed for spring, summer and fall, two maze steps and a 600 to 1200
    /// window; the optional edit runs last, so a test can override or remove any of these defaults
    /// and change only the field it checks.
    /// </summary>
    private static TreasureTarget Target(string id, string kind, Action<TreasureTarget>? edit = null)
    {
        var target = new TreasureTarget { Id = id, Kind = kind, Clue = "clue", Location = "Town", Npc = "Lewis", Count = 1, Action = "Water", StartTime = 600, EndTime = 1200 };
        // Winter gets no seed, so a plant clue checked in winter cannot match any seed, which the
        // plant test relies on.
        foreach (string season in new[] { "spring", "summer", "fall" })
            target.Seeds[season] = new TreasureSeed { Id = "(O)472", Name = "Parsnip Seeds" };
        // Two steps is the smallest maze the validator accepts, since it reports "a maze needs 2-5
        // steps"; the short-maze case removes one to fall below that.
        target.MazeSteps = [new() { Clue = "step 1" }, new() { Clue = "step 2" }];
        edit?.Invoke(target);
        return target;
    }

    /// <summary>
    /// The target comes first in TargetIds and "next" follows it, so the target is the current clue
    /// until Step moves to 1.
    /// </summary>
    private static TreasureHuntState StateFor(TreasureTarget target) => new() { Day = 1, TargetIds = [target.Id, "next"] };

    [Fact]
    public void TierSelection_FollowsWeightsAndMinimumTier_RefusesRollsOutOfRange()
    {
        // The roll boundaries pin the weights: 2499 is the last Common roll, 2500 the first
        // Uncommon, 9899 still Prized and 9999 Jackpot; -1 and TierRollScale itself lie outside
        // the valid range.
        Assert.Equal(TreasureRewardTier.Common, TreasureEconomy.SelectRewardTier(2499));
        Assert.Equal(TreasureRewardTier.Uncommon, TreasureEconomy.SelectRewardTier(2500));
        Assert.Equal(TreasureRewardTier.Prized, TreasureEconomy.SelectRewardTier(9899));
        Assert.Equal(TreasureRewardTier.Jackpot, TreasureEconomy.SelectRewardTier(9999));
        Assert.Throws<ArgumentOutOfRangeException>(() => TreasureEconomy.SelectRewardTier(-1));
        Assert.Throws<ArgumentOutOfRangeException>(() => TreasureEconomy.SelectRewardTier(TreasureEconomy.TierRollScale));
        // With an Exceptional floor, roll 0 lands on Exceptional while 1300 throws, so a raised
        // floor changes which rolls are in range rather than only lifting the result.
        Assert.Equal(TreasureRewardTier.Exceptional, TreasureEconomy.SelectRewardTier(0, TreasureRewardTier.Exceptional));
        Assert.Throws<ArgumentOutOfRangeException>(() => TreasureEconomy.SelectRewardTier(1300, TreasureRewardTier.Exceptional));
    }

    [Fact]
    public void RewardPools_HoldTheSeasonsRewardsInTheTierRange_AndSelectByRoll()
    {
        // Every season, winter included, must have a non-empty pool for every tier, and each
        // reward in it must carry that tier, be available in that season and have a value inside
        // the tier's range.
        foreach (string season in new[] { "spring", "summer", "fall", "winter" })
            foreach (TreasureRewardTier tier in Enum.GetValues<TreasureRewardTier>())
            {
                var pool = TreasureEconomy.GetRewardPool(tier, season);
                var (min, max) = TreasureEconomy.GetTierValueRange(tier);
                Assert.NotEmpty(pool);
                Assert.All(pool, reward => Assert.True(reward.Tier == tier && reward.IsAvailableIn(season) && reward.Value >= min && reward.Value <= max, reward.Text));
            }
        // Starfruit is in the summer Prized pool but not the fall one, which shows that pools are
        // filtered by season.
        Assert.Contains(TreasureEconomy.GetRewardPool(TreasureRewardTier.Prized, "summer"), reward => reward.Text == "3 Starfruit");
        Assert.DoesNotContain(TreasureEconomy.GetRewardPool(TreasureRewardTier.Prized, "fall"), reward => reward.Text == "3 Starfruit");

        // The same roll 9900 in spring gives a 5000-gold reward with a second argument of 0 and
        // item (O)337 with -1, so a negative second argument still picks a reward.
        Assert.Equal(5000, TreasureEconomy.SelectReward(9900, 0, "spring").Gold);
        Assert.Equal("(O)337", TreasureEconomy.SelectReward(9900, -1, "spring").ItemId);
    }

    [Fact]
    public void PityAndCatchUp_RaiseTheFloorAfterDrySpins_GrantTwoTokensPerDay()
    {
        // The pity floor keeps Common through 10 dry spins and jumps to Exceptional at 11.
        Assert.Equal(TreasureRewardTier.Common, TreasureEconomy.GetMinimumTierForDrySpins(10));
        Assert.Equal(TreasureRewardTier.Exceptional, TreasureEconomy.GetMinimumTierForDrySpins(11));
        // The counter goes up by one after a Valuable result and stays at 11 after a Common one,
        // so it is capped at 11; a negative count is counted up from 0 to 1, and an Exceptional
        // result resets it to 0.
        Assert.Equal(4, TreasureEconomy.GetNextDrySpins(3, TreasureRewardTier.Valuable));
        Assert.Equal(11, TreasureEconomy.GetNextDrySpins(11, TreasureRewardTier.Common));
        Assert.Equal(1, TreasureEconomy.GetNextDrySpins(-4, TreasureRewardTier.Common));
        Assert.Equal(0, TreasureEconomy.GetNextDrySpins(5, TreasureRewardTier.Exceptional));
        // Migrated counts are clamped into 0 to 11: 40 becomes 11 and -2 becomes 0.
        Assert.Equal(11, TreasureEconomy.GetMigratedDrySpins(40));
        Assert.Equal(0, TreasureEconomy.GetMigratedDrySpins(-2));

        // The grant is two tokens for each day counting the current one: 0 gives 2 and 9 gives 20;
        // int.MaxValue stays int.MaxValue instead of overflowing, and a negative day count throws.
        Assert.Equal(2, TreasureEconomy.GetCatchUpTokenGrant(0));
        Assert.Equal(20, TreasureEconomy.GetCatchUpTokenGrant(9));
        Assert.Equal(int.MaxValue, TreasureEconomy.GetCatchUpTokenGrant(int.MaxValue));
        Assert.Throws<ArgumentOutOfRangeException>(() => TreasureEconomy.GetCatchUpTokenGrant(-1));
    }

    [Fact]
    public void IsKnownReward_AcceptsPoolLegacyAndScaledDownRewards_RefusesForged()
    {
        Assert.True(TreasureEconomy.IsKnownReward(TreasureEconomy.GetAllRewards()[0]));
        // A plain 750g Valuable reward passes.
        Assert.True(TreasureEconomy.IsKnownReward(new(TreasureRewardTier.Valuable, "", 0, 750, 750, "750g", "")));
        // The Copper Ore cases keep 5 gold of value per ore: 50 ore at 250 passes, but a value of
        // 251, a count of 101, or the same reward filed under Jackpot fails, so tier, item, count
        // and value must all agree with a known entry.
        Assert.True(TreasureEconomy.IsKnownReward(new(TreasureRewardTier.Common, "(O)378", 50, 0, 250, "50 Copper Ore", "")));
        Assert.False(TreasureEconomy.IsKnownReward(new(TreasureRewardTier.Common, "(O)378", 50, 0, 251, "50 Copper Ore", "")));
        Assert.False(TreasureEconomy.IsKnownReward(new(TreasureRewardTier.Common, "(O)378", 101, 0, 505, "101 Copper Ore", "")));
        Assert.False(TreasureEconomy.IsKnownReward(new(TreasureRewardTier.Jackpot, "(O)378", 50, 0, 250, "50 Copper Ore", "")));
        // Starfruit appears in a Prized pool, yet this one is refused, so a familiar reward text
        // is not enough when the other fields do not match. Forged gold such as 9,999g is refused
        // as well.
        Assert.False(TreasureEconomy.IsKnownReward(new(TreasureRewardTier.Prized, "(O)268", 3, 0, 2250, "3 Starfruit", "")));
        Assert.False(TreasureEconomy.IsKnownReward(new(TreasureRewardTier.Valuable, "", 0, 9999, 9999, "9,999g", "")));
    }

    [Fact]
    public void DebugTokenGrant_ParsesAmountAndPlayer_FindsTargetsByIdOrName()
    {
        // With no arguments the grant defaults to 50 tokens and an empty player; any words after
        // the amount are joined with single spaces into the player name.
        Assert.True(TreasureEconomy.TryParseDebugTokenGrant([], out int amount, out string player));
        Assert.Equal((50, ""), (amount, player));
        Assert.True(TreasureEconomy.TryParseDebugTokenGrant(["7", "Mary", "Ann"], out amount, out player));
        Assert.Equal((7, "Mary Ann"), (amount, player));
        // An amount of 0 or 10001, a non-number, or a name that is only whitespace makes the parse
        // fail.
        Assert.False(TreasureEconomy.TryParseDebugTokenGrant(["0"], out _, out _));
        Assert.False(TreasureEconomy.TryParseDebugTokenGrant(["10001"], out _, out _));
        Assert.False(TreasureEconomy.TryParseDebugTokenGrant(["x"], out _, out _));
        Assert.False(TreasureEconomy.TryParseDebugTokenGrant(["7", " "], out _, out _));

        // Names match without regard to case, and "3" matches both the player with id 3 and the
        // player named "3"; the duplicated id 3 is returned once, in the order of the list.
        TreasurePlayerIdentity[] players = [new(1, "Ann"), new(2, "ann"), new(3, "Bob"), new(3, "Bob"), new(4, "3")];
        Assert.Equal([1L, 2L], TreasureEconomy.FindDebugTokenTargets("ANN", players));
        Assert.Equal([3L, 4L], TreasureEconomy.FindDebugTokenTargets("3", players));
        Assert.Empty(TreasureEconomy.FindDebugTokenTargets("Cid", players));
    }

    [Fact]
    public void SelectTargets_SameForSameSavePlayerDay_CountsTwoToFive_SkipsUnavailable()
    {
        // Five Open targets sit beside three special ones: a plant, a public interior in SeedShop,
        // and a timed target with the narrower 800 to 1100 window.
        var catalog = new TreasureCatalog
        {
            Targets = new[] { "A", "B", "C", "D", "E" }.Select(id => Target(id, "Open")).Concat([
                Target("P", "Plant"), Target("S", "Interior", t => { t.Location = "SeedShop"; t.IsPublicInterior = true; }),
                Target("T", "Timed", t => { t.StartTime = 800; t.EndTime = 1100; })]).ToList()
        };
        // Over days 1 to 4 for save 9 and player 1, the counts 2, 3, 4 and 5 each occur exactly
        // once.
        Assert.Equal([2, 3, 4, 5], Enumerable.Range(1, 4).Select(day => TreasureEconomy.GetDailyClueCount(9, 1, day)).Order());

        bool sawTimed = false;
        for (int day = 1; day <= 40; day++)
        {
            // Calling twice with the same inputs must return the same ids in the same order; the
            // length must equal the daily count, and no id may repeat.
            var first = TreasureEconomy.SelectTargets(catalog, 9, 1, day, "spring", 600).Select(t => t.Id).ToList();
            Assert.Equal(first, TreasureEconomy.SelectTargets(catalog, 9, 1, day, "spring", 600).Select(t => t.Id));
            Assert.Equal(TreasureEconomy.GetDailyClueCount(9, 1, day), first.Count);
            Assert.Equal(first.Count, first.Distinct().Count());
            if (first.Contains("T"))
            {
                sawTimed = true;
                // Whenever the timed target is chosen, it is placed first.
                Assert.Equal("T", first[0]);
            }
            // In winter at 1650, none of the plant, interior or timed targets is chosen.
            Assert.DoesNotContain(TreasureEconomy.SelectTargets(catalog, 9, 1, day, "winter", 1650), t => t.Id is "P" or "S" or "T");
        }
        // Across the 40 days the timed target must be picked at least once, so the first-position
        // check really runs.
        Assert.True(sawTimed);
    }

    [Fact]
    public void ProcessValidatedAction_EachSimpleKindAdvancesOnItsAction_WrongActionRefusedUnchanged()
    {
        // Each simple kind is paired with the action that completes it: Landmark needs Pickup,
        // Bush needs Bush, Npc needs Npc with the npc's name as the item, and Timed needs its
        // configured Action.
        foreach (var (target, action, item) in new[] {
            (Target("O", "Landmark"), "Pickup", ""), (Target("B", "Bush"), "Bush", ""),
            (Target("N", "Npc"), "Npc", "Lewis"), (Target("T", "Timed", t => t.Action = "FishCast"), "FishCast", "") })
        {
            var state = StateFor(target);
            int tokens = 0;
            // A wrong action leaves both Step and the ref token count untouched.
            Assert.False(TreasureEconomy.ProcessValidatedAction(state, target, "Sit", item, "spring", ref tokens).Accepted);
            Assert.Equal((0, 0), (state.Step, tokens));
            // The right action completes the clue in one go: Step moves to 1 and one token is
            // added through the ref.
            var result = TreasureEconomy.ProcessValidatedAction(state, target, action, item, "spring", ref tokens);
            Assert.Equal((true, true, "Advanced", 1, 1), (result.Accepted, result.Completed, result.Kind, state.Step, tokens));
            // Repeating the action is refused once Step has moved past this target.
            Assert.False(TreasureEconomy.ProcessValidatedAction(state, target, action, item, "spring", ref tokens).Accepted);
        }

        var npc = Target("N", "Npc");
        int none = 0;
        // Naming a different npc than the target's is refused.
        Assert.False(TreasureEconomy.ProcessValidatedAction(StateFor(npc), npc, "Npc", "Pierre", "spring", ref none).Accepted);
    }

    [Fact]
    public void ProcessValidatedAction_PlantCountsSeasonSeedsAndMazeWalksItsSteps()
    {
        var plant = Target("P", "Plant", t => t.Count = 2);
        var state = StateFor(plant);
        int tokens = 0;
        // A wrong seed gets a message naming the needed seed; the right id in winter, which has no
        // seed, gets the different-seed message.
        Assert.Equal("This clue needs Parsnip Seeds.", TreasureEconomy.ProcessValidatedAction(state, plant, "Plant", "(O)479", "spring", ref tokens).Message);
        Assert.Equal("This clue needs a different seed.", TreasureEconomy.ProcessValidatedAction(state, plant, "Plant", "472", "winter", ref tokens).Message);
        // "472" is accepted without the "(O)" prefix. With Count 2 the first planting only reports
        // progress and grants no token.
        var first = TreasureEconomy.ProcessValidatedAction(state, plant, "Plant", "472", "spring", ref tokens);
        Assert.Equal(("Progress", "Planting clue: 1 of 2 planted.", 0), (first.Kind, first.Message, tokens));
        Assert.True(TreasureEconomy.ProcessValidatedAction(state, plant, "Plant", "(O)472", "spring", ref tokens).Completed);
        // The second planting completes the clue, resets PlantProgress to 0 and grants the single
        // token.
        Assert.Equal((1, 0, 1), (state.Step, state.PlantProgress, tokens));

        var maze = Target("M", "Maze");
        state = StateFor(maze);
        tokens = 0;
        // A maze must begin with Pickup, which reveals step 1. A second Pickup is refused,
        // MazeStep then reveals step 2, and the next MazeStep completes the clue and resets
        // MazeStep to -1.
        Assert.False(TreasureEconomy.ProcessValidatedAction(state, maze, "MazeStep", "", "spring", ref tokens).Accepted);
        Assert.Equal("The landmark note sends you onward:^step 1", TreasureEconomy.ProcessValidatedAction(state, maze, "Pickup", "", "spring", ref tokens).Message);
        Assert.False(TreasureEconomy.ProcessValidatedAction(state, maze, "Pickup", "", "spring", ref tokens).Accepted);
        Assert.Equal("Checkpoint reached.^step 2", TreasureEconomy.ProcessValidatedAction(state, maze, "MazeStep", "", "spring", ref tokens).Message);
        Assert.True(TreasureEconomy.ProcessValidatedAction(state, maze, "MazeStep", "", "spring", ref tokens).Completed);
        Assert.Equal((1, -1, 1), (state.Step, state.MazeStep, tokens));

        var shortMaze = Target("M", "Maze", t => t.MazeSteps.RemoveAt(1));
        // A maze with one step, below the 2-step minimum, refuses to start.
        Assert.Equal("That maze cannot be started now.", TreasureEconomy.ProcessValidatedAction(StateFor(shortMaze), shortMaze, "Pickup", "", "spring", ref tokens).Message);
    }

    [Fact]
    public void ExpiredTimedTarget_ReplacedByAnUnassignedSelectableRegularClueAfterItsWindow()
    {
        var timed = Target("T", "Timed", t => t.EndTime = 1000);
        var catalog = new TreasureCatalog { Targets = [timed, Target("A", "Open"), Target("B", "Open"), Target("P", "Plant"), Target("U", "Timed")] };
        var state = new TreasureHuntState { Day = 3, TargetIds = ["T", "A"], PlantProgress = 2, MazeStep = 1 };

        // At 1000 the window, which ends at 1000, has not yet expired; at 1010 it has.
        Assert.False(TreasureEconomy.TryReplaceExpiredTimedTarget(state, catalog, 9, 1, "winter", 1000));
        Assert.True(TreasureEconomy.TryReplaceExpiredTimedTarget(state, catalog, 9, 1, "winter", 1010));
        // The replacement takes the timed target's slot. A is already assigned, P is the plant and
        // U is another timed target, which leaves B. PlantProgress and MazeStep are reset so that
        // no progress carries over.
        Assert.Equal(["B", "A"], state.TargetIds);
        Assert.Equal((0, -1), (state.PlantProgress, state.MazeStep));
        // Once no timed target is left in the list, nothing more is replaced.
        Assert.False(TreasureEconomy.TryReplaceExpiredTimedTarget(state, catalog, 9, 1, "winter", 2000));

        var onlyAssigned = new TreasureCatalog { Targets = [timed, Target("A", "Open")] };
        // When every other target is already assigned there is no candidate, so the call fails.
        Assert.False(TreasureEconomy.TryReplaceExpiredTimedTarget(new TreasureHuntState { TargetIds = ["T", "A"] }, onlyAssigned, 9, 1, "spring", 1010));
    }

    [Fact]
    public void SpinAndClaimGuards_NeedTokenOrReservation_MatchingClaim_GrantOncePerClaim()
    {
        // A spin can start with at least one token, or with no tokens if a reservation already
        // exists.
        Assert.False(TreasureEconomy.CanStartSpin(0, false));
        Assert.True(TreasureEconomy.CanStartSpin(0, true));
        Assert.True(TreasureEconomy.CanStartSpin(1, false));

        var reservation = new TreasureSpinReservation("r1", TreasureEconomy.GetAllRewards()[0]) { ClaimId = "c1" };
        // A claim matches only when both the reservation id and the claim id agree; an empty claim
        // id never matches, even an empty one, and a null reservation never matches.
        Assert.True(TreasureEconomy.IsMatchingClaim(reservation, "r1", "c1"));
        Assert.False(TreasureEconomy.IsMatchingClaim(reservation, "r2", "c1"));
        Assert.False(TreasureEconomy.IsMatchingClaim(reservation, "r1", "c2"));
        Assert.False(TreasureEconomy.IsMatchingClaim(reservation with { ClaimId = "" }, "r1", ""));
        Assert.False(TreasureEconomy.IsMatchingClaim(null, "r1", "c1"));

        // A local grant is needed only when the claim ids differ; blank ids such as "" and " "
        // never need one.
        Assert.True(TreasureEconomy.NeedsLocalGrant("c0", "c1"));
        Assert.False(TreasureEconomy.NeedsLocalGrant("c1", "c1"));
        Assert.False(TreasureEconomy.NeedsLocalGrant("", " "));
    }

    [Fact]
    public void CatalogValidator_ReportsOneMessagePerBrokenRule()
    {
        // An empty catalog gives this single message and nothing else.
        Assert.Equal(["The catalog has no targets."], TreasureCatalogValidator.Validate(new TreasureCatalog()));
        // The first five targets produce no message, so Npc and Plant targets may lack a location
        // and Sit is allowed on T005.
        var catalog = new TreasureCatalog
        {
            Targets = [
                Target("O1", "Open"), Target("N1", "Npc", t => t.Location = ""), Target("P1", "Plant", t => t.Location = ""),
                Target("T005", "Timed", t => t.Action = "Sit"), Target("M1", "Maze"),
                Target("", "Open"), Target("O1", "Open"), Target("X1", "Hidden"), Target("C1", "Bush", t => t.Clue = " "),
                Target("L1", "Landmark", t => t.Location = ""), Target("B1", "Bush", t => t.Radius = -1),
                Target("M2", "Maze", t => t.MazeSteps = [new() { Clue = "" }]), Target("N2", "Npc", t => t.Npc = ""),
                Target("P2", "Plant", t => { t.Count = 0; t.Seeds.Remove("fall"); }),
                Target("T1", "Timed", t => { t.Action = "Dance"; t.EndTime = 600; }),
                Target("T2", "Timed", t => { t.Action = "FishCast"; t.MinY = 5; }), Target("T3", "Timed", t => t.Action = "Sit")]
        };
        // Messages follow the order of the targets, and one target can add several (M2, P2, T1).
        // The duplicate O1 is reported once. T1 fails its window because its start equals its end.
        Assert.Equal([
            "A target has no id.", "O1: the id is used twice.", "X1: unknown kind 'Hidden'.", "C1: no clue.", "L1: no location.",
            "B1: the tile or radius is negative.", "M2: a maze needs 2-5 steps.", "M2: a maze step has no clue.", "N2: no npc name.",
            "P2: the seed count must be at least 1.", "P2: needs a seed id and name for spring, summer and fall.",
            "T1: unknown timed action 'Dance'.", "T1: the time window must lie in 600-2600 and start before it ends.",
            "T2: the bounds are empty.", "T3: only target T005 is checked for sitting."], TreasureCatalogValidator.Validate(catalog));
    }

    [Fact]
    public void RequestChannelAndWindow_RefuseReplayStaleAndForeignSession_RevisionsRise()
    {
        var channel = new TreasureRequestChannel();
        // Next hands out rising ids starting at 1.
        Assert.Equal((1L, 2L), (channel.Next(), channel.Next()));
        // A foreign session is refused. Id 2 with revision 5 is accepted as an update, while id 1
        // with the lower revision 4 is accepted but is not an update.
        Assert.False(channel.Accept("other", 1, 9, out _));
        Assert.True(channel.Accept(channel.Session, 2, 5, out bool update));
        Assert.True(update);
        Assert.True(channel.Accept(channel.Session, 1, 4, out update));
        Assert.False(update);
        // Replaying id 2 is refused, and so is id 3, which is beyond the two ids issued by Next.
        Assert.False(channel.Accept(channel.Session, 2, 6, out _));
        Assert.False(channel.Accept(channel.Session, 3, 6, out _));

        var window = new TreasureRequestWindow();
        // Within a session each id must be higher than the last one accepted, and the returned
        // revision rises by one with each accepted request, across sessions.
        Assert.True(window.Accept("s1", 1, out long revision));
        Assert.Equal(1, revision);
        Assert.False(window.Accept("s1", 1, out _));
        Assert.True(window.Accept("s1", 3, out revision));
        Assert.Equal(2, revision);
        Assert.False(window.Accept("s1", 2, out _));
        // Once session s2 has been accepted, s1 is refused even with the fresh id 4, so a newer
        // session displaces the older one.
        Assert.True(window.Accept("s2", 1, out revision));
        Assert.Equal(3, revision);
        Assert.False(window.Accept("s1", 4, out _));
    }
}
