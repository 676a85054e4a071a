/*
 * Provides the treasure hunt's rules as static logic: per-save, per-player daily clue selection,
 * clue progress and token awards, and a weighted tier roll that picks a reward from a seasonal
 * pool. Repeatable choices come from Seed, which hashes the save id, player id, an index and a
 * purpose string. That seed drives a SplitMix64-based Fisher–Yates Shuffle, so the same inputs
 * give the same order. Player actions go through ProcessValidatedAction, which dispatches by clue
 * kind to the maze, plant or single-action paths and ends in TryAdvance. Reward rolls run
 * SelectRewardTier and then GetRewardPool, and lookups into TierRules and TierReels throw for a
 * tier they lack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BillboardTV
{
    /// <summary>
    /// No method writes to the static tables. Hunt state and token counts belong to the caller and
    /// change only through the passed-in state objects and ref parameters.
    /// </summary>
    public static class TreasureEconomy
    {
        /// <summary>
        /// Multiplied by the one-based day count in GetCatchUpTokenGrant; for example, zero-based
        /// day 4 yields (4 + 1) * 2 = 10 tokens.
        /// </summary>
        public const int CatchUpTokensPerDay = 2;
        /// <summary>
        /// Used here as the default amount that TryParseDebugTokenGrant returns when it is given no
        /// arguments.
        /// </summary>
        public const int HintLuckExperience = 50;
        /// <summary>
        /// Equals the sum of all TierRules weights (2500 + 2500 + 2200 + 1500 + 700 + 500 + 100 =
        /// 10000), so it is the exclusive upper bound of an unrestricted tier roll;
        /// TryParseDebugTokenGrant also uses it as the largest accepted amount.
        /// </summary>
        public const int TierRollScale = 10000;
        /// <summary>
        /// After 11 (this minus one) consecutive results below Exceptional,
        /// GetMinimumTierForDrySpins raises the next spin's floor to Exceptional. A caller that
        /// applies it therefore sees an Exceptional-or-better result within 12 spins.
        /// </summary>
        public const int ExcitingPitySpin = 12;

        /// <summary>
        /// A spin may start with a token to spend or with a reward already reserved, so a reserved
        /// reward can still be resolved at zero tokens.
        /// </summary>
        internal static bool CanStartSpin(
            int tokens,
            bool hasReservedReward)
        {
            return tokens > 0 || hasReservedReward;
        }

        /// <summary>
        /// Both the request id and the claim id must equal the stored reservation's values. A blank
        /// claimId never matches, even when the reservation's own ClaimId is blank, and a null
        /// reservation never matches.
        /// </summary>
        internal static bool IsMatchingClaim(
            TreasureSpinReservation? reservation,
            string requestId,
            string claimId)
        {
            return reservation is not null
                   && !string.IsNullOrWhiteSpace(claimId)
                   && reservation.RequestId == requestId
                   && reservation.ClaimId == claimId;
        }

        /// <summary>
        /// True only for a non-blank claimId that differs, by case-sensitive comparison, from the
        /// last recorded receipt. Repeating the claim that was last recorded therefore does not
        /// grant a second time.
        /// </summary>
        internal static bool NeedsLocalGrant(
            string lastReceipt,
            string claimId)
        {
            return !string.IsNullOrWhiteSpace(claimId)
                   && lastReceipt != claimId;
        }

        /// <summary>
        /// These are the symbols shown while the reels spin, returned as-is by
        /// GetSpinningReelSymbols; every symbol used in TierReels appears in this list.
        /// </summary>
        private static readonly string[] ReelCycle = new[] { "(O)18", "(O)66", "(O)797", "(O)417", "(O)434", "(O)74", "(O)454" };
        /// <summary>
        /// Holds the three-symbol result for each tier. GetResultReelSymbols indexes this
        /// dictionary directly, so a tier missing here throws KeyNotFoundException. Common and
        /// Uncommon use the same symbols and differ only in their order.
        /// </summary>
        private static readonly Dictionary<TreasureRewardTier, string[]> TierReels = new Dictionary<TreasureRewardTier, string[]>
        {
            [TreasureRewardTier.Common] = new[] { "(O)18", "(O)18", "(O)66" },
            [TreasureRewardTier.Uncommon] = new[] { "(O)18", "(O)66", "(O)18" },
            [TreasureRewardTier.Fine] = new[] { "(O)66", "(O)66", "(O)797" },
            [TreasureRewardTier.Valuable] = new[] { "(O)797", "(O)417", "(O)797" },
            [TreasureRewardTier.Exceptional] = new[] { "(O)417", "(O)417", "(O)417" },
            [TreasureRewardTier.Prized] = new[] { "(O)434", "(O)434", "(O)434" },
            [TreasureRewardTier.Jackpot] = new[] { "(O)74", "(O)74", "(O)74" }
        };
        /// <summary>
        /// SelectRewardTier walks these entries in this order to build cumulative thresholds, so
        /// reordering them changes which roll maps to which tier. Unrestricted, rolls 0–2499 give
        /// Common, 2500–4999 Uncommon, 5000–7199 Fine, 7200–8699 Valuable, 8700–9399 Exceptional,
        /// 9400–9899 Prized and 9900–9999 Jackpot. MinValue and MaxValue are read only by
        /// GetTierValueRange.
        /// </summary>
        private static readonly (TreasureRewardTier Tier, int Weight, int MinValue, int MaxValue)[] TierRules =
        {
            (TreasureRewardTier.Common, 2500, 500, 599),
            (TreasureRewardTier.Uncommon, 2500, 600, 749),
            (TreasureRewardTier.Fine, 2200, 750, 999),
            (TreasureRewardTier.Valuable, 1500, 1000, 1499),
            (TreasureRewardTier.Exceptional, 700, 1500, 1999),
            (TreasureRewardTier.Prized, 500, 2000, 2499),
            (TreasureRewardTier.Jackpot, 100, 5000, 5000)
        };
        /// <summary>
        /// Each Item entry's Value is its count times its unit price; for example, the first entry
        /// is 100 × 5 = 500, inside Common's 500–599 range. Entries that carry a season are
        /// filtered through IsAvailableIn. Several items appear in more than one tier at different
        /// counts, which is why IsKnownReward matches on tier as well as item id.
        /// </summary>
        private static readonly TreasureReward[] RewardPool =
        {
            Item(TreasureRewardTier.Common, "(O)378", 100, 5, "100 Copper Ore"),
            Item(TreasureRewardTier.Common, "(O)382", 34, 15, "34 Coal"),
            Item(TreasureRewardTier.Common, "(O)390", 250, 2, "250 Stone"),
            Item(TreasureRewardTier.Common, "(O)388", 250, 2, "250 Wood"),
            Item(TreasureRewardTier.Common, "(O)771", 500, 1, "500 Fiber"),
            Item(TreasureRewardTier.Common, "(O)684", 63, 8, "63 Bug Meat"),
            Item(TreasureRewardTier.Common, "(O)767", 34, 15, "34 Bat Wings"),
            Item(TreasureRewardTier.Common, "(O)80", 20, 25, "20 Quartz"),
            Item(TreasureRewardTier.Common, "(O)86", 10, 50, "10 Earth Crystals"),
            Item(TreasureRewardTier.Common, "(O)535", 10, 50, "10 Geodes"),
            Item(TreasureRewardTier.Common, "(O)216", 9, 60, "9 loaves of Bread"),
            Item(TreasureRewardTier.Common, "(O)403", 25, 20, "25 Field Snacks"),
            Item(TreasureRewardTier.Common, "(O)84", 7, 75, "7 Frozen Tears"),
            Item(TreasureRewardTier.Uncommon, "(O)68", 8, 80, "8 Topaz"),
            Item(TreasureRewardTier.Uncommon, "(O)536", 6, 100, "6 Frozen Geodes"),
            Item(TreasureRewardTier.Uncommon, "(O)335", 5, 120, "5 Iron Bars"),
            Item(TreasureRewardTier.Uncommon, "(O)372", 12, 50, "12 Clams"),
            Item(TreasureRewardTier.Uncommon, "(O)86", 12, 50, "12 Earth Crystals"),
            Item(TreasureRewardTier.Uncommon, "(O)535", 12, 50, "12 Geodes"),
            Item(TreasureRewardTier.Uncommon, "(O)196", 6, 110, "6 Salads"),
            Item(TreasureRewardTier.Uncommon, "(O)210", 5, 120, "5 Hashbrowns"),
            Item(TreasureRewardTier.Fine, "(O)537", 5, 150, "5 Magma Geodes"),
            Item(TreasureRewardTier.Fine, "(O)62", 5, 180, "5 Aquamarines"),
            Item(TreasureRewardTier.Fine, "(O)70", 4, 200, "4 Jade"),
            Item(TreasureRewardTier.Fine, "(O)84", 10, 75, "10 Frozen Tears"),
            Item(TreasureRewardTier.Fine, "(O)335", 7, 120, "7 Iron Bars"),
            Item(TreasureRewardTier.Fine, "(O)386", 8, 100, "8 Iridium Ore"),
            Item(TreasureRewardTier.Fine, "(O)68", 10, 80, "10 Topaz"),
            Item(TreasureRewardTier.Valuable, "(O)64", 4, 250, "4 Rubies"),
            Item(TreasureRewardTier.Valuable, "(O)60", 4, 250, "4 Emeralds"),
            Item(TreasureRewardTier.Valuable, "(O)336", 4, 250, "4 Gold Bars"),
            Item(TreasureRewardTier.Valuable, "(O)386", 10, 100, "10 Iridium Ore"),
            Item(TreasureRewardTier.Valuable, "(O)206", 4, 300, "4 Pizzas"),
            Gold(TreasureRewardTier.Valuable, 1250),
            Item(TreasureRewardTier.Valuable, "(O)536", 10, 100, "10 Frozen Geodes"),
            Item(TreasureRewardTier.Exceptional, "(O)787", 3, 500, "3 Battery Packs"),
            Item(TreasureRewardTier.Exceptional, "(O)386", 15, 100, "15 Iridium Ore"),
            Item(TreasureRewardTier.Exceptional, "(O)336", 6, 250, "6 Gold Bars"),
            Item(TreasureRewardTier.Exceptional, "(O)446", 3, 565, "3 Rabbit's Feet"),
            Gold(TreasureRewardTier.Exceptional, 1750),
            Item(TreasureRewardTier.Prized, "(O)72", 3, 750, "3 Diamonds"),
            Item(TreasureRewardTier.Prized, "(O)336", 8, 250, "8 Gold Bars"),
            Item(TreasureRewardTier.Prized, "(O)386", 20, 100, "20 Iridium Ore"),
            Gold(TreasureRewardTier.Prized, 2250),
            Gold(TreasureRewardTier.Jackpot, 5000),
            Item(TreasureRewardTier.Jackpot, "(O)337", 5, 1000, "5 Iridium Bars"),
            Item(TreasureRewardTier.Common, "(O)24", 15, 35, "15 Parsnips", "spring"),
            Item(TreasureRewardTier.Common, "(O)188", 13, 40, "13 Green Beans", "spring"),
            Item(TreasureRewardTier.Common, "(O)248", 9, 60, "9 Garlic", "spring"),
            Item(TreasureRewardTier.Uncommon, "(O)192", 8, 80, "8 Potatoes", "spring"),
            Item(TreasureRewardTier.Uncommon, "(O)250", 6, 110, "6 Kale", "spring"),
            Item(TreasureRewardTier.Fine, "(O)190", 5, 175, "5 Cauliflowers", "spring"),
            Item(TreasureRewardTier.Common, "(O)262", 20, 25, "20 Wheat", "summer"),
            Item(TreasureRewardTier.Common, "(O)260", 13, 40, "13 Hot Peppers", "summer"),
            Item(TreasureRewardTier.Common, "(O)258", 10, 50, "10 Blueberries", "summer"),
            Item(TreasureRewardTier.Uncommon, "(O)264", 7, 90, "7 Radishes", "summer"),
            Item(TreasureRewardTier.Uncommon, "(O)398", 8, 80, "8 Grapes", "summer"),
            Item(TreasureRewardTier.Valuable, "(O)254", 4, 250, "4 Melons", "summer"),
            Item(TreasureRewardTier.Prized, "(O)268", 3, 750, "3 Starfruit", "summer"),
            Item(TreasureRewardTier.Common, "(O)410", 25, 20, "25 Blackberries", "fall"),
            Item(TreasureRewardTier.Common, "(O)270", 10, 50, "10 ears of Corn", "fall"),
            Item(TreasureRewardTier.Common, "(O)272", 9, 60, "9 Eggplants", "fall"),
            Item(TreasureRewardTier.Uncommon, "(O)278", 8, 80, "8 Bok Choy", "fall"),
            Item(TreasureRewardTier.Uncommon, "(O)284", 6, 100, "6 Beets", "fall"),
            Item(TreasureRewardTier.Fine, "(O)280", 5, 160, "5 Yams", "fall"),
            Item(TreasureRewardTier.Valuable, "(O)276", 4, 320, "4 Pumpkins", "fall"),
            Item(TreasureRewardTier.Common, "(O)418", 9, 60, "9 Crocuses", "winter"),
            Item(TreasureRewardTier.Common, "(O)412", 8, 70, "8 Winter Roots", "winter"),
            Item(TreasureRewardTier.Uncommon, "(O)283", 8, 80, "8 Holly", "winter"),
            Item(TreasureRewardTier.Uncommon, "(O)416", 6, 100, "6 Snow Yams", "winter"),
            Item(TreasureRewardTier.Fine, "(O)414", 5, 150, "5 Crystal Fruit", "winter")
        };
        /// <summary>
        /// These gold rewards are not in RewardPool, yet IsKnownReward still accepts them through
        /// its Contains check.
        /// </summary>
        private static readonly TreasureReward[] LegacyReservedRewards =
        {
            Gold(TreasureRewardTier.Valuable, 750),
            Gold(TreasureRewardTier.Exceptional, 1250),
            Gold(TreasureRewardTier.Prized, 2000)
        };

        /// <summary>
        /// GetResultReelSymbols throws KeyNotFoundException for a tier absent from TierReels.
        /// </summary>
        public static IReadOnlyList<string> GetSpinningReelSymbols() => ReelCycle;
        public static IReadOnlyList<string> GetResultReelSymbols(TreasureRewardTier tier) => TierReels[tier];
        public static IReadOnlyList<TreasureReward> GetAllRewards() => RewardPool;
        /// <summary>
        /// Text already carries the amount. A Gold reward of 1250 has the text "1,250g" under the
        /// current culture's N0 grouping, so its payout reads "Won 1,250g!".
        /// </summary>
        public static string FormatRewardPayout(TreasureReward reward) => "Won " + reward.Text + "!";

        /// <summary>
        /// A new array is built on every call, filtered by exact tier and by IsAvailableIn for the
        /// season. The result can be empty, and SelectReward reports that case as an error.
        /// </summary>
        public static IReadOnlyList<TreasureReward> GetRewardPool(TreasureRewardTier tier, string season)
            => RewardPool.Where(reward => reward.Tier == tier && reward.IsAvailableIn(season)).ToArray();

        /// <summary>
        /// Single throws if the tier has no rule or more than one.
        /// </summary>
        public static int GetTierWeight(TreasureRewardTier tier)
            => TierRules.Single(rule => rule.Tier == tier).Weight;

        /// <summary>
        /// With ExcitingPitySpin at 12, a count of 11 or more raises the floor to Exceptional,
        /// while 0 to 10 leave it at Common.
        /// </summary>
        public static TreasureRewardTier GetMinimumTierForDrySpins(int drySpins)
            => drySpins >= ExcitingPitySpin - 1 ? TreasureRewardTier.Exceptional : TreasureRewardTier.Common;

        /// <summary>
        /// A result below Exceptional adds one dry spin, clamped to 0–11, so a negative stored
        /// count restarts from 0; Exceptional or better resets the count to 0. For example, 10 dry
        /// spins followed by a Fine result gives 11, and the count then stays at 11 until an
        /// Exceptional-or-better result.
        /// </summary>
        public static int GetNextDrySpins(int drySpins, TreasureRewardTier result)
            => result < TreasureRewardTier.Exceptional ? Math.Min(ExcitingPitySpin - 1, Math.Max(0, drySpins) + 1) : 0;

        /// <summary>
        /// Derives the dry-spin counter from a total spin count, clamped to 0–11, so a long history
        /// starts exactly at the pity threshold and never beyond it.
        /// </summary>
        public static int GetMigratedDrySpins(int totalSpins)
            => Math.Min(ExcitingPitySpin - 1, Math.Max(0, totalSpins));

        public static (int MinimumValue, int MaximumValue) GetTierValueRange(TreasureRewardTier tier)
        {
            var rule = TierRules.Single(rule => rule.Tier == tier);
            return (rule.MinValue, rule.MaxValue);
        }

        /// <summary>
        /// This unrestricted overload accepts tierRoll only in 0–9999.
        /// </summary>
        public static TreasureRewardTier SelectRewardTier(int tierRoll)
            => SelectRewardTier(tierRoll, TreasureRewardTier.Common);

        /// <summary>
        /// Only rules at or above minimumTier take part, and the valid roll range shrinks to the
        /// sum of their weights. With minimumTier Exceptional the weights are 700, 500 and 100,
        /// totalling 1300. Rolls 0–699 then give Exceptional, 700–1199 give Prized, 1200–1299 give
        /// Jackpot, and 1300 throws ArgumentOutOfRangeException.
        /// </summary>
        public static TreasureRewardTier SelectRewardTier(int tierRoll, TreasureRewardTier minimumTier)
        {
            int totalWeight = TierRules.Where(rule => rule.Tier >= minimumTier).Sum(rule => rule.Weight);
            if (totalWeight <= 0 || tierRoll < 0 || tierRoll >= totalWeight)
                throw new ArgumentOutOfRangeException(nameof(tierRoll));
            int threshold = 0;
            foreach (var rule in TierRules.Where(rule => rule.Tier >= minimumTier))
            {
                threshold += rule.Weight;
                if (tierRoll < threshold)
                    return rule.Tier;
            }
            // Not reached while the range check above holds, because the final threshold equals
            // totalWeight.
            throw new InvalidOperationException("Treasure tier weights don't fill the random roll range.");
        }

        /// <summary>
        /// Does the same job as RollReward but with rolls supplied by the caller, so the result is
        /// repeatable. It always uses the unrestricted tier range, so tierRoll must be below 10000,
        /// and it throws when the chosen tier has nothing for the season.
        /// </summary>
        public static TreasureReward SelectReward(int tierRoll, int rewardRoll, string season)
        {
            var tier = SelectRewardTier(tierRoll);
            var pool = GetRewardPool(tier, season);
            if (pool.Count == 0)
                throw new InvalidOperationException($"Treasure tier {tier} has no rewards for {season}.");
            // The uint casts let a negative rewardRoll still index the pool. For example, -1
            // becomes 4294967295, which modulo a pool of 7 gives index 3.
            return pool[(int)((uint)rewardRoll % (uint)pool.Count)];
        }

        /// <summary>
        /// Both rolls come from the cryptographic RandomNumberGenerator. The tier roll is drawn
        /// below the same minimum-tier weight total that SelectRewardTier checks, so it falls
        /// within the range that SelectRewardTier accepts.
        /// </summary>
        public static TreasureReward RollReward(
            string season,
            TreasureRewardTier minimumTier = TreasureRewardTier.Common)
        {
            int totalWeight = TierRules.Where(rule => rule.Tier >= minimumTier).Sum(rule => rule.Weight);
            var pool = GetRewardPool(
                SelectRewardTier(RandomNumberGenerator.GetInt32(totalWeight), minimumTier),
                season);
            // GetInt32 picks uniformly among the pool entries for the chosen tier and season.
            return pool[RandomNumberGenerator.GetInt32(pool.Count)];
        }

        /// <summary>
        /// Converts the zero-based day into a count of days including today. The product is
        /// computed in long and capped at int.MaxValue so that large day numbers cannot overflow.
        /// Day 0 grants 2 tokens, and negative input throws.
        /// </summary>
        public static int GetCatchUpTokenGrant(int zeroBasedTotalDays)
        {
            if (zeroBasedTotalDays < 0)
                throw new ArgumentOutOfRangeException(nameof(zeroBasedTotalDays));
            return (int)Math.Min(int.MaxValue, (zeroBasedTotalDays + 1L) * CatchUpTokensPerDay);
        }

        /// <summary>
        /// Contains matches come first. After that, an item reward is accepted if it is a stack no
        /// larger than a pool entry with the same tier, item id and season (season compared
        /// case-insensitively) and has the same unit price. For example, the Fine entry of 8
        /// Iridium Ore is worth 800, so a 3-count reward for it is known only if its Value is 300.
        /// </summary>
        public static bool IsKnownReward(TreasureReward reward)
        {
            if (RewardPool.Contains(reward) || LegacyReservedRewards.Contains(reward))
                return true;
            // Gold rewards and non-positive counts get no partial match; they pass only through
            // the exact check above.
            if (reward.Gold != 0 || reward.Count <= 0)
                return false;
            var canonical = RewardPool.FirstOrDefault(candidate =>
                candidate.Gold == 0
                && candidate.Tier == reward.Tier
                && candidate.ItemId == reward.ItemId
                && candidate.Season.Equals(reward.Season, StringComparison.OrdinalIgnoreCase));
            // A count above the canonical count is refused, as is a canonical entry whose Value
            // does not divide evenly by its Count. The Item helper always builds entries that
            // divide evenly.
            if (canonical is null
                || reward.Count > canonical.Count
                || canonical.Value % canonical.Count != 0)
            {
                return false;
            }
            return reward.Value == reward.Count * (canonical.Value / canonical.Count);
        }

        /// <summary>
        /// With no arguments, the amount is HintLuckExperience (50) and the selector is empty.
        /// Otherwise the first argument must parse to a value from 1 through TierRollScale (10000),
        /// and any further arguments become the player selector. For example, the arguments "3",
        /// "two", "words" give amount 3 and selector "two words".
        /// </summary>
        public static bool TryParseDebugTokenGrant(
            IReadOnlyList<string> args,
            out int amount,
            out string playerSelector)
        {
            amount = HintLuckExperience;
            playerSelector = "";
            if (args.Count == 0)
                return true;
            // A value such as "0" or "10001" fails the range test, and non-numeric text fails the
            // parse; both return false.
            if (!int.TryParse(args[0], out amount) || amount is < 1 or > TierRollScale)
                return false;
            if (args.Count == 1)
                return true;
            // An unquoted Farmer.Name can contain spaces, so join the remainder.
            playerSelector = string.Join(' ', args.Skip(1)).Trim();
            // A selector that is only whitespace trims to empty and makes the whole parse fail.
            return playerSelector.Length > 0;
        }

        /// <summary>
        /// A numeric selector matches a player either by Id or by a Name equal to that text; any
        /// other selector matches names case-insensitively. Several players sharing a name are all
        /// returned, and Distinct drops an id that matched by both Id and name.
        /// </summary>
        public static IReadOnlyList<long> FindDebugTokenTargets(
            string playerSelector,
            IEnumerable<TreasurePlayerIdentity> players)
        {
            bool isId = long.TryParse(playerSelector, out long playerId);
            return players
                .Where(player => (isId && player.Id == playerId)
                                 || string.Equals(player.Name, playerSelector, StringComparison.OrdinalIgnoreCase))
                .Select(player => player.Id)
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Days form blocks of four starting at day 1. Each block shuffles {2, 3, 4, 5} with a seed
        /// built from the block index, so every four-day block uses each count exactly once. Days
        /// 1–4 read positions 0–3 of block 0, and day 5 starts block 1. Day 0 and below are treated
        /// like day 1.
        /// </summary>
        public static int GetDailyClueCount(ulong saveId, long playerId, int day)
        {
            int zeroBasedDay = Math.Max(0, day - 1);
            int[] schedule = new[] { 2, 3, 4, 5 };
            Shuffle(schedule, Seed(saveId, playerId, zeroBasedDay / 4, "daily-count"));
            return schedule[zeroBasedDay % 4];
        }

        /// <summary>
        /// Seeds depend on saveId, playerId and day, and filtering depends on season and time.
        /// Calling again with the same inputs and the same catalog order therefore returns the same
        /// clues. Timed and regular clues are shuffled with separate seeds, so adding a timed clue
        /// to the catalog does not reorder the regular ones.
        /// </summary>
        public static IReadOnlyList<TreasureTarget> SelectTargets(
            TreasureCatalog catalog,
            ulong saveId,
            long playerId,
            int day,
            string season,
            int time)
        {
            var schedulable = catalog.Targets.Where(target => IsSelectableTarget(target, season, time)).ToList();
            var regular = schedulable.Where(target => !target.Kind.Equals("Timed", StringComparison.OrdinalIgnoreCase)).ToList();
            var timed = schedulable.Where(target => target.Kind.Equals("Timed", StringComparison.OrdinalIgnoreCase)).ToList();
            Shuffle(regular, Seed(saveId, playerId, day, "targets"));
            Shuffle(timed, Seed(saveId, playerId, day, "timed-target"));
            // The count is 2 to 5, and Take returns fewer clues when not enough regular clues pass
            // the filter.
            int count = GetDailyClueCount(saveId, playerId, day);
            var selected = regular.Take(count).ToList();
            // About one day in six includes one available timed clue. Its slot is
            // chosen deterministically but swapped with a regular clue, keeping
            // the day's total unchanged.
            if (timed.Count > 0 && Seed(saveId, playerId, day, "include-timed") % 40 < 7)
            {
                // Inclusion requires a seed remainder of 0–6 out of 40, a 7-in-40 chance. The last
                // regular clue is dropped, then a timed clue starting at 900 or earlier goes first
                // in the list and a later one goes last.
                selected.RemoveAt(selected.Count - 1);
                if (timed[0].StartTime <= 900)
                    selected.Insert(0, timed[0]);
                else
                    selected.Add(timed[0]);
            }
            return selected;
        }

        /// <summary>
        /// Acts only when the current clue is Timed and its EndTime has passed. It then puts a
        /// non-timed, not yet assigned, currently selectable clue in the current step's slot and
        /// resets per-clue progress. The seed includes the step and the expired clue's id, so the
        /// pick repeats for the same state but differs between steps.
        /// </summary>
        public static bool TryReplaceExpiredTimedTarget(
            TreasureHuntState state,
            TreasureCatalog catalog,
            ulong saveId,
            long playerId,
            string season,
            int time)
        {
            if (state.CurrentTargetId is null)
                return false;
            var current = catalog.Targets.FirstOrDefault(target =>
                target.Id.Equals(state.CurrentTargetId, StringComparison.OrdinalIgnoreCase));
            if (current is null
                || !current.Kind.Equals("Timed", StringComparison.OrdinalIgnoreCase)
                || time <= current.EndTime)
            {
                return false;
            }

            // Every clue already on today's list, whether done or upcoming, is excluded, with ids
            // compared case-insensitively, so the replacement never duplicates one.
            var assigned = state.TargetIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var replacements = catalog.Targets
                .Where(target => !target.Kind.Equals("Timed", StringComparison.OrdinalIgnoreCase))
                .Where(target => !assigned.Contains(target.Id))
                .Where(target => IsSelectableTarget(target, season, time))
                .ToList();
            if (replacements.Count == 0)
                return false;
            Shuffle(replacements, Seed(saveId, playerId, state.Day,
                $"expired-timed-{state.Step}-{state.CurrentTargetId}"));
            state.TargetIds[state.Step] = replacements[0].Id;
            // These are the same starting values that TryAdvance sets, so the replacement clue
            // begins with no carried-over progress.
            state.PlantProgress = 0;
            state.SittingSince = 0;
            state.MazeStep = -1;
            return true;
        }

        /// <summary>
        /// Plant clues are excluded in winter. A Timed clue needs time at or before its StartTime
        /// and at least 100 before its EndTime. A public interior needs time at least 100 before
        /// its closing time; for a SeedShop (closing 1700), time 1600 passes and 1610 fails.
        /// </summary>
        private static bool IsSelectableTarget(TreasureTarget target, string season, int time)
        {
            if (target.Kind.Equals("Plant", StringComparison.OrdinalIgnoreCase)
                && season.Equals("winter", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Require enough opening time for even a short visit.
            return (!target.Kind.Equals("Timed", StringComparison.OrdinalIgnoreCase)
                    || (time <= target.StartTime && time <= target.EndTime - 100))
                   && (!target.IsPublicInterior || time <= GetClosingTime(target.Location) - 100);
        }

        /// <summary>
        /// Locations not listed fall back to a closing time of 2000.
        /// </summary>
        private static int GetClosingTime(string location) => location switch
        {
            "Hospital" => 1500,
            "Blacksmith" or "AnimalShop" => 1600,
            "SeedShop" or "FishShop" or "ScienceHouse" => 1700,
            "ArchaeologyHouse" => 1800,
            "Saloon" => 2400,
            _ => 2000
        };

        /// <summary>
        /// This is the only code that moves Step forward and adds a token. Resetting PlantProgress,
        /// SittingSince and MazeStep here keeps progress from one clue carrying into the next. Clue
        /// ids are compared case-insensitively, and a completed hunt rejects every call.
        /// </summary>
        public static bool TryAdvance(TreasureHuntState state, string targetId, ref int tokens, out string message)
        {
            if (state.IsComplete || !string.Equals(state.CurrentTargetId, targetId, StringComparison.OrdinalIgnoreCase))
            {
                message = "That isn't your current clue.";
                return false;
            }
            state.Step++;
            state.PlantProgress = 0;
            state.SittingSince = 0;
            state.MazeStep = -1;
            tokens++;
            message = state.IsComplete
                ? "You found a treasure token! There are no more clues today."
                : "You found a treasure token! A new clue is ready.";
            return true;
        }

        /// <summary>
        /// Only results with Completed set to true have called TryAdvance successfully and added a
        /// token. Maze checkpoints and partial planting are accepted with Completed false, and
        /// rejections go through Rejected without changing state.
        /// </summary>
        public static TreasureActionResult ProcessValidatedAction(
            TreasureHuntState state,
            TreasureTarget target,
            string action,
            string itemId,
            string season,
            ref int tokens)
        {
            if (state.IsComplete || !string.Equals(state.CurrentTargetId, target.Id, StringComparison.OrdinalIgnoreCase))
                return Rejected("That action doesn't match your current clue.");

            // A maze needs one Pickup to start it, moving MazeStep from -1 to 0, and then one
            // MazeStep action per MazeSteps entry, with the last one reaching TryAdvance. Three
            // steps therefore take 1 + 3 = 4 actions, which is the count ValidateTargetExecution
            // replays.
            if (target.Kind.Equals("Maze", StringComparison.OrdinalIgnoreCase))
            {
                if (state.MazeStep < 0)
                {
                    return action.Equals("Pickup", StringComparison.Ordinal)
                            && TryStartMaze(state, target, out string firstStep)
                        ? new TreasureActionResult(
                            true,
                            false,
                            "MazeProgress",
                            "The landmark note sends you onward:^" + firstStep)
                        : Rejected("That maze cannot be started now.");
                }
                if (!action.Equals("MazeStep", StringComparison.Ordinal)
                    || !TryAdvanceMaze(
                        state, target, ref tokens, out bool mazeComplete, out string mazeMessage))
                {
                    return Rejected("That is not your current maze step.");
                }
                return new TreasureActionResult(
                    true,
                    mazeComplete,
                    mazeComplete ? "Advanced" : "MazeProgress",
                    mazeComplete ? mazeMessage : "Checkpoint reached.^" + mazeMessage);
            }

            // Requires the Plant action and the seed configured for this season. Ids are compared
            // with "(O)" removed, so the qualified and bare forms of the same id match.
            if (target.Kind.Equals("Plant", StringComparison.OrdinalIgnoreCase))
            {
                if (!action.Equals("Plant", StringComparison.Ordinal)
                    || !target.Seeds.TryGetValue(season, out var seed)
                    || NormalizeObjectId(seed.Id) != NormalizeObjectId(itemId))
                {
                    // The message names this season's seed when one is configured and falls back
                    // to generic wording otherwise.
                    return Rejected(
                        "This clue needs "
                        + (target.Seeds.GetValueOrDefault(season)?.Name ?? "a different seed")
                        + ".");
                }
                // Each accepted planting counts once. With Count 3, the first two return Progress
                // and the third falls through to TryAdvance, which sets PlantProgress back to 0.
                state.PlantProgress++;
                if (state.PlantProgress < target.Count)
                {
                    return new TreasureActionResult(
                        true,
                        false,
                        "Progress",
                        $"Planting clue: {state.PlantProgress} of {target.Count} planted.");
                }
            }
            else
            {
                // Maps each single-action kind to the action string it accepts. Timed clues take
                // their action from the catalog, and any other kind yields null, so its actions
                // are always rejected.
                string? expected = target.Kind switch
                {
                    "Bush" => "Bush",
                    "Interior" or "Open" or "Landmark" => "Pickup",
                    "Npc" => "Npc",
                    "Timed" => target.Action,
                    _ => null
                };
                // Npc clues also require itemId to equal the target's Npc value, compared
                // ordinally.
                if (string.IsNullOrWhiteSpace(expected)
                    || !action.Equals(expected, StringComparison.Ordinal)
                    || (target.Kind.Equals("Npc", StringComparison.OrdinalIgnoreCase)
                        && itemId != target.Npc))
                {
                    return Rejected("That action doesn't match your current clue.");
                }
            }

            return TryAdvance(state, target.Id, ref tokens, out string message)
                ? new TreasureActionResult(true, true, "Advanced", message)
                : Rejected(message);
        }

        /// <summary>
        /// Replays a clue on a fresh state to check it is wired correctly. An action named
        /// "Invalid" must first be rejected with nothing changed. The kind's expected action must
        /// then be accepted the required number of times, with Completed set only on the last,
        /// ending at Step 1 with one token. Plant clues are checked once per season that has a
        /// seed; other kinds are checked once with "spring".
        /// </summary>
        public static bool ValidateTargetExecution(TreasureTarget target, out string error)
        {
            IEnumerable<string> seasons = target.Kind.Equals("Plant", StringComparison.OrdinalIgnoreCase)
                ? target.Seeds.Keys
                : new[] { "spring" };
            foreach (string season in seasons)
            {
                // A single-id target list means one successful advance should leave the state
                // complete, which the final check below relies on.
                var state = new TreasureHuntState { Day = 1, TargetIds = new List<string> { target.Id } };
                int tokens = 0;
                if (ProcessValidatedAction(state, target, "Invalid", "", season, ref tokens).Accepted
                    || state.Step != 0
                    || state.MazeStep != -1
                    || state.PlantProgress != 0
                    || tokens != 0)
                {
                    error = season + ": an invalid trigger mutated the clue";
                    return false;
                }

                string action = target.Kind switch
                {
                    "Bush" => "Bush",
                    "Open" or "Maze" or "Interior" or "Landmark" => "Pickup",
                    "Npc" => "Npc",
                    "Plant" => "Plant",
                    "Timed" => target.Action,
                    _ => ""
                };
                string itemId = target.Kind.Equals("Npc", StringComparison.OrdinalIgnoreCase)
                    ? target.Npc
                    : target.Kind.Equals("Plant", StringComparison.OrdinalIgnoreCase)
                        ? target.Seeds[season].Id
                        : "";
                // A maze takes one Pickup plus one action per maze step, a plant takes Count
                // plantings, and every other kind takes a single action.
                int actions = target.Kind.Equals("Maze", StringComparison.OrdinalIgnoreCase)
                    ? 1 + target.MazeSteps.Count
                    : target.Kind.Equals("Plant", StringComparison.OrdinalIgnoreCase)
                        ? target.Count
                        : 1;
                for (int i = 0; i < actions; i++)
                {
                    var result = ProcessValidatedAction(
                        state, target, action, itemId, season, ref tokens);
                    bool expectedCompletion = i == actions - 1;
                    if (!result.Accepted || result.Completed != expectedCompletion)
                    {
                        error = $"{season}: {action} {i + 1}/{actions} returned {result.Kind} "
                            + $"(accepted={result.Accepted}, completed={result.Completed})";
                        return false;
                    }
                    // After the opening Pickup, every later maze action must be MazeStep.
                    if (target.Kind.Equals("Maze", StringComparison.OrdinalIgnoreCase) && i == 0)
                        action = "MazeStep";
                }

                // A correct run must end complete at Step 1, with progress fields back at their
                // starting values and exactly one token earned.
                if (!state.IsComplete
                    || state.Step != 1
                    || state.MazeStep != -1
                    || state.PlantProgress != 0
                    || tokens != 1)
                {
                    error = $"{season}: final state was step={state.Step}, maze={state.MazeStep}, "
                        + $"plants={state.PlantProgress}, tokens={tokens}";
                    return false;
                }
            }
            error = "";
            return true;
        }

        /// <summary>
        /// Every rejection reports kind "Ignored" with both Accepted and Completed set to false.
        /// </summary>
        private static TreasureActionResult Rejected(string message)
            => new(false, false, "Ignored", message);

        /// <summary>
        /// Removes every "(O)" occurrence regardless of case, so qualified and bare object ids
        /// compare equal.
        /// </summary>
        private static string NormalizeObjectId(string id) => id.Replace("(O)", "",
            StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Starts only from MazeStep -1, only for the current target, and only for mazes of 2 to 5
        /// steps. On success it returns the first step's clue as the message.
        /// </summary>
        public static bool TryStartMaze(TreasureHuntState state, TreasureTarget target, out string message)
        {
            if (!target.Kind.Equals("Maze", StringComparison.OrdinalIgnoreCase)
                || state.CurrentTargetId != target.Id
                || state.MazeStep != -1
                || target.MazeSteps.Count is < 2 or > 5)
            {
                message = "That maze cannot be started now.";
                return false;
            }
            state.MazeStep = 0;
            message = target.MazeSteps[0].Clue;
            return true;
        }

        /// <summary>
        /// While a later step remains, this moves to it and returns that step's clue. From the last
        /// step it hands off to TryAdvance, which resets MazeStep to -1 and adds the token.
        /// completed is true only when that hand-off succeeds.
        /// </summary>
        public static bool TryAdvanceMaze(
            TreasureHuntState state,
            TreasureTarget target,
            ref int tokens,
            out bool completed,
            out string message)
        {
            completed = false;
            if (!target.Kind.Equals("Maze", StringComparison.OrdinalIgnoreCase)
                || state.CurrentTargetId != target.Id
                || state.MazeStep < 0
                || state.MazeStep >= target.MazeSteps.Count)
            {
                message = "That is not your current maze step.";
                return false;
            }
            if (state.MazeStep + 1 < target.MazeSteps.Count)
            {
                state.MazeStep++;
                message = target.MazeSteps[state.MazeStep].Clue;
                return true;
            }
            completed = TryAdvance(state, target.Id, ref tokens, out message);
            return completed;
        }

        /// <summary>
        /// Hashes the text "saveId:playerId:index:purpose" with SHA-256 and reads its first 8 bytes
        /// as a ulong in the machine's byte order. Different purpose strings give unrelated seeds
        /// for the same day, which keeps the separate shuffles independent.
        /// </summary>
        public static ulong Seed(ulong saveId, long playerId, int index, string purpose)
        {
            byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{saveId}:{playerId}:{index}:{purpose}"));
            return BitConverter.ToUInt64(bytes, 0);
        }

        /// <summary>
        /// Value is count times unitPrice, and Gold stays 0.
        /// </summary>
        private static TreasureReward Item(
            TreasureRewardTier tier,
            string itemId,
            int count,
            int unitPrice,
            string text,
            string season = "")
            => new(tier, itemId, count, 0, count * unitPrice, text, season);

        /// <summary>
        /// Count is 0 and Value equals the gold amount; the text uses the current culture's N0
        /// digit grouping.
        /// </summary>
        private static TreasureReward Gold(TreasureRewardTier tier, int amount)
            => new(tier, "", 0, amount, amount, $"{amount:N0}g", "");

        /// <summary>
        /// This is a mutable struct, so Shuffle keeps it in a local variable and each Next call
        /// advances that local's State.
        /// </summary>
        private struct SplitMix64
        {
            private ulong State;
            public SplitMix64(ulong seed) => State = seed;
            public ulong Next()
            {
                // State moves forward by a fixed increment before the mixing steps, and unchecked
                // keeps wraparound arithmetic even in a checked build.
                ulong z = unchecked(State += 0x9E3779B97F4A7C15UL);
                z = unchecked((z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL);
                z = unchecked((z ^ (z >> 27)) * 0x94D049BB133111EBUL);
                return z ^ (z >> 31);
            }
        }

        /// <summary>
        /// A Fisher–Yates shuffle run from the end of the list: each index i swaps with one chosen
        /// from 0 to i by the generator. The order it produces depends only on the seed and the
        /// list's starting order, and the list is changed in place.
        /// </summary>
        private static void Shuffle<T>(IList<T> values, ulong seed)
        {
            var random = new SplitMix64(seed);
            for (int i = values.Count - 1; i > 0; i--)
            {
                int other = (int)(random.Next() % (ulong)(i + 1));
                (values[i], values[other]) = (values[other], values[i]);
            }
        }
    }
}
