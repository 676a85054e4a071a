/*
 * Runs a daily, per-player treasure hunt and a token-spending slot machine. The host keeps every
 * player's hunt state, tokens and reserved rewards in that farmer's modData, and farmhands act on
 * it through request and response mod messages. Game events and Harmony patches spot clue actions
 * on the acting client, and RequestAction packages them. The host re-checks each one in
 * ValidateRequest, advances it through TreasureEconomy, saves it and returns a snapshot that
 * DeliverResponse applies to the per-screen LocalState. Spins take two phases: ProcessSpin
 * reserves a reward and spends a token, then ProcessSpinClaim grants it. A farmhand's reservation
 * is removed only when its acknowledgement reaches the host.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Locations;

namespace BillboardTV;

internal sealed class TreasureHuntManager
{
    /// <summary>
    /// Unqualified big craftable ID that OnAssetRequested writes into Data/BigCraftables. Placed
    /// objects report it with the "(BC)" prefix built on the next line.
    /// </summary>
    internal const string MachineId = "garnovex.LorvoTix_TreasureMachine";
    /// <summary>
    /// Qualified form compared against Object.QualifiedItemId when EnsureMachines looks for an
    /// owned machine, when it creates one, and when MachineActionPrefix intercepts a click.
    /// </summary>
    internal const string MachineQualifiedId = "(BC)" + MachineId;
    /// <summary>
    /// Asset name that the machine data names as its texture. OnAssetRequested answers requests for
    /// it with an exclusive load from the sprite file.
    /// </summary>
    private const string MachineTexture = "Mods/garnovex.LorvoTix/TreasureMachine";
    private const string MachineSpritePath = "treasure-machine-sprite.png";
    private const string MachineUiFramePath = "treasure-machine-ui-frame.png";
    /// <summary>
    /// modData key holding the farmer's hunt state as JSON. ReadState returns null for it unless
    /// its Schema is 2 and its Day is today, so a value from an earlier day reads as absent.
    /// </summary>
    private const string HuntKey = "garnovex.LorvoTix/TreasureHunt";
    /// <summary>
    /// modData key for the token balance as a decimal string. ReadInt treats a missing or
    /// unparsable value as 0 and clamps negatives to 0, and SetTokens never writes below 0.
    /// </summary>
    private const string TokenKey = "garnovex.LorvoTix/TreasureTokens";
    // Marks the one-time, day-scaled welcome grant for players who existed before
    // this system shipped, so the grant is never repeated.
    private const string CatchUpTokenMarkerKey = "garnovex.LorvoTix/TreasureTokenCatchUpV1";
    // Counts every accepted spin.
    private const string SpinKey = "garnovex.LorvoTix/TreasureSpins";
    // Consecutive accepted reels without the highest allowed reward tier.
    // This is a pity system, not a reward rate: at eleven straight standard
    // reels, the next reveal must be exceptional.
    private const string DrySpinKey = "garnovex.LorvoTix/TreasureDrySpinsV1";
    /// <summary>
    /// Holds the serialized TreasureSpinReservation between the spin and its delivery. While it
    /// exists, ProcessSpin resumes this reward instead of rolling a new one.
    /// </summary>
    private const string PendingRewardKey = "garnovex.LorvoTix/TreasurePendingReward";
    /// <summary>
    /// Kept on the farmhand's own farmer. It records the ClaimId of the last reward granted
    /// locally, so a repeated claim response for the same claim grants nothing twice.
    /// </summary>
    private const string RewardReceiptKey = "garnovex.LorvoTix/TreasureRewardReceipt";
    /// <summary>
    /// Local-player key with the text "day:step" of the last Luck XP award, which
    /// ReconcileLuckExperience reads and rewrites.
    /// </summary>
    private const string LuckExperienceReceiptKey = "garnovex.LorvoTix/TreasureLuckExperience";
    /// <summary>
    /// Set to "true" once a machine is placed for the farmer or found owned by them. EnsureMachines
    /// never places a second machine while the marker exists, even if the first one is gone.
    /// </summary>
    private const string InstalledKey = "garnovex.LorvoTix/TreasureMachineInstalled";
    /// <summary>
    /// Written onto the machine object itself with the owner's UniqueMultiplayerID, so each
    /// farmhouse's machine can be matched to its farmer.
    /// </summary>
    private const string MachineOwnerKey = "garnovex.LorvoTix/TreasureMachineOwner";
    /// <summary>
    /// Message types a farmhand sends to the host. The host discards any type outside these six and
    /// always answers with ResponseType.
    /// </summary>
    private const string StartRequestType = "Treasure/StartRequest";
    private const string StateRequestType = "Treasure/StateRequest";
    private const string ActionRequestType = "Treasure/ActionRequest";
    private const string SpinRequestType = "Treasure/SpinRequest";
    private const string SpinClaimRequestType = "Treasure/SpinClaimRequest";
    private const string SpinClaimAckType = "Treasure/SpinClaimAck";
    /// <summary>
    /// The only type the host sends back. A farmhand accepts it only when it comes from the master
    /// player.
    /// </summary>
    private const string ResponseType = "Treasure/Response";
    // Fixed invariant ID, independent of any display name.
    private const string TreasureTabName = "fjord_treasure_trail";
    // GameMenu.tabs is list-index based. The vanilla GameMenu has 10 tabs,
    // 0 through 9, so the added tab is index 10.
    private const int TreasureTabIndex = 10;
    /// <summary>
    /// Controller-navigation ID of the added tab. AddTreasureTab points the Exit tab's right
    /// neighbour at it.
    /// </summary>
    private const int TreasureTabRegion = 12350;
    private readonly Mod Mod;
    private readonly IModHelper Helper;
    private readonly IMonitor Monitor;
    private readonly TreasureCatalog Catalog;
    /// <summary>
    /// Targets keyed by Id without regard to case, so an ID stored in state resolves whatever its
    /// case. ToDictionary throws if two catalog IDs differ only in case.
    /// </summary>
    private readonly Dictionary<string, TreasureTarget> Targets;
    /// <summary>
    /// Cached frame texture. GetMachineUiFrame reloads it when it is null or has been disposed.
    /// </summary>
    private Texture2D MachineUiFrame;
    /// <summary>
    /// These properties read and write the current screen's LocalState. On a farmhand, the hunt
    /// state and tokens mirror the host's last accepted snapshot. PendingMenu and PendingSpinId
    /// mark the one slot menu waiting for a spin or claim answer.
    /// </summary>
    private TreasureHuntState FarmhandState { get => Screens.Value.Hunt; set => Screens.Value.Hunt = value; }
    private int FarmhandTokens { get => Screens.Value.Tokens; set => Screens.Value.Tokens = value; }
    private int LocalSittingSince { get => Screens.Value.SittingSince; set => Screens.Value.SittingSince = value; }
    private TreasureSlotMenu PendingMenu { get => Screens.Value.Menu; set => Screens.Value.Menu = value; }
    private string PendingSpinId { get => Screens.Value.SpinId; set => Screens.Value.SpinId = value; }
    /// <summary>
    /// Each split-screen player gets its own LocalState, created on first use. ResetLocalState
    /// replaces only the current screen's instance.
    /// </summary>
    private readonly PerScreen<LocalState> Screens = new(() => new LocalState());
    /// <summary>
    /// Filled only on the host, with one request window per farmhand ID. The window filters
    /// requests by session and sequence, and an entry is dropped on peer connect or disconnect so a
    /// rejoining client starts with a fresh window.
    /// </summary>
    private readonly Dictionary<long, TreasureRequestWindow> RequestWindows = new();

    internal TreasureHuntManager(Mod mod, Harmony harmony)
    {
        Mod = mod;
        Helper = mod.Helper;
        Monitor = mod.Monitor;
        Catalog = Helper.ModContent.Load<TreasureCatalog>("treasure-clues.json");
        Targets = Catalog.Targets.ToDictionary(target => target.Id, StringComparer.OrdinalIgnoreCase);
        // The catalog is validated before any handler or patch is registered, so an invalid
        // catalog throws while nothing is attached yet.
        IReadOnlyList<string> catalogErrors = TreasureCatalogValidator.Validate(Catalog);
        if (catalogErrors.Count > 0)
            throw new InvalidDataException("The Fjord Treasure Trail catalog is invalid: " + string.Join(" ", catalogErrors));

        Helper.Events.Content.AssetRequested += OnAssetRequested;
        Helper.Events.GameLoop.SaveLoaded += OnSaveLoaded;
        // Leaving to the title screen discards the screen's snapshot, pending menu and channel, so
        // nothing carries into the next save.
        Helper.Events.GameLoop.ReturnedToTitle += (_, _) => ResetLocalState();
        // Only the host keeps windows. Removing the peer's window on both connect and disconnect
        // means the next request from that player creates a new one.
        Helper.Events.Multiplayer.PeerConnected += (_, e) => { if (Context.IsMainPlayer) RequestWindows.Remove(e.Peer.PlayerID); };
        Helper.Events.Multiplayer.PeerDisconnected += (_, e) => { if (Context.IsMainPlayer) RequestWindows.Remove(e.Peer.PlayerID); };
        Helper.Events.GameLoop.DayStarted += OnDayStarted;
        Helper.Events.GameLoop.TimeChanged += OnTimeChanged;
        Helper.Events.GameLoop.UpdateTicked += OnUpdateTicked;
        Helper.Events.GameLoop.OneSecondUpdateTicked += OnOneSecondUpdateTicked;
        Helper.Events.Display.RenderedWorld += OnRenderedWorld;
        Helper.Events.Display.RenderedActiveMenu += OnRenderedActiveMenu;
        Helper.Events.Input.ButtonPressed += OnButtonPressed;
        Helper.Events.Player.Warped += OnWarped;
        Helper.Events.Multiplayer.ModMessageReceived += OnModMessageReceived;
        // Registered on every client, but the handler refuses to run anywhere except on the host.
        Helper.ConsoleCommands.Add(
            "tf_treasure_tokens",
            "Add Treasure Machine test tokens to a saved player. Usage: tf_treasure_tokens [amount] [player name or ID] "
                + "(default: 50 tokens for the host; range: 1-10000). Quote names containing spaces.",
            OnDebugTokenCommand);

        // Prefix on Object.checkForAction, so clicking the machine opens the slot menu in place of
        // the base action.
        harmony.Patch(AccessTools.Method(typeof(StardewValley.Object), nameof(StardewValley.Object.checkForAction), new[] { typeof(Farmer), typeof(bool) }), prefix: new HarmonyMethod(typeof(TreasureHuntManager), nameof(MachineActionPrefix)));
        // Postfixes on planting, on tool use against hoe dirt and on casting a rod report clue
        // actions for the local player.
        harmony.Patch(AccessTools.Method(typeof(StardewValley.TerrainFeatures.HoeDirt), nameof(StardewValley.TerrainFeatures.HoeDirt.plant), new[] { typeof(string), typeof(Farmer), typeof(bool) }), postfix: new HarmonyMethod(typeof(TreasureHuntManager), nameof(PlantPostfix)));
        harmony.Patch(AccessTools.Method(typeof(StardewValley.TerrainFeatures.HoeDirt), nameof(StardewValley.TerrainFeatures.HoeDirt.performToolAction), new[] { typeof(StardewValley.Tool), typeof(int), typeof(Vector2) }), postfix: new HarmonyMethod(typeof(TreasureHuntManager), nameof(WaterPostfix)));
        harmony.Patch(AccessTools.Method(typeof(StardewValley.Tools.FishingRod), nameof(StardewValley.Tools.FishingRod.beginUsing), new[] { typeof(GameLocation), typeof(int), typeof(int), typeof(Farmer) }), postfix: new HarmonyMethod(typeof(TreasureHuntManager), nameof(FishingPostfix)));
        // The three game-menu patches add the tab when a GameMenu is built, map the tab name to
        // index 10, and let the right trigger move from Exit onto it.
        harmony.Patch(AccessTools.Constructor(typeof(StardewValley.Menus.GameMenu), new[] { typeof(bool) }), postfix: new HarmonyMethod(typeof(TreasureHuntManager), nameof(GameMenuConstructorPostfix)));
        harmony.Patch(AccessTools.Method(typeof(StardewValley.Menus.GameMenu), nameof(StardewValley.Menus.GameMenu.getTabNumberFromName)), postfix: new HarmonyMethod(typeof(TreasureHuntManager), nameof(GetTabNumberPostfix)));
        harmony.Patch(AccessTools.Method(typeof(StardewValley.Menus.GameMenu), nameof(StardewValley.Menus.GameMenu.receiveGamePadButton), new[] { typeof(Buttons) }), prefix: new HarmonyMethod(typeof(TreasureHuntManager), nameof(GameMenuGamePadPrefix)));
    }

    /// <summary>
    /// Returns an object that exposes GetValidationStatus and ValidateAllClues to callers outside
    /// this class.
    /// </summary>
    internal object GetValidationApi() => new TreasureValidationApi(this);

    internal void ShowTreasureChannel(Farmer who)
    {
        // On the host, the state is built (or read) and shown at once. A farmhand sends a
        // StartRequest, and DeliverResponse shows the state when the "Channel" reply arrives.
        if (!Context.IsWorldReady) return;
        if (Context.IsMainPlayer) ShowState(GetOrCreateState(who), GetTokens(who), true);
        else Helper.Multiplayer.SendMessage(NewRequest(), StartRequestType, [Mod.ModManifest.UniqueID], [Game1.MasterPlayer.UniqueMultiplayerID]);
    }

    /// <summary>
    /// The host reads modData live. A farmhand shows the count from the last snapshot it accepted,
    /// which can lag behind the host.
    /// </summary>
    internal int GetVisibleTokenCount() => Context.IsMainPlayer ? GetTokens(Game1.player) : FarmhandTokens;

    internal bool HasReservedReward()
        => Context.IsWorldReady && (Context.IsMainPlayer
            ? Game1.player.modData.ContainsKey(PendingRewardKey)
            : Screens.Value.HasPendingReward);

    internal Texture2D GetMachineUiFrame()
    {
        if (MachineUiFrame is not null && !MachineUiFrame.IsDisposed) return MachineUiFrame;
        return MachineUiFrame = Helper.ModContent.Load<Texture2D>(MachineUiFramePath);
    }

    // Host-only test tool that adds tokens to a saved player.
    private void OnDebugTokenCommand(string command, string[] args)
    {
        if (!Context.IsWorldReady)
        {
            Monitor.Log("Load a save before granting treasure tokens.", LogLevel.Warn);
            return;
        }
        if (!Context.IsMainPlayer)
        {
            Monitor.Log("tf_treasure_tokens is host-only so treasure state remains authoritative.", LogLevel.Warn);
            return;
        }
        // The parse fills amount and playerFilter. With no arguments, the usage text says 50
        // tokens go to the host, within the range 1 to 10000.
        if (!TreasureEconomy.TryParseDebugTokenGrant(args, out int amount, out string playerFilter))
        {
            Monitor.Log(
                "Usage: tf_treasure_tokens [amount] [player name or ID] "
                    + "(default: 50 tokens for the host; range: 1-10000). Quote names containing spaces.",
                LogLevel.Warn);
            return;
        }

        Farmer target = Game1.player;
        bool namedTarget = !string.IsNullOrWhiteSpace(playerFilter);
        if (namedTarget)
        {
            // Only claimed, non-dedicated farmers can be targeted, whether online or not.
            var saved = Game1.getAllFarmers().Where(player => player is not null
                    && !player.isUnclaimedFarmhand && !player.IsDedicatedPlayer).ToList();
            // If one ID appears twice, either entry refers to the same profile
            // and should not make the command ambiguous.
            var uniqueSaved = saved.GroupBy(player => player.UniqueMultiplayerID).Select(group => group.First()).ToList();
            // Matching is left to TreasureEconomy. The match list holds multiplayer IDs, which are
            // used below to pick the farmer and to list candidates when a name is ambiguous.
            var matches = TreasureEconomy.FindDebugTokenTargets(
                playerFilter,
                uniqueSaved.Select(player => new TreasurePlayerIdentity(player.UniqueMultiplayerID, player.Name)));
            // Zero matches lists every saved player by name. Several matches lists the matching
            // IDs, so the command can be repeated with an exact ID.
            if (matches.Count != 1)
            {
                string available = string.Join(", ", uniqueSaved.OrderBy(player => player.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(player => $"{player.Name} ({player.UniqueMultiplayerID})"));
                Monitor.Log(
                    matches.Count == 0
                        ? $"No saved player exactly matches '{playerFilter}'. Available players: {available}."
                        : $"More than one saved player is named '{playerFilter}'. Use the unique multiplayer ID. "
                            + $"Matches: {string.Join(", ", matches)}.",
                    LogLevel.Warn);
                return;
            }
            target = uniqueSaved.Single(player => player.UniqueMultiplayerID == matches[0]);
        }

        int original = GetTokens(target);
        // The sum is done in long and capped. For example, a balance of 2147483600 plus 100
        // becomes int.MaxValue instead of wrapping to a negative count.
        int updated = (int)Math.Min(int.MaxValue, (long)original + amount);
        SetTokens(target, updated);

        string summary = $"Added {amount} treasure tokens to {target.Name} ({target.UniqueMultiplayerID}). Balance: {updated}.";
        Monitor.Log(summary, LogLevel.Info);
        Game1.addHUDMessage(new HUDMessage(summary, HUDMessage.newQuest_type));
    }

    internal void RequestSpin(TreasureSlotMenu menu)
    {
        if (!Context.IsWorldReady) return;
        // A fresh ID ties the later Spin and SpinClaim answers to this menu. DeliverResponse
        // ignores answers whose RequestId differs.
        string requestId = Guid.NewGuid().ToString("N");
        PendingMenu = menu;
        PendingSpinId = requestId;
        menu.SetWaiting();
        // The host processes the spin inline with rewardOwnedLocally set, so its own backpack
        // checks apply. A farmhand sends the same ID to the host in a SpinRequest.
        if (Context.IsMainPlayer) DeliverResponse(Game1.player.UniqueMultiplayerID, ProcessSpin(Game1.player, requestId, rewardOwnedLocally: true), updateSnapshot: true);
        else Helper.Multiplayer.SendMessage(NewRequest(requestId), SpinRequestType, [Mod.ModManifest.UniqueID], [Game1.MasterPlayer.UniqueMultiplayerID]);
    }

    internal void RequestRewardClaim(TreasureSlotMenu menu)
    {
        // Only the menu that started the pending spin may claim, and only while its ID is stored.
        // The claim reuses that ID because ProcessSpinClaim compares it with the reservation.
        if (!Context.IsWorldReady || PendingMenu != menu || string.IsNullOrWhiteSpace(PendingSpinId)) return;
        string requestId = PendingSpinId;
        menu.SetClaimWaiting();
        if (Context.IsMainPlayer) DeliverResponse(Game1.player.UniqueMultiplayerID, ProcessSpinClaim(Game1.player, requestId, rewardOwnedLocally: true), updateSnapshot: true);
        else Helper.Multiplayer.SendMessage(NewRequest(requestId), SpinClaimRequestType, [Mod.ModManifest.UniqueID], [Game1.MasterPlayer.UniqueMultiplayerID]);
    }

    private void OnAssetRequested(object sender, AssetRequestedEventArgs e)
    {
        // Adds the machine to big craftable data with price 0, placeable indoors only, and with
        // the texture asset that the next branch supplies.
        if (e.NameWithoutLocale.IsEquivalentTo("Data/BigCraftables"))
            e.Edit(asset => asset.AsDictionary<string, StardewValley.GameData.BigCraftables.BigCraftableData>().Data[MachineId] = new StardewValley.GameData.BigCraftables.BigCraftableData
            {
                Name = "Fjord Treasure Machine",
                DisplayName = "Fjord Treasure Machine",
                Description = "Spends treasure tokens earned from the daily Fjord Treasure Trail.",
                Price = 0,
                Texture = MachineTexture,
                SpriteIndex = 0,
                Fragility = 0,
                CanBePlacedIndoors = true,
                CanBePlacedOutdoors = false,
                ContextTags = ["fjord_treasure_machine"]
            });
        else if (e.NameWithoutLocale.IsEquivalentTo(MachineTexture))
            e.LoadFrom(CreateMachineTexture, StardewModdingAPI.Events.AssetLoadPriority.Exclusive);
    }

    private Texture2D CreateMachineTexture()
        => Helper.ModContent.Load<Texture2D>(MachineSpritePath);

    private void OnSaveLoaded(object sender, SaveLoadedEventArgs e)
    {
        // Local snapshots are dropped first. The host then installs machines and replaces expired
        // timed clues for online players, while a farmhand asks the host for a fresh snapshot.
        ResetLocalState();
        if (Context.IsMainPlayer)
        {
            EnsureMachines();
            foreach (Farmer player in Game1.getOnlineFarmers())
                NormalizeCurrentTarget(player, ReadState(player));
        }
        else Helper.Multiplayer.SendMessage(NewRequest(), StateRequestType, [Mod.ModManifest.UniqueID], [Game1.MasterPlayer.UniqueMultiplayerID]);
    }

    private void OnDayStarted(object sender, DayStartedEventArgs e)
    {
        // Every morning the local snapshot is discarded because the hunt is per day. The host
        // reinstalls machines; a farmhand requests the new day's state.
        ResetLocalState();
        if (Context.IsMainPlayer) EnsureMachines();
        else Helper.Multiplayer.SendMessage(NewRequest(), StateRequestType, [Mod.ModManifest.UniqueID], [Game1.MasterPlayer.UniqueMultiplayerID]);
    }

    private void ResetLocalState()
    {
        Screens.Value = new LocalState();
        // Only the host fills RequestWindows, so a farmhand in a loaded world skips clearing them.
        if (Context.IsMainPlayer || !Context.IsWorldReady) RequestWindows.Clear();
    }

    /// <summary>
    /// Every request carries the save ID and day, which the host compares with its own before doing
    /// anything. It also carries this screen's channel session and its next sequence number.
    /// </summary>
    private TreasureRequest NewRequest(string requestId = "") => new()
    {
        SaveId = Game1.uniqueIDForThisGame.ToString(), Day = Game1.Date.TotalDays,
        Session = Screens.Value.Channel.Session, Sequence = Screens.Value.Channel.Next(),
        RequestId = requestId
    };

    private void EnsureMachines()
    {
        // Runs over all farmers, offline ones included, so every farmhouse gets a machine and
        // every eligible farmer gets the one-time grant.
        foreach (Farmer farmer in Game1.getAllFarmers())
        {
            if (IsEligibleFarmer(farmer)) GrantCatchUpTokens(farmer);
            FarmHouse home = Utility.getHomeOfFarmer(farmer);
            if (home is null) continue;
            // A machine in the home tagged with this farmer's ID satisfies the check and restores
            // the marker even if the marker was lost.
            if (home.Objects.Pairs.Any(pair => pair.Value.QualifiedItemId == MachineQualifiedId
                && pair.Value.modData.GetValueOrDefault(MachineOwnerKey) == farmer.UniqueMultiplayerID.ToString()))
            {
                farmer.modData[InstalledKey] = "true";
                continue;
            }
            // Once the marker is set, a missing machine is not replaced, so a machine taken away
            // stays away.
            if (farmer.modData.ContainsKey(InstalledKey)) continue;
            // When no tile fits, the farmer is skipped without a marker. OnOneSecondUpdateTicked
            // then calls this again each second until placement works.
            if (!TryFindMachineTile(home, out Vector2 tile))
            {
                Monitor.LogOnce($"Couldn't find a safe tile for {farmer.Name}'s Fjord Treasure Machine; installation will retry while the save is loaded.", LogLevel.Warn);
                continue;
            }
            var machine = StardewValley.ItemRegistry.Create<StardewValley.Object>(MachineQualifiedId);
            machine.TileLocation = tile;
            // The owner tag is written before the object is added, so the ownership check above
            // finds it on later passes.
            machine.modData[MachineOwnerKey] = farmer.UniqueMultiplayerID.ToString();
            home.Objects.Add(tile, machine);
            farmer.modData[InstalledKey] = "true";
        }
    }

    // Grants the one-time catch-up tokens, at most once per player.
    private void GrantCatchUpTokens(Farmer farmer)
    {
        // The marker alone decides; once it is set, this returns at once, even if tokens were
        // spent since.
        if (farmer.modData.ContainsKey(CatchUpTokenMarkerKey)) return;
        // The grant depends on the day count. GetValidationStatus expects 2 tokens on day 0 and 20
        // on day 9.
        int grant = TreasureEconomy.GetCatchUpTokenGrant(Game1.Date.TotalDays);
        int updated = (int)Math.Min(int.MaxValue, (long)GetTokens(farmer) + grant);
        SetTokens(farmer, updated);
        // The marker is written after the tokens, so a farmer never holds the marker without the
        // grant.
        farmer.modData[CatchUpTokenMarkerKey] = "true";
        Monitor.Log($"Granted {grant} one-time Treasure Machine catch-up tokens to {farmer.Name} ({farmer.UniqueMultiplayerID}); balance: {updated}.", LogLevel.Info);
    }

    private static bool IsEligibleFarmer(Farmer farmer)
        => farmer is not null && !farmer.isUnclaimedFarmhand && !farmer.IsDedicatedPlayer;

    /// <summary>
    /// Scans rows top to bottom, from y = 3 and x = 2, and stops two tiles before the right and
    /// bottom edges. For a 20 by 12 map, that is y 3 to 9 and x 2 to 17. The first tile with no
    /// object, no warp and no Action property that passes the placement test is chosen.
    /// </summary>
    private static bool TryFindMachineTile(FarmHouse home, out Vector2 tile)
    {
        int width = home.Map.Layers[0].LayerWidth;
        int height = home.Map.Layers[0].LayerHeight;
        for (int y = 3; y < height - 2; y++)
            for (int x = 2; x < width - 2; x++)
            {
                tile = new Vector2(x, y);
                // Objects are removed from the ignored collision mask and checked through
                // Objects.ContainsKey instead.
                if (!home.Objects.ContainsKey(tile) && home.CanItemBePlacedHere(tile, false, StardewValley.CollisionMask.All, StardewValley.CollisionMask.All & ~StardewValley.CollisionMask.Objects, false)
                    && !home.warps.Any(warp => warp.X == x && warp.Y == y)
                    && string.IsNullOrWhiteSpace(home.doesTileHaveProperty(x, y, "Action", "Buildings"))) return true;
            }
        tile = Vector2.Zero;
        return false;
    }

    /// <summary>
    /// A marker is drawn only for pickup-style clues in the current location. A Maze clue qualifies
    /// only while MazeStep is negative, before its starting note is found.
    /// </summary>
    private void OnRenderedWorld(object sender, RenderedWorldEventArgs e)
    {
        if (!TryGetLocalCurrentTarget(out TreasureTarget target)
            || target.Kind is not ("Interior" or "Open" or "Landmark" or "Maze")
            || (target.Kind == "Maze" && GetLocalState()?.MazeStep >= 0)
            || !LocationMatches(target, Game1.currentLocation)
            || !TryResolvePickup(target, Game1.currentLocation, out Vector2 tile))
            return;

        // Item data for a fixed ID. GetDataOrErrorItem returns an error item instead of null when
        // the ID has no data.
        var parsed = StardewValley.ItemRegistry.GetDataOrErrorItem("(O)79");
        // A sine of elapsed milliseconds divided by 180 gives a bob of plus or minus 5 pixels,
        // with a period of about 1131 ms.
        float bob = (float)Math.Sin(Game1.currentGameTime.TotalGameTime.TotalMilliseconds / 180) * 5;
        // Tile coordinates times 64 give world pixels. The sprite is shifted 8 right and 6 up plus
        // the bob, then converted to screen space.
        Vector2 position = Game1.GlobalToLocal(Game1.viewport, tile * 64 + new Vector2(8, -6 + bob));
        e.SpriteBatch.Draw(parsed.GetTexture(), position, parsed.GetSourceRect(), Color.White, 0, Vector2.Zero, 3, SpriteEffects.None, 1);
        // An 8 by 8 gold square at 80 percent opacity, placed at the sprite's top right.
        e.SpriteBatch.Draw(Game1.staminaRect, new Rectangle((int)position.X + 20, (int)position.Y - 4, 8, 8), Color.Gold * 0.8f);
    }

    private void OnRenderedActiveMenu(object sender, RenderedActiveMenuEventArgs e)
    {
        // Drawing happens after the menu renders and only while no child menu covers it. The tab
        // is found by its fixed name, not by position.
        if (!Context.IsWorldReady || Game1.activeClickableMenu is not StardewValley.Menus.GameMenu menu || menu.GetChildMenu() is not null) return;
        StardewValley.Menus.ClickableComponent tab = menu.tabs.FirstOrDefault(candidate => candidate.name == TreasureTabName);
        if (tab is null) return;
        // The selected tab is drawn 8 pixels lower, and its icon moves with it.
        int offset = menu.currentTab == TreasureTabIndex ? 8 : 0;
        e.SpriteBatch.Draw(Game1.mouseCursors, new Vector2(tab.bounds.X, tab.bounds.Y + offset), new Rectangle(16, 368, 16, 16), Color.White, 0, Vector2.Zero, 4, SpriteEffects.None, 0.0001f);
        var parsed = StardewValley.ItemRegistry.GetDataOrErrorItem("(BC)130");
        Rectangle source = parsed.GetSourceRect();
        // The scale fits the icon in a 40-pixel box, up to 3 times. For a 16 by 32 source, the
        // scale is min(3, min(2.5, 1.25)) = 1.25, giving a 20 by 40 icon.
        float scale = Math.Min(3f, Math.Min(40f / source.Width, 40f / source.Height));
        Vector2 icon = new Vector2(source.Width * scale, source.Height * scale);
        Vector2 position = new Vector2(tab.bounds.Center.X - icon.X / 2, tab.bounds.Center.Y - icon.Y / 2 + offset);
        e.SpriteBatch.Draw(parsed.GetTexture(), position, source, Color.White, 0, Vector2.Zero, scale, SpriteEffects.None, 1);
        // The mouse is drawn again so the cursor stays above the added tab.
        menu.drawMouse(e.SpriteBatch);
    }

    private void AddTreasureTab(StardewValley.Menus.GameMenu menu)
    {
        // The GameMenu constructor can run for each new menu, so a tab already present is not
        // added twice.
        if (menu.tabs.Any(tab => tab.name == TreasureTabName)) return;
        // The tab only works when it lands at list index 10 in both tabs and pages. With any other
        // count, the tab is skipped with a warning.
        if (menu.tabs.Count != TreasureTabIndex || menu.pages.Count != TreasureTabIndex)
        {
            Monitor.Log($"Couldn't add the Fjord Treasure Trail tab: the game menu has {menu.tabs.Count} tabs and {menu.pages.Count} pages instead of the expected {TreasureTabIndex}.", LogLevel.Warn);
            return;
        }
        var exit = menu.tabs[StardewValley.Menus.GameMenu.exitTab];
        // The new tab sits 704 pixels right of the menu origin, on the same row as the base tabs.
        var tab = new StardewValley.Menus.ClickableComponent(new Rectangle(menu.xPositionOnScreen + 704, menu.yPositionOnScreen + StardewValley.Menus.IClickableMenu.tabYPositionRelativeToMenuY + 64, 64, 64), TreasureTabName, "")
        {
            myID = TreasureTabRegion,
            downNeighborID = -99999,
            leftNeighborID = exit.myID,
            tryDefaultIfNoDownNeighborExists = true,
            fullyImmutable = true
        };
        // Linking Exit to the new tab lets controller navigation move right onto it.
        exit.rightNeighborID = TreasureTabRegion;
        menu.tabs.Add(tab);
        var inventoryPage = menu.pages[StardewValley.Menus.GameMenu.inventoryTab];
        // The page takes the inventory page's size so it fills the same area.
        menu.pages.Add(new TreasureTrailPage(this, menu.xPositionOnScreen, menu.yPositionOnScreen, inventoryPage.width, inventoryPage.height));
        // The tab is also added to the open page's clickable components so controller snapping can
        // reach it from the page first shown.
        menu.pages[menu.currentTab].allClickableComponents.Add(tab);
    }

    private static void GameMenuConstructorPostfix(StardewValley.Menus.GameMenu __instance)
        => ModEntry.Treasure.AddTreasureTab(__instance);

    private static void GetTabNumberPostfix(string name, ref int __result)
    {
        // The result is set only when the base lookup found nothing, so base tab names are
        // unaffected.
        if (__result < 0 && name == TreasureTabName) __result = TreasureTabIndex;
    }

    // From the Exit tab, the right trigger moves on to the added tab, mirroring
    // a mouse click on it.
    private static bool GameMenuGamePadPrefix(StardewValley.Menus.GameMenu __instance, Buttons button)
    {
        // Returning true lets the base handler run. The change happens only on the Exit tab, only
        // when the extra tab exists, and only when the Exit page is ready to close.
        if (button != Buttons.RightTrigger
            || __instance.currentTab != StardewValley.Menus.GameMenu.exitTab
            || __instance.tabs.Count <= TreasureTabIndex
            || !__instance.pages[__instance.currentTab].readyToClose()) return true;
        __instance.changeTab(TreasureTabIndex);
        return false;
    }

    private void OnUpdateTicked(object sender, UpdateTickedEventArgs e)
    {
        // Runs every tenth tick. While the player stays on a trigger, a request is sent on each
        // pass until a new snapshot moves the clue on.
        if (!Context.IsWorldReady || !e.IsMultipleOf(10) || !TryGetLocalCurrentTarget(out TreasureTarget target)) return;
        TreasureHuntState state = GetLocalState();
        // An active maze step takes priority. Only its trigger is checked, and the method returns
        // even when the player is elsewhere.
        if (target.Kind == "Maze" && state?.MazeStep >= 0 && state.MazeStep < target.MazeSteps.Count)
        {
            TreasureMazeStep step = target.MazeSteps[state.MazeStep];
            if (LocationMatches(target, Game1.currentLocation)
                    && IsWithinMazeStepTrigger(Game1.player.Tile, step))
                RequestAction(target, "MazeStep", Game1.player.Tile, state.MazeStep.ToString());
            return;
        }
        if (target.Kind is not ("Interior" or "Open" or "Landmark" or "Maze")
            || !LocationMatches(target, Game1.currentLocation)
            || !TryResolvePickup(target, Game1.currentLocation, out Vector2 tile)) return;
        // The pickup requires standing on the resolved tile. An orthogonal neighbour is 1 tile
        // away and fails the 0.85 limit.
        if (Vector2.Distance(Game1.player.Tile, tile) <= 0.85f)
            RequestAction(target, "Pickup", tile, "");
    }

    private void OnOneSecondUpdateTicked(object sender, OneSecondUpdateTickedEventArgs e)
    {
        // The host reruns EnsureMachines while any farmer lacks the installed marker or an
        // eligible farmer lacks the catch-up marker. This gives failed placements and new
        // farmhands a retry each second.
        if (Context.IsWorldReady && Context.IsMainPlayer && Game1.getAllFarmers().Any(farmer =>
            !farmer.modData.ContainsKey(InstalledKey)
            || (IsEligibleFarmer(farmer) && !farmer.modData.ContainsKey(CatchUpTokenMarkerKey)))) EnsureMachines();
    }

    private void OnButtonPressed(object sender, ButtonPressedEventArgs e)
    {
        // Only the action button counts, and only while no menu is open. Proximity is measured
        // from the grab tile, the tile the player faces.
        if (!Context.IsWorldReady || Game1.activeClickableMenu is not null || !e.Button.IsActionButton() || !TryGetLocalCurrentTarget(out TreasureTarget target)) return;
        Vector2 grab = Game1.player.GetGrabTile();
        // A pickup may be taken from a diagonal neighbour, since √2 ≈ 1.41 is within 1.5. A Maze
        // clue qualifies only before its first step.
        if (target.Kind is "Interior" or "Open" or "Landmark" or "Maze" && (target.Kind != "Maze" || GetLocalState()?.MazeStep < 0)
            && LocationMatches(target, Game1.currentLocation)
            && TryResolvePickup(target, Game1.currentLocation, out Vector2 tile)
            && Vector2.Distance(grab, tile) <= 1.5f)
        { RequestAction(target, "Pickup", tile, ""); return; }
        if (target.Kind == "Bush" && IsTargetBush(target, Game1.currentLocation, grab)) { RequestAction(target, "Bush", new Vector2(target.X, target.Y), ""); return; }
        if (target.Kind == "Npc")
        {
            // The NPC must have the catalog name and stand within 2 tiles of the grab tile. If
            // there is no such NPC, nothing is sent.
            NPC npc = Game1.currentLocation.characters.FirstOrDefault(character =>
                character.Name == target.Npc && Vector2.Distance(character.Tile, grab) <= 2f);
            if (npc is not null)
            {
                // Chain onto any existing dialogue callback so the request is
                // sent after the conversation, and only for the same screen
                // and player that started it.
                var previous = Game1.afterDialogues;
                // These values are captured so the callback can tell, when it runs, that the
                // screen, player and LocalState are still the ones that started the conversation.
                LocalState screen = Screens.Value;
                Farmer player = Game1.player;
                int screenId = Context.ScreenId;
                Game1.afterDialogues = () =>
                {
                    // The earlier callback runs first, so an existing post-dialogue action is
                    // kept.
                    previous?.Invoke();
                    if (Context.IsWorldReady && Context.ScreenId == screenId
                        && Game1.player == player && Screens.Value == screen)
                        RequestAction(target, "Npc", npc.Tile, npc.Name);
                };
            }
        }
        else if (target.Kind == "Timed" && InWindow(target))
        {
            // A Timed clue with the Bush action needs the clock inside its window plus the same
            // bush check as the Bush kind.
            if (target.Action == "Bush" && IsTargetBush(target, Game1.currentLocation, grab)) RequestAction(target, "Bush", new Vector2(target.X, target.Y), "");
        }
    }

    private void OnWarped(object sender, WarpedEventArgs e)
    {
        // A Timed Enter clue completes when the local player warps into the matching location
        // during the window. The farmer's new tile is sent.
        if (e.IsLocalPlayer && TryGetLocalCurrentTarget(out TreasureTarget target) && target.Kind == "Timed"
            && target.Action == "Enter" && InWindow(target) && LocationMatches(target, e.NewLocation))
            RequestAction(target, "Enter", e.Player.Tile, "");
    }

    private void OnTimeChanged(object sender, TimeChangedEventArgs e)
    {
        if (Context.IsWorldReady)
        {
            // On every clock change, the host replaces expired timed clues for all online players.
            if (Context.IsMainPlayer)
            {
                foreach (Farmer player in Game1.getOnlineFarmers())
                    NormalizeCurrentTarget(player, ReadState(player));
            }
            else
            {
                // A farmhand cannot replace clues. Once its timed clue's EndTime has passed, it
                // asks for a fresh snapshot showing the host's replacement.
                string currentTargetId = FarmhandState?.CurrentTargetId;
                if (currentTargetId is not null && Targets.TryGetValue(currentTargetId, out var currentTarget)
                    && currentTarget.Kind == "Timed" && e.NewTime > currentTarget.EndTime)
                {
                    Helper.Multiplayer.SendMessage(NewRequest(), StateRequestType,
                        modIDs: [Mod.ModManifest.UniqueID], playerIDs: [Game1.MasterPlayer.UniqueMultiplayerID]);
                }
            }
        }
        // Sitting applies only to the catalog target with Id "T005", inside its window, location
        // and bounds, while seated. Any failed condition resets the timer to 0.
        if (!TryGetLocalCurrentTarget(out TreasureTarget sit) || sit.Id != "T005" || !InWindow(sit)
            || !LocationMatches(sit, Game1.currentLocation) || !InBounds(sit, Game1.player.Tile) || !Game1.player.IsSitting()) { LocalSittingSince = 0; return; }
        // The first change while seated records the new time, and a later different time sends the
        // request. Sitting through 1010 and 1020 sends the request at 1020.
        if (LocalSittingSince == 0) LocalSittingSince = e.NewTime;
        else if (e.NewTime != LocalSittingSince) RequestAction(sit, "Sit", Game1.player.Tile, "");
    }

    internal static void PlantPostfix(string itemId, Farmer who, bool isFertilizer, bool __result)
    {
        // Only a successful, non-fertilizer planting by the local player counts. The grab tile and
        // the planted item ID go to the host.
        if (__result && !isFertilizer && who == Game1.player && ModEntry.Treasure.TryGetLocalCurrentTarget(out TreasureTarget target) && target.Kind == "Plant")
            ModEntry.Treasure.RequestAction(target, "Plant", who.GetGrabTile(), itemId);
    }

    internal static void WaterPostfix(StardewValley.TerrainFeatures.HoeDirt __instance, StardewValley.Tool t, int damage, Vector2 tileLocation)
    {
        Farmer who = t?.getLastFarmerToUse();
        // Any hoe dirt that ends up watered by the local player's can counts during the window.
        // The host only checks that the location is the farm.
        if (t is StardewValley.Tools.WateringCan && who == Game1.player && __instance.state.Value == StardewValley.TerrainFeatures.HoeDirt.watered
            && ModEntry.Treasure.TryGetLocalCurrentTarget(out TreasureTarget target) && target.Kind == "Timed" && target.Action == "Water" && InWindow(target))
            ModEntry.Treasure.RequestAction(target, "Water", tileLocation, "");
    }

    internal static void FishingPostfix(GameLocation location, int x, int y, Farmer who)
    {
        // A cast counts only when the player's own tile, not the bobber's, lies inside the clue's
        // bounds.
        if (who == Game1.player && ModEntry.Treasure.TryGetLocalCurrentTarget(out TreasureTarget target) && target.Kind == "Timed" && target.Action == "FishCast"
            && InWindow(target) && LocationMatches(target, location) && InBounds(target, who.Tile))
            ModEntry.Treasure.RequestAction(target, "FishCast", who.Tile, "");
    }

    internal static bool MachineActionPrefix(StardewValley.Object __instance, Farmer who, bool justCheckingForActivity, ref bool __result)
    {
        // Any other object goes to the base method.
        if (__instance.QualifiedItemId != MachineQualifiedId) return true;
        // Reporting true, even when the game only checks for activity, marks the machine as
        // interactive. Returning false skips the base action.
        __result = true;
        // The menu opens only for the local player and only on a real interaction.
        if (!justCheckingForActivity && who == Game1.player) Game1.activeClickableMenu = new TreasureSlotMenu(ModEntry.Treasure);
        return false;
    }

    private void RequestAction(TreasureTarget target, string action, Vector2 tile, string itemId)
    {
        if (!Context.IsWorldReady) return;
        var request = NewRequest();
        request.TargetId = target.Id;
        request.Action = action;
        // The location is sent by unique name. The host resolves it with getLocationFromName and
        // requires the farmer to be standing there.
        request.Location = Game1.currentLocation.NameOrUniqueName;
        request.X = (int)tile.X;
        request.Y = (int)tile.Y;
        request.ItemId = itemId;
        // The host handles its own actions inline, with the same process method used for farmhand
        // messages.
        if (Context.IsMainPlayer) DeliverResponse(Game1.player.UniqueMultiplayerID, ProcessAction(Game1.player, request), updateSnapshot: true);
        else Helper.Multiplayer.SendMessage(request, ActionRequestType, [Mod.ModManifest.UniqueID], [Game1.MasterPlayer.UniqueMultiplayerID]);
    }

    private void OnModMessageReceived(object sender, ModMessageReceivedEventArgs e)
    {
        // Only messages sent by this same mod ID are handled, on either side.
        if (!Context.IsWorldReady || !string.Equals(e.FromModID, Mod.ModManifest.UniqueID, StringComparison.Ordinal)) return;
        if (Context.IsMainPlayer)
        {
            if (e.Type is not (StartRequestType or StateRequestType or ActionRequestType or SpinRequestType or SpinClaimRequestType or SpinClaimAckType)) return;
            var player = Game1.getOnlineFarmers().FirstOrDefault(player => player.UniqueMultiplayerID == e.FromPlayerID);
            var request = e.ReadAs<TreasureRequest>();
            // Requests from an offline player, from another save, or from another day are dropped
            // without an answer.
            if (player is null || request is null || request.SaveId != Game1.uniqueIDForThisGame.ToString() || request.Day != Game1.Date.TotalDays) return;
            // The catch-up grant runs before any processing, so a newly joined farmhand's first
            // response already includes it.
            GrantCatchUpTokens(player);
            if (!RequestWindows.TryGetValue(e.FromPlayerID, out var window)) RequestWindows[e.FromPlayerID] = window = new TreasureRequestWindow();
            // The window rejects stale or repeated session and sequence pairs with no answer. An
            // accepted one yields the revision stamped on the reply.
            if (!window.Accept(request.Session, request.Sequence, out long revision)) return;
            // After the type filter above, the default branch can only be SpinClaimAckType.
            TreasureResponse response = e.Type switch
            {
                StartRequestType => BuildStateResponse(player, "Channel"),
                StateRequestType => BuildStateResponse(player, "Sync"),
                ActionRequestType => ProcessAction(player, request),
                SpinRequestType => ProcessSpin(player, request.RequestId, rewardOwnedLocally: false),
                SpinClaimRequestType => ProcessSpinClaim(player, request.RequestId, rewardOwnedLocally: false),
                _ => ProcessSpinClaimAck(player, request.RequestId, request.ClaimId)
            };
            // The request's identifiers are echoed back so the farmhand's channel can match the
            // reply to its own request.
            response.SaveId = request.SaveId;
            response.Day = request.Day;
            response.Session = request.Session;
            response.Sequence = request.Sequence;
            response.Revision = revision;
            response.PlayerId = player.UniqueMultiplayerID;
            SendResponse(e.FromPlayerID, response);
        }
        else if (e.Type == ResponseType && e.FromPlayerID == Game1.MasterPlayer.UniqueMultiplayerID
            && e.ReadAs<TreasureResponse>() is { } response && response.SaveId == Game1.uniqueIDForThisGame.ToString()
            && response.Day == Game1.Date.TotalDays && response.PlayerId == Game1.player.UniqueMultiplayerID
            && Screens.Value.Channel.Accept(response.Session, response.Sequence, response.Revision, out bool updateSnapshot))
            DeliverResponse(Game1.player.UniqueMultiplayerID, response, updateSnapshot);
    }

    private TreasureResponse ProcessAction(Farmer who, TreasureRequest request)
    {
        TreasureHuntState state = ReadState(who);
        // Requests for a target other than the host's current one are answered with the current
        // state and an error note, so a lagging client resyncs.
        if (state is null || state.IsComplete || state.CurrentTargetId != request.TargetId || !Targets.TryGetValue(request.TargetId, out TreasureTarget target))
            return BuildStateResponse(who, "Ignored", "That action doesn't match your current clue.", true);
        if (!ValidateRequest(who, target, request)) return BuildStateResponse(who, "Ignored", "The clue didn't respond here. Check its place, action, and time.", true);
        int tokens = GetTokens(who);
        // Tokens go by reference so TreasureEconomy can award them. The new balance and state are
        // saved only when the action is accepted.
        TreasureActionResult result = TreasureEconomy.ProcessValidatedAction(
            state, target, request.Action, request.ItemId,
            Game1.Date.Season.ToString().ToLowerInvariant(), ref tokens);
        if (result.Accepted)
        {
            SetTokens(who, tokens);
            // An accepted action may leave an expired timed clue as current, so normalization runs
            // before saving.
            NormalizeCurrentTarget(who, state);
            SaveState(who, state);
        }
        return BuildStateResponse(who, result.Kind, result.Message, !result.Accepted);
    }

    /// <summary>
    /// Re-checks the action using the host's view of the farmer. The host limits are wider than the
    /// client triggers: a pickup within 2 tiles of the farmer versus 1.5 of the grab tile, and an
    /// NPC within 3 tiles versus 2.
    /// </summary>
    private bool ValidateRequest(Farmer who, TreasureTarget target, TreasureRequest request)
    {
        var location = Game1.getLocationFromName(request.Location);
        if (location is null || who.currentLocation != location) return false;
        Vector2 requestedTile = new(request.X, request.Y);
        // && binds tighter than ||, so a Maze whose step is still negative is validated as a
        // pickup of its starting note.
        if (target.Kind is "Interior" or "Open" or "Landmark" || target.Kind == "Maze" && ReadState(who)?.MazeStep < 0)
            return request.Action == "Pickup" && LocationMatches(target, location)
                && TryResolvePickup(target, location, out Vector2 tile) && tile == requestedTile
                && Vector2.Distance(who.Tile, tile) <= 2f;
        if (target.Kind == "Maze")
        {
            TreasureHuntState state = ReadState(who);
            // The reported step must equal the host's current step, so a request repeated from an
            // earlier step fails.
            if (request.Action != "MazeStep" || state is null || !int.TryParse(request.ItemId, out int observedStep)
                || observedStep != state.MazeStep || state.MazeStep < 0 || state.MazeStep >= target.MazeSteps.Count) return false;
            TreasureMazeStep step = target.MazeSteps[state.MazeStep];
            // The requested tile must be exactly the farmer's tile as the host sees it, as well as
            // within the step's trigger square.
            return LocationMatches(target, location) && requestedTile == who.Tile && IsWithinMazeStepTrigger(requestedTile, step);
        }
        if (target.Kind == "Bush") return request.Action == "Bush" && IsTargetBush(target, location, who.GetGrabTile());
        if (target.Kind == "Npc") return request.Action == "Npc" && request.ItemId == target.Npc
            && location.characters.Any(npc => npc.Name == target.Npc && Vector2.Distance(npc.Tile, who.Tile) <= 3f);
        // Only the location type is checked here. The seed ID goes on to ProcessValidatedAction as
        // ItemId.
        if (target.Kind == "Plant") return request.Action == "Plant" && location is StardewValley.Farm;
        // Every Timed action requires the clock inside the inclusive window.
        if (target.Kind != "Timed" || !InWindow(target)) return false;
        return target.Action switch
        {
            "Water" => request.Action == "Water" && location is StardewValley.Farm,
            "FishCast" => request.Action == "FishCast" && LocationMatches(target, location) && InBounds(target, who.Tile),
            "Bush" => request.Action == "Bush" && IsTargetBush(target, location, who.GetGrabTile()),
            "Enter" => request.Action == "Enter" && LocationMatches(target, location),
            "Sit" => request.Action == "Sit" && LocationMatches(target, location) && InBounds(target, who.Tile) && who.IsSitting(),
            _ => false
        };
    }

    private TreasureResponse ProcessSpin(Farmer who, string requestId, bool rewardOwnedLocally)
    {
        // An existing reservation always resumes. No token is spent and no new roll is made until
        // it is delivered.
        if (who.modData.TryGetValue(PendingRewardKey, out string pendingJson))
        {
            TreasureSpinReservation pendingReservation;
            // Unreadable or unknown reservation data is left in modData, and the spin is refused
            // with a repair message.
            try { pendingReservation = JsonSerializer.Deserialize<TreasureSpinReservation>(pendingJson); }
            catch (JsonException exception)
            {
                // Keep an unreadable reward reservation rather than discarding it.
                Monitor.Log($"Couldn't read {who.Name}'s pending Treasure Machine reward. The data was preserved: {exception.Message}", LogLevel.Error);
                return BuildStateResponse(who, "Spin", "Your pending reward needs repair; check the SMAPI log.", true, requestId);
            }
            if (pendingReservation is null || !TreasureEconomy.IsKnownReward(pendingReservation.Reward))
            {
                Monitor.Log($"{who.Name}'s pending Treasure Machine reward isn't recognized. The data was preserved.", LogLevel.Error);
                return BuildStateResponse(who, "Spin", "Your pending reward needs repair; check the SMAPI log.", true, requestId);
            }
            // Only the host's own reservation gets a backpack check here. A farmhand's is checked
            // when ApplyFarmhandReward grants it.
            if (rewardOwnedLocally && !CanAcceptReward(who, pendingReservation.Reward))
                return BuildStateResponse(who, "Spin", "Make room in your backpack to finish your pending reward.", true, requestId);
            // The request ID is a fresh response target. The reward, backing
            // claim ID, and consumed token remain unchanged.
            pendingReservation = pendingReservation with
            {
                RequestId = requestId,
                ClaimId = string.IsNullOrWhiteSpace(pendingReservation.ClaimId)
                    ? Guid.NewGuid().ToString("N")
                    : pendingReservation.ClaimId
            };
            // The new request ID is stored so the claim that follows matches this spin. A
            // reservation without a claim ID receives one now.
            who.modData[PendingRewardKey] = JsonSerializer.Serialize(pendingReservation);
            return BuildSpinStartResponse(who, pendingReservation, resumed: true);
        }
        int tokens = GetTokens(who);
        if (tokens < 1)
            return BuildStateResponse(who, "Spin", "You need a treasure token to spin.", true, requestId);
        // The free-slot check comes before the roll, so a full backpack is refused before any
        // random result is drawn.
        if (rewardOwnedLocally && !HasFreeInventorySlot(who))
            return BuildStateResponse(who, "Spin", "Make room in your backpack before spinning.", true, requestId);
        int attempts = ReadInt(who, SpinKey);
        // Without a stored dry count, TreasureEconomy derives one from the total spin count.
        int dryReels = who.modData.ContainsKey(DrySpinKey)
            ? ReadInt(who, DrySpinKey)
            : TreasureEconomy.GetMigratedDrySpins(attempts);
        // The dry count sets the floor tier. GetValidationStatus expects Common at 10 dry reels
        // and Exceptional at 11.
        TreasureRewardTier minimumTier = TreasureEconomy.GetMinimumTierForDrySpins(dryReels);
        TreasureReward reward = TreasureEconomy.RollReward(Game1.Date.Season.ToString().ToLowerInvariant(), minimumTier);
        // A second room check runs against the actual reward. Refusing here writes nothing, so the
        // roll is discarded and no token is spent.
        if (rewardOwnedLocally && !CanAcceptReward(who, reward))
            return BuildStateResponse(who, "Spin", "Make room in your backpack before spinning.", true, requestId);
        var reservation = new TreasureSpinReservation(requestId, reward)
        {
            ClaimId = Guid.NewGuid().ToString("N")
        };
        // The reservation is written before the token is deducted, so a spent token always has a
        // reserved reward behind it.
        who.modData[PendingRewardKey] = JsonSerializer.Serialize(reservation);
        SetTokens(who, tokens - 1);
        who.modData[SpinKey] = (attempts + 1).ToString();
        // The next dry count depends on the tier just rolled, so the pity counter advances with
        // each accepted spin.
        who.modData[DrySpinKey] = TreasureEconomy.GetNextDrySpins(dryReels, reward.Tier).ToString();
        return BuildSpinStartResponse(who, reservation, resumed: false);
    }

    private TreasureResponse ProcessSpinClaim(Farmer who, string requestId, bool rewardOwnedLocally)
    {
        // No reservation means the reward was already delivered or acknowledged, and the claim is
        // answered as an error.
        if (!who.modData.TryGetValue(PendingRewardKey, out string json))
            return BuildStateResponse(who, "SpinClaim", "That reward was already collected.", true, requestId);
        TreasureSpinReservation reservation;
        try { reservation = JsonSerializer.Deserialize<TreasureSpinReservation>(json); }
        catch (JsonException exception)
        {
            Monitor.Log($"Couldn't read {who.Name}'s pending Treasure Machine reward. The data was preserved: {exception.Message}", LogLevel.Error);
            return BuildStateResponse(who, "SpinClaim", "Your pending reward needs repair; check the SMAPI log.", true, requestId);
        }
        // The claim must carry the request ID stored by the latest spin or resume. An older menu's
        // claim is refused.
        if (reservation is null || reservation.RequestId != requestId || !TreasureEconomy.IsKnownReward(reservation.Reward))
            return BuildStateResponse(who, "SpinClaim", "That spin no longer matches your pending reward.", true, requestId);
        if (rewardOwnedLocally)
        {
            // On the host, the reward is granted here. A full backpack keeps the reservation for a
            // later spin to resume.
            if (!TryGrantReward(who, reservation.Reward))
                return BuildStateResponse(who, "SpinClaim", "Make room in your backpack, then spin again to collect the reserved reward.", true, requestId);
            // A farmhand's reservation stays until it acknowledges the reward;
            // the host's own reservation is cleared once granted.
            who.modData.Remove(PendingRewardKey);
        }
        TreasureResponse reward = BuildStateResponse(who, "SpinClaim", TreasureEconomy.FormatRewardPayout(reservation.Reward), false, requestId);
        reward.RewardTier = reservation.Reward.Tier.ToString();
        // Only a farmhand gets the reward and claim ID. It grants the reward itself and returns
        // the claim ID in its acknowledgement.
        if (!rewardOwnedLocally)
        {
            reward.Reward = reservation.Reward;
            reward.ClaimId = reservation.ClaimId;
        }
        return reward;
    }

    // Sent only by the farmhand after a final response has been delivered. This
    // deliberately succeeds even when the reservation is already gone, so a lost
    // prior acknowledgement cannot leave its receipt locked forever.
    private TreasureResponse ProcessSpinClaimAck(Farmer who, string requestId, string claimId)
    {
        // With nothing pending, the acknowledgement only returns a sync snapshot.
        if (!who.modData.TryGetValue(PendingRewardKey, out string json))
            return BuildStateResponse(who, "Sync", requestId: requestId);
        try
        {
            TreasureSpinReservation reservation = JsonSerializer.Deserialize<TreasureSpinReservation>(json);
            // The reservation is removed only when both the request ID and the claim ID match, so
            // an acknowledgement for an old claim leaves a newer reservation in place.
            if (TreasureEconomy.IsMatchingClaim(reservation, requestId, claimId))
                who.modData.Remove(PendingRewardKey);
        }
        catch (JsonException exception)
        {
            Monitor.Log($"Couldn't acknowledge {who.Name}'s Treasure Machine reward; its pending data was preserved: {exception.Message}", LogLevel.Error);
        }
        return BuildStateResponse(who, "Sync", requestId: requestId);
    }

    private TreasureResponse BuildSpinStartResponse(Farmer who, TreasureSpinReservation reservation, bool resumed)
    {
        // The first spin and a resumed spin share this reply. Only the message and the reward
        // tier, which drives the reels, are added.
        TreasureResponse response = BuildStateResponse(who, "Spin",
            resumed ? "Your reserved reward returns to the reels..." : "The relics begin to turn...",
            requestId: reservation.RequestId);
        response.RewardTier = reservation.Reward.Tier.ToString();
        return response;
    }

    private static bool CanAcceptReward(Farmer who, TreasureReward reward)
    {
        // Gold is added to Money, so gold rewards need no inventory room.
        if (reward.Gold > 0) return true;
        var item = StardewValley.ItemRegistry.Create(reward.ItemId, reward.Count);
        return who.couldInventoryAcceptThisItem(item);
    }

    // Unused capacity or an empty slot counts as free space.
    private static bool HasFreeInventorySlot(Farmer who)
    {
        // A backpack whose list is shorter than MaxItems still has capacity.
        if (who.Items.Count < who.MaxItems)
            return true;
        return who.Items.Any(item => item is null);
    }

    private static bool TryGrantReward(Farmer who, TreasureReward reward)
    {
        if (reward.Gold > 0)
        {
            who.Money += reward.Gold;
            return true;
        }

        var item = StardewValley.ItemRegistry.Create(reward.ItemId, reward.Count);
        // addItemToInventoryBool runs only after the room check, so a false result leaves the
        // farmer unchanged.
        return who.couldInventoryAcceptThisItem(item) && who.addItemToInventoryBool(item);
    }

    private TreasureResponse BuildStateResponse(Farmer who, string kind, string message = "", bool error = false, string requestId = "")
    {
        // Only a "Channel" request creates and saves today's hunt. Other kinds use the stored
        // state, or an unsaved blank one dated today when none exists.
        TreasureHuntState state = kind == "Channel" ? GetOrCreateState(who) : ReadState(who) ?? new TreasureHuntState { Day = Game1.Date.TotalDays };
        // Normalizing here means every snapshot sent shows the replacement for an expired timed
        // clue, which is saved at the same time.
        NormalizeCurrentTarget(who, state);
        return new TreasureResponse
        {
            Kind = kind,
            RequestId = requestId,
            StateJson = JsonSerializer.Serialize(state),
            Tokens = GetTokens(who),
            HasPendingReward = who.modData.ContainsKey(PendingRewardKey),
            Message = message,
            Error = error,
            Clue = FormatCurrentClue(state)
        };
    }

    private void SendResponse(long playerId, TreasureResponse response) => Helper.Multiplayer.SendMessage(response, ResponseType, [Mod.ModManifest.UniqueID], [playerId]);

    private void DeliverResponse(long playerId, TreasureResponse response, bool updateSnapshot = true)
    {
        // Replies for any other player go out as messages. Only the local player's reply is
        // applied here.
        if (playerId != Game1.player.UniqueMultiplayerID) { SendResponse(playerId, response); return; }
        // An accepted snapshot replaces this screen's state, tokens and pending flag, and then
        // tops up Luck XP for newly completed steps.
        if (updateSnapshot)
        {
            FarmhandState = JsonSerializer.Deserialize<TreasureHuntState>(response.StateJson);
            FarmhandTokens = response.Tokens;
            Screens.Value.HasPendingReward = response.HasPendingReward;
            ReconcileLuckExperience(FarmhandState);
        }
        else if (response.Kind is not ("Spin" or "SpinClaim")) return; // An older action snapshot must not overtake a newer one.
        if (response.Kind == "Channel") ShowState(FarmhandState, response.Tokens, true);
        else if (response.Kind == "Advanced")
        {
            string message = response.Message;
            if (!string.IsNullOrWhiteSpace(response.Clue))
                message += "^^Next clue:^" + response.Clue;
            Game1.drawObjectDialogue(message);
        }
        else if (response.Kind == "MazeProgress") Game1.drawObjectDialogue(response.Message);
        else if (response.Kind is "Progress" or "Ignored") Game1.addHUDMessage(new HUDMessage(response.Message, response.Error ? HUDMessage.error_type : HUDMessage.newQuest_type));
        // The slot menu takes only the reply to its own request ID. An error ends the wait so a
        // new spin can start.
        if (response.Kind == "Spin" && PendingMenu is not null && response.RequestId == PendingSpinId)
        {
            PendingMenu.AcceptSpinStarted(response.Message, response.RewardTier, response.Error, FarmhandTokens);
            if (response.Error) { PendingMenu = null; PendingSpinId = null; }
        }
        else if (response.Kind == "SpinClaim" && PendingMenu is not null && response.RequestId == PendingSpinId)
        {
            // The farmhand grants the reward before the menu is told. A failure there turns the
            // reply into an error with its own message.
            if (!Context.IsMainPlayer && !response.Error) ApplyFarmhandReward(response);
            PendingMenu.AcceptReward(response.Message, response.Error, FarmhandTokens);
            PendingMenu = null;
            PendingSpinId = null;
        }
    }

    /// <summary>
    /// Grants a farmhand's reward from the host's claim reply and acknowledges it. An invalid reply
    /// or a failed grant returns without an acknowledgement, so the host keeps the reservation.
    /// </summary>
    private void ApplyFarmhandReward(TreasureResponse response)
    {
        if (response.Reward is null
            || !TreasureEconomy.IsKnownReward(response.Reward)
            || string.IsNullOrWhiteSpace(response.ClaimId))
        {
            response.Error = true;
            response.Message = "The host returned an invalid reward; your reserved prize was preserved.";
            return;
        }

        string appliedClaim = Game1.player.modData.GetValueOrDefault(RewardReceiptKey);
        // The grant is skipped when the receipt already names this claim. A repeated reply then
        // only resends the acknowledgement.
        if (TreasureEconomy.NeedsLocalGrant(appliedClaim, response.ClaimId)
            && !TryGrantReward(Game1.player, response.Reward))
        {
            // Keep the host reservation. Emptying inventory and spinning again,
            // or the final acknowledgement, resumes delivery of the same sealed
            // prize rather than rolling or forfeiting it.
            response.Error = true;
            response.Message = "Make room in your backpack, then spin again to collect the reserved reward.";
            return;
        }
        // The receipt is written before the acknowledgement goes out, so a lost acknowledgement
        // and a repeated reply cannot grant twice.
        Game1.player.modData[RewardReceiptKey] = response.ClaimId;
        Screens.Value.HasPendingReward = false;

        // The acknowledgement carries the spin's request ID and the claim ID, both of which
        // ProcessSpinClaimAck must match.
        var acknowledgement = NewRequest(response.RequestId);
        acknowledgement.ClaimId = response.ClaimId;
        Helper.Multiplayer.SendMessage(acknowledgement, SpinClaimAckType,
            [Mod.ModManifest.UniqueID], [Game1.MasterPlayer.UniqueMultiplayerID]);
    }

    // Awards Luck XP for each completed step not yet awarded today. A local
    // receipt prevents repeated awards.
    private void ReconcileLuckExperience(TreasureHuntState state)
    {
        // Runs on each accepted snapshot. Without a state or a completed step, there is nothing to
        // award.
        if (state is null || state.Step <= 0 || Game1.player?.IsLocalPlayer != true) return;
        int rewarded = 0;
        if (Game1.player.modData.TryGetValue(LuckExperienceReceiptKey, out string receipt))
        {
            string[] parts = receipt.Split(':');
            // An unreadable receipt stops the award completely instead of counting from zero.
            if (parts.Length != 2 || !int.TryParse(parts[0], out int receiptDay) || !int.TryParse(parts[1], out int receiptStep))
            {
                Monitor.Log($"Couldn't read {Game1.player.Name}'s Treasure Trail Luck XP receipt; it was preserved to prevent a duplicate award.", LogLevel.Warn);
                return;
            }
            // A receipt from another day counts as zero steps. A receipt step above the current
            // step clamps down, so nothing is awarded.
            if (receiptDay == state.Day) rewarded = Math.Clamp(receiptStep, 0, state.Step);
        }
        // For example, receipt "12:1" with Day 12 and Step 3 awards 2 × HintLuckExperience, and
        // the receipt becomes "12:3".
        int missing = state.Step - rewarded;
        if (missing <= 0) return;
        Game1.player.gainExperience(StardewValley.Farmer.luckSkill, missing * TreasureEconomy.HintLuckExperience);
        Game1.player.modData[LuckExperienceReceiptKey] = $"{state.Day}:{state.Step}";
    }

    private void ShowState(TreasureHuntState state, int tokens, bool fromTelevision)
    {
        if (state.IsComplete) { Game1.drawObjectDialogue($"Fjord Treasure Trail^Tokens: {tokens}^There are no more clues today."); return; }
        // The current target ID is looked up directly, so the state must have a current target
        // whenever the hunt is incomplete.
        string locationTip = TreasureTrailPresentation.GetLocationTip(Targets[state.CurrentTargetId]);
        Game1.drawObjectDialogue((fromTelevision ? "Fjord Treasure Trail^Today's trail is yours alone." : "Fjord Treasure Trail") + "^" + FormatCurrentClue(state) + locationTip);
    }

    private TreasureHuntState GetOrCreateState(Farmer who)
    {
        TreasureHuntState state = ReadState(who);
        // Today's hunt is rebuilt when it is missing, uses another schema or day, has fewer than 2
        // or more than 5 targets, or names an unknown target.
        if (state is null || state.Schema != 2 || state.Day != Game1.Date.TotalDays
            || state.TargetIds.Count is < 2 or > 5
            || state.TargetIds.Any(id => !Targets.ContainsKey(id)))
        {
            // Only targets whose location, NPC or seeds resolve in the loaded world can be chosen.
            var availableCatalog = new TreasureCatalog
            {
                Version = Catalog.Version,
                Targets = Catalog.Targets.Where(IsTargetAvailable).ToList()
            };
            // Selection takes the game ID, player ID, day, season and clock, so each player can
            // get a different trail for the same day.
            IReadOnlyList<TreasureTarget> selected = TreasureEconomy.SelectTargets(
                availableCatalog, Game1.uniqueIDForThisGame, who.UniqueMultiplayerID, Game1.Date.TotalDays,
                Game1.Date.Season.ToString().ToLowerInvariant(), Game1.timeOfDay);
            // Fewer than two available targets throws instead of saving a short trail.
            if (selected.Count < 2)
                throw new InvalidOperationException("Fewer than two Fjord Treasure Trail targets are available on the active maps.");
            state = new TreasureHuntState { Day = Game1.Date.TotalDays, TargetIds = selected.Select(target => target.Id).ToList() };
            SaveState(who, state);
        }
        NormalizeCurrentTarget(who, state);
        return state;
    }

    private bool NormalizeCurrentTarget(Farmer who, TreasureHuntState state)
    {
        // Only a current Timed clue whose EndTime has passed is replaced. With EndTime 1300, the
        // clue stays at 1300 and is replaced at 1310.
        string currentTargetId = state?.CurrentTargetId;
        if (currentTargetId is null
            || !Targets.TryGetValue(currentTargetId, out TreasureTarget currentTarget)
            || currentTarget.Kind != "Timed"
            || Game1.timeOfDay <= currentTarget.EndTime)
            return false;

        var availableCatalog = new TreasureCatalog
        {
            Version = Catalog.Version,
            Targets = Catalog.Targets.Where(IsTargetAvailable).ToList()
        };

        // Replacement draws from the currently available targets. The log message states that step
        // count and earned progress stay the same.
        if (!TreasureEconomy.TryReplaceExpiredTimedTarget(
            state, availableCatalog, Game1.uniqueIDForThisGame, who.UniqueMultiplayerID,
            Game1.Date.Season.ToString().ToLowerInvariant(), Game1.timeOfDay))
            return false;

        SaveState(who, state);
        Monitor.Log(
            $"Replaced expired Treasure Trail clue {currentTargetId} with "
            + $"{state.CurrentTargetId} for {who.Name}; the hidden daily clue count and earned progress were preserved.",
            LogLevel.Info);
        return true;
    }

    private TreasureHuntState ReadState(Farmer who)
    {
        // Missing data, another schema, another day, or JSON that fails to parse all return null,
        // so callers treat the day as not started.
        if (!who.modData.TryGetValue(HuntKey, out string json)) return null;
        try
        {
            var state = JsonSerializer.Deserialize<TreasureHuntState>(json);
            return state?.Schema == 2
                && state.Day == Game1.Date.TotalDays
                ? state : null;
        }
        catch (JsonException exception) { Monitor.Log($"Resetting invalid treasure state for {who.Name}: {exception.Message}", LogLevel.Warn); return null; }
    }

    private void SaveState(Farmer who, TreasureHuntState state) => who.modData[HuntKey] = JsonSerializer.Serialize(state);
    private static int GetTokens(Farmer who) => ReadInt(who, TokenKey);
    /// <summary>
    /// Negative counts are stored as 0.
    /// </summary>
    private static void SetTokens(Farmer who, int count) => who.modData[TokenKey] = Math.Max(0, count).ToString();
    private static int ReadInt(Farmer who, string key) => who.modData.TryGetValue(key, out string raw) && int.TryParse(raw, out int value) ? Math.Max(0, value) : 0;

    private bool TryGetLocalCurrentTarget(out TreasureTarget target)
    {
        target = null;
        if (!Context.IsWorldReady) return false;
        // The host reads its own modData. A farmhand uses the last snapshot, which is null before
        // the first reply.
        TreasureHuntState state = Context.IsMainPlayer ? ReadState(Game1.player) : FarmhandState;
        string id = state?.CurrentTargetId;
        return id is not null && Targets.TryGetValue(id, out target);
    }

    private TreasureHuntState GetLocalState() => Context.IsMainPlayer ? ReadState(Game1.player) : FarmhandState;

    /// <summary>
    /// Inside a maze, the clue shown is the current step's text. Otherwise it is the target's clue
    /// for the current season, and an unknown ID gives an empty clue.
    /// </summary>
    private string FormatCurrentClue(TreasureHuntState state)
    {
        string id = state.CurrentTargetId;
        if (id is null || !Targets.TryGetValue(id, out TreasureTarget target)) return "";
        if (target.Kind == "Maze" && state.MazeStep >= 0 && state.MazeStep < target.MazeSteps.Count)
            return target.MazeSteps[state.MazeStep].Clue;
        return target.FormatClue(Game1.Date.Season.ToString().ToLowerInvariant());
    }

    private bool IsTargetAvailable(TreasureTarget target)
    {
        // "PlayerFarm" means the farm itself. Any other value is looked up by location name.
        var location = target.Location == "PlayerFarm" ? Game1.getFarm() : Game1.getLocationFromName(target.Location);
        return target.Kind switch
        {
            "Bush" => location is not null && HasUsableBushTrigger(target, location),
            "Open" or "Interior" or "Landmark" => location is not null && TryResolvePickup(target, location, out _),
            "Maze" => location is not null && TryResolvePickup(target, location, out _)
                && target.MazeSteps.Count is >= 2 and <= 5
                && target.MazeSteps.All(step => CanStandNearMazeStep(location, step)),
            "Npc" => Game1.getCharacterFromName(target.Npc) is not null,
            "Plant" => target.Seeds.Values.All(seed => StardewValley.ItemRegistry.GetData(seed.Id) is not null),
            "Timed" => location is not null && target.Action switch
            {
                "Water" => location is StardewValley.Farm,
                "FishCast" or "Sit" => HasPassableTileInBounds(target, location),
                "Bush" => HasUsableBushTrigger(target, location),
                "Enter" => LocationMatches(target, location) && location.warps.Count > 0,
                _ => false
            },
            _ => false
        };
    }

    /// <summary>
    /// "PlayerFarm" matches any Farm location. Other names match either the unique name or the base
    /// name, without regard to case.
    /// </summary>
    private static bool LocationMatches(TreasureTarget target, GameLocation location)
    {
        if (target.Location is "PlayerFarm") return location is StardewValley.Farm;
        return location.NameOrUniqueName.Equals(target.Location, StringComparison.OrdinalIgnoreCase)
            || location.Name.Equals(target.Location, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both ends of the window are inclusive, compared against the game clock value.
    /// </summary>
    private static bool InWindow(TreasureTarget target) => Game1.timeOfDay >= target.StartTime && Game1.timeOfDay <= target.EndTime;
    private static bool InBounds(TreasureTarget target, Vector2 tile)
    {
        return tile.X >= target.MinX && tile.X <= target.MaxX
            && tile.Y >= target.MinY && tile.Y <= target.MaxY;
    }
    /// <summary>
    /// Removes the "(O)" prefix wherever it appears, ignoring case, so a qualified ID such as
    /// "(O)123" matches the key "123" in the object data.
    /// </summary>
    private static string NormalizeId(string id) => id.Replace("(O)", "", StringComparison.OrdinalIgnoreCase);

    private static bool IsTargetBush(TreasureTarget target, GameLocation location, Vector2 grab)
    {
        // The grab tile must be within 2 tiles of the catalog tile, and a bush must sit exactly on
        // that tile.
        if (!LocationMatches(target, location) || Vector2.Distance(grab, new Vector2(target.X, target.Y)) > 2f) return false;
        return location.largeTerrainFeatures.OfType<StardewValley.TerrainFeatures.Bush>()
            .Any(bush => bush.Tile == new Vector2(target.X, target.Y));
    }

    // A bush target is usable only when the bush exists and some passable tile
    // lies within two tiles of it.
    private static bool HasUsableBushTrigger(TreasureTarget target, GameLocation location)
    {
        Vector2 bushTile = new(target.X, target.Y);
        // The 5 by 5 square around the bush is narrowed to tiles within distance 2, which leaves
        // 13 including the bush's own tile. At least one of them must be passable.
        return location.largeTerrainFeatures.OfType<StardewValley.TerrainFeatures.Bush>()
            .Any(bush => bush.Tile == bushTile)
            && Enumerable.Range(-2, 5).SelectMany(offsetY => Enumerable.Range(-2, 5)
                .Select(offsetX => bushTile + new Vector2(offsetX, offsetY)))
                .Any(tile => Vector2.Distance(tile, bushTile) <= 2f
                    && IsPassableTargetTile(location, tile));
    }

    private static bool HasPassableTileInBounds(TreasureTarget target, GameLocation location)
    {
        // Scans the target's bounds row by row. Empty bounds, where Min exceeds Max, find no tile.
        for (int y = target.MinY; y <= target.MaxY; y++)
            for (int x = target.MinX; x <= target.MaxX; x++)
                if (IsPassableTargetTile(location, new Vector2(x, y))) return true;
        return false;
    }

    private static bool IsPassableTargetTile(StardewValley.GameLocation location, Vector2 tile)
    {
        int x = (int)tile.X, y = (int)tile.Y;
        // A tile counts only if it is inside the map, has a Back tile, is passable, and is free of
        // objects, terrain features, large feature bounds and warps.
        if (x < 0 || y < 0 || x >= location.Map.Layers[0].LayerWidth || y >= location.Map.Layers[0].LayerHeight
            || location.Map.GetLayer("Back")?.Tiles[x, y] is null || !location.isTilePassable(tile)
            || location.Objects.ContainsKey(tile) || location.terrainFeatures.ContainsKey(tile)
            || location.largeTerrainFeatures.Any(feature => feature.getBoundingBox().Intersects(new Rectangle(x * 64, y * 64, 64, 64)))
            || location.warps.Any(warp => warp.X == x && warp.Y == y))
            return false;
        return true;
    }

    /// <summary>
    /// Finds the pickup tile the same way on every client and on the host, so the drawn marker,
    /// client trigger and host check agree.
    /// </summary>
    private static bool TryResolvePickup(TreasureTarget target, GameLocation location, out Vector2 tile)
    {
        // Search from the center outward by Manhattan ring.
        for (int manhattan = 0; manhattan <= target.Radius; manhattan++)
            for (int dy = -manhattan; dy <= manhattan; dy++)
                for (int dx = -manhattan; dx <= manhattan; dx++)
                {
                    // Within each Manhattan ring, offsets are visited top row first and left to
                    // right. With Radius 1 around (10,10), the order is (10,10), (10,9), (9,10),
                    // (11,10), (10,11).
                    if (Math.Abs(dx) + Math.Abs(dy) != manhattan) continue;
                    int x = target.X + dx, y = target.Y + dy;
                    var candidate = new Vector2(x, y);
                    // The first passable tile without Action or TouchAction properties wins. If
                    // none exists within Radius, the target is unavailable.
                    if (IsPassableTargetTile(location, candidate)
                        // Skip tiles with an action or touch action.
                        && string.IsNullOrWhiteSpace(location.doesTileHaveProperty(x, y, "Action", "Buildings"))
                        && string.IsNullOrWhiteSpace(location.doesTileHaveProperty(x, y, "TouchAction", "Back")))
                    { tile = candidate; return true; }
                }
        tile = Vector2.Zero;
        return false;
    }

    // A maze step is reachable when some passable tile lies within its trigger area.
    private static bool CanStandNearMazeStep(GameLocation location, TreasureMazeStep step)
    {
        // The loop covers the whole trigger square, so any passable tile in it makes the step
        // reachable.
        int radius = GetMazeStepTriggerRadius(step);
        for (int y = step.Y - radius; y <= step.Y + radius; y++)
            for (int x = step.X - radius; x <= step.X + radius; x++)
            {
                if (!IsWithinMazeStepTrigger(new Vector2(x, y), step)) continue;
                Vector2 tile = new(x, y);
                if (IsPassableTargetTile(location, tile))
                    return true;
            }
        return false;
    }

    /// <summary>
    /// A step radius of 0 or less is treated as 1, giving at least a 3 by 3 trigger.
    /// </summary>
    private static int GetMazeStepTriggerRadius(TreasureMazeStep step)
        => Math.Max(1, step.Radius);

    /// <summary>
    /// Uses the larger axis distance. Tile (12,7) against step (10,8) with radius 2 gives max(2,1)
    /// = 2, which is inside.
    /// </summary>
    private static bool IsWithinMazeStepTrigger(Vector2 tile, TreasureMazeStep step)
        => Math.Max(Math.Abs(tile.X - step.X), Math.Abs(tile.Y - step.Y))
            <= GetMazeStepTriggerRadius(step);

    /// <summary>
    /// Produces the text in TargetTriggerFailures. Only maze targets get a detailed reason; other
    /// kinds get a general message.
    /// </summary>
    private string DescribeTargetAvailabilityFailure(TreasureTarget target)
    {
        var location = target.Location == "PlayerFarm" ? Game1.getFarm() : Game1.getLocationFromName(target.Location);
        if (location is null) return $"location '{target.Location}' was not loaded";
        // Non-maze targets report only their kind, because the location has already been found.
        if (target.Kind != "Maze") return $"{target.Kind} trigger could not be resolved";
        if (!TryResolvePickup(target, location, out _))
            return $"starting note near ({target.X},{target.Y}) has no reachable pickup tile within radius {target.Radius}";
        if (target.MazeSteps.Count is < 2 or > 5)
            return $"maze has {target.MazeSteps.Count} steps; expected 2-5";
        for (int i = 0; i < target.MazeSteps.Count; i++)
        {
            TreasureMazeStep step = target.MazeSteps[i];
            if (!CanStandNearMazeStep(location, step))
                return $"step {i + 1} at ({step.X},{step.Y}) has no reachable tile within effective radius {GetMazeStepTriggerRadius(step)}";
        }
        return "trigger could not be resolved";
    }

    /// <summary>
    /// Combines catalog, economy, patch and world checks into string results. Many world checks
    /// pass when no world is loaded, but the overall State needs a loaded world.
    /// </summary>
    internal IDictionary<string, string> GetValidationStatus()
    {
        IReadOnlyList<string> catalogErrors = TreasureCatalogValidator.Validate(Catalog);
        var unrunnable = new List<string>();
        var unresolved = new List<string>();
        var triggerFailures = new List<string>();
        var processingFailures = new List<string>();
        foreach (TreasureTarget target in Catalog.Targets)
            if (!TreasureEconomy.ValidateTargetExecution(target, out string processingError))
                processingFailures.Add($"{target.Id}: {processingError}");

        if (Context.IsWorldReady)
            foreach (TreasureTarget target in Catalog.Targets)
            {
                var location = target.Location == "PlayerFarm" ? Game1.getFarm() : Game1.getLocationFromName(target.Location);
                // A target is runnable when what it needs exists: the named NPC, the farm and
                // known seeds, or its location. This is looser than IsTargetAvailable.
                bool executable = target.Kind switch
                {
                    "Npc" => Game1.getCharacterFromName(target.Npc) is not null,
                    "Plant" => Game1.getFarm() is not null
                        && target.Seeds.Values.All(seed => StardewValley.ItemRegistry.GetData(seed.Id) is not null),
                    _ => location is not null
                };
                if (!executable) unrunnable.Add(target.Id);
                if (!IsTargetAvailable(target))
                {
                    unresolved.Add(target.Id);
                    triggerFailures.Add($"{target.Id}: {DescribeTargetAvailabilityFailure(target)}");
                }
            }

        string[] seasons = ["spring", "summer", "fall", "winter"];
        // Checks a fixed expected reward count, tier weights that add up to the roll scale, and a
        // non-empty pool for each tier in each season.
        bool rewardPoolsExpanded = TreasureEconomy.GetAllRewards().Count == 71
            && Enum.GetValues<TreasureRewardTier>().Sum(TreasureEconomy.GetTierWeight) == TreasureEconomy.TierRollScale
            && Enum.GetValues<TreasureRewardTier>().All(tier => seasons.All(season =>
                TreasureEconomy.GetRewardPool(tier, season).Count > 0));
        // Each reward's value must fall inside its tier's range. This check depends on the pool
        // check above passing.
        bool economyTiersValid = rewardPoolsExpanded && TreasureEconomy.GetAllRewards().All(reward =>
        {
            (int min, int max) = TreasureEconomy.GetTierValueRange(reward.Tier);
            return reward.Value >= min && reward.Value <= max;
        });
        bool itemsResolved = !Context.IsWorldReady || TreasureEconomy.GetAllRewards().All(reward =>
            string.IsNullOrWhiteSpace(reward.ItemId) || StardewValley.ItemRegistry.GetData(reward.ItemId) is not null);
        Dictionary<string, StardewValley.GameData.Objects.ObjectData> objectData = Context.IsWorldReady
            ? StardewValley.DataLoader.Objects(Game1.content)
            : new Dictionary<string, StardewValley.GameData.Objects.ObjectData>();
        // A gold reward's value must equal its gold. An item reward's value must equal the
        // object's base price times its count.
        bool rewardPricesMatch = !Context.IsWorldReady || TreasureEconomy.GetAllRewards().All(reward =>
            reward.Gold > 0 ? reward.Value == reward.Gold
                : objectData.TryGetValue(NormalizeId(reward.ItemId), out var itemData)
                    && itemData.Price * reward.Count == reward.Value);
        bool pendingRewardsValid = !Context.IsWorldReady || Game1.getAllFarmers().All(HasValidPendingReward);
        bool catchUpPolicyValid = TreasureEconomy.GetCatchUpTokenGrant(0) == 2
            && TreasureEconomy.GetCatchUpTokenGrant(9) == 20;
        // Spot-checks the pity floor at 10 and 11 dry reels. Each tier from Exceptional up must
        // show one repeated reel symbol.
        bool pityPolicyValid = TreasureEconomy.GetMinimumTierForDrySpins(10) == TreasureRewardTier.Common
            && TreasureEconomy.GetMinimumTierForDrySpins(11) == TreasureRewardTier.Exceptional
            && Enum.GetValues<TreasureRewardTier>().Where(tier => tier >= TreasureRewardTier.Exceptional)
                .All(tier => TreasureEconomy.GetResultReelSymbols(tier).Distinct(StringComparer.Ordinal).Count() == 1);
        bool catchUpMarkersPresent = !Context.IsWorldReady || !Context.IsMainPlayer
            || Game1.getAllFarmers().Where(IsEligibleFarmer)
                .All(farmer => farmer.modData.ContainsKey(CatchUpTokenMarkerKey));
        string patchOwner = Mod.ModManifest.UniqueID;
        // Each menu patch must have a postfix or prefix owned by this mod's ID, so a patch from
        // another mod does not count.
        bool menuTabPatchesInstalled =
            Harmony.GetPatchInfo(AccessTools.Constructor(typeof(StardewValley.Menus.GameMenu), new[] { typeof(bool) }))
                ?.Postfixes.Any(patch => patch.owner == patchOwner) == true
            && Harmony.GetPatchInfo(AccessTools.Method(typeof(StardewValley.Menus.GameMenu), nameof(StardewValley.Menus.GameMenu.getTabNumberFromName)))
                ?.Postfixes.Any(patch => patch.owner == patchOwner) == true
            && Harmony.GetPatchInfo(AccessTools.Method(typeof(StardewValley.Menus.GameMenu), nameof(StardewValley.Menus.GameMenu.receiveGamePadButton), new[] { typeof(Buttons) }))
                ?.Prefixes.Any(patch => patch.owner == patchOwner) == true;
        bool machineRegistered = !Context.IsWorldReady || Game1.bigCraftableData.ContainsKey(MachineId);
        // Every farmer, offline ones included, must have an owned machine in their home.
        bool machinesPresent = !Context.IsWorldReady || Game1.getAllFarmers().All(farmer =>
        {
            var home = Utility.getHomeOfFarmer(farmer);
            return home is not null && home.Objects.Pairs.Any(pair => pair.Value.QualifiedItemId == MachineQualifiedId
                && pair.Value.modData.GetValueOrDefault(MachineOwnerKey) == farmer.UniqueMultiplayerID.ToString());
        });
        bool state = Context.IsWorldReady && catalogErrors.Count == 0 && unrunnable.Count == 0 && unresolved.Count == 0 && processingFailures.Count == 0
            && economyTiersValid && itemsResolved && rewardPricesMatch && pendingRewardsValid
            && catchUpPolicyValid && catchUpMarkersPresent && pityPolicyValid
            && menuTabPatchesInstalled && machineRegistered && machinesPresent;
        // UnresolvedTargets and UntriggerableTargets carry the same list.
        return new Dictionary<string, string>
        {
            ["State"] = state ? "PASSED" : "FAILED",
            ["CatalogCount"] = Catalog.Targets.Count.ToString(),
            ["CatalogErrors"] = string.Join(" | ", catalogErrors),
            ["UnrunnableTargets"] = string.Join(",", unrunnable),
            ["RunnableTargetCount"] = (Context.IsWorldReady
                ? Catalog.Targets.Count - unrunnable.Count : 0).ToString(),
            ["All270TargetsRunnable"] = (Context.IsWorldReady
                && unrunnable.Count == 0).ToString(),
            ["UnresolvedTargets"] = string.Join(",", unresolved),
            ["UntriggerableTargets"] = string.Join(",", unresolved),
            ["TargetTriggerFailures"] = string.Join(" | ", triggerFailures),
            ["All270TargetsResolved"] = (Context.IsWorldReady
                && unresolved.Count == 0).ToString(),
            ["TriggerableTargetCount"] = (Context.IsWorldReady
                ? Catalog.Targets.Count - unresolved.Count : 0).ToString(),
            ["All270TargetsTriggerable"] = (Context.IsWorldReady
                && unresolved.Count == 0).ToString(),
            ["ProcessedTargetCount"] = (Catalog.Targets.Count - processingFailures.Count).ToString(),
            ["All270TargetsProcessed"] = (processingFailures.Count == 0).ToString(),
            ["TargetProcessingFailures"] = string.Join(" | ", processingFailures),
            ["EconomyPriceTiers"] = economyTiersValid.ToString(),
            ["RewardPoolCount"] = TreasureEconomy.GetAllRewards().Count.ToString(),
            ["RewardItemsResolved"] = itemsResolved.ToString(),
            ["RewardPricesMatchGameData"] = rewardPricesMatch.ToString(),
            ["PendingRewardsValid"] = pendingRewardsValid.ToString(),
            ["CatchUpTokenPolicy"] = catchUpPolicyValid.ToString(),
            ["CatchUpTokenMarkers"] = catchUpMarkersPresent.ToString(),
            ["TreasurePityPolicy"] = pityPolicyValid.ToString(),
            ["FarmhandRewardDelivery"] = "LocalAckReceipt",
            ["TreasureClueTabPatches"] = menuTabPatchesInstalled.ToString(),
            ["TreasureMachineData"] = machineRegistered.ToString(),
            ["AllFarmhousesHaveTreasureMachine"] = machinesPresent.ToString()
        };
    }

    private static bool HasValidPendingReward(Farmer farmer)
    {
        // No reservation counts as valid. Unreadable JSON or an unknown reward does not.
        if (!farmer.modData.TryGetValue(PendingRewardKey, out string json)) return true;
        try
        {
            TreasureSpinReservation reservation = JsonSerializer.Deserialize<TreasureSpinReservation>(json);
            return reservation is not null && TreasureEconomy.IsKnownReward(reservation.Reward);
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Per-screen client data: the host snapshot, request channel, sitting timer, pending flag, and
    /// the slot menu waiting for a spin with its ID.
    /// </summary>
    private sealed class LocalState
    {
        internal TreasureHuntState Hunt;
        internal int Tokens;
        /// <summary>
        /// The channel is created along with its LocalState, so ResetLocalState also replaces the
        /// channel that stamps requests.
        /// </summary>
        internal readonly TreasureRequestChannel Channel = new();
        /// <summary>
        /// 0 means no sitting timer is running. Otherwise it holds the clock time when sitting was
        /// first seen.
        /// </summary>
        internal int SittingSince;
        internal bool HasPendingReward;
        internal TreasureSlotMenu Menu;
        internal string SpinId;
    }

    // Game menu page that shows today's clue and the token balance.
    private sealed class TreasureTrailPage(TreasureHuntManager manager, int x, int y, int width, int height)
        : StardewValley.Menus.IClickableMenu(x, y, width, height)
    {
        public override void draw(SpriteBatch batch)
        {
            // The page reads the same source as TryGetLocalCurrentTarget: live modData on the
            // host, the last snapshot on a farmhand.
            TreasureHuntState state = Context.IsMainPlayer ? manager.ReadState(Game1.player) : manager.FarmhandState;
            string heading, body, locationTip = "";
            if (state is null)
            {
                heading = "TODAY'S HUNT HASN'T STARTED";
                body = "Watch the Fjord Treasure Trail channel on a television to begin today's hunt.";
            }
            else if (state.IsComplete)
            {
                heading = "TRAIL COMPLETE";
                body = "There are no more clues today.";
            }
            else
            {
                // For an incomplete hunt, the heading shows the step number and the body shows the
                // current clue, with dialogue breaks turned into newlines.
                heading = TreasureTrailPresentation.FormatClueNumber(state.Step);
                TreasureTarget target = manager.Targets[state.CurrentTargetId];
                body = manager.FormatCurrentClue(state).Replace('^', '\n');
                locationTip = TreasureTrailPresentation.GetLocationTip(target).TrimStart('^');
            }
            int left = xPositionOnScreen + 64, top = yPositionOnScreen + 96;
            int wrapWidth = width - 128;
            DrawBold(batch, Game1.dialogueFont, "FJORD TREASURE TRAIL", new Vector2(left, top), new Color(94, 54, 28));
            batch.DrawString(Game1.smallFont, heading, new Vector2(left, top + 54), new Color(46, 105, 92));
            string wrappedBody = Game1.parseText(body, Game1.dialogueFont, wrapWidth);
            DrawBold(batch, Game1.dialogueFont, wrappedBody,
                new Vector2(left, top + 106), Game1.textColor);
            if (!string.IsNullOrWhiteSpace(locationTip))
            {
                // The tip is placed 16 pixels below the wrapped body, measured in the same font.
                float tipTop = top + 122 + Game1.dialogueFont.MeasureString(wrappedBody).Y;
                batch.DrawString(Game1.smallFont, Game1.parseText(locationTip, Game1.smallFont, wrapWidth),
                    new Vector2(left, tipTop),
                    new Color(94, 54, 28));
            }
            string tokens = $"Treasure tokens: {manager.GetVisibleTokenCount()}";
            // The token line sits 48 pixels above the page bottom, offset by its own height.
            DrawBold(batch, Game1.dialogueFont, tokens,
                new Vector2(left, yPositionOnScreen + height - 48 - Game1.dialogueFont.MeasureString(tokens).Y),
                new Color(46, 105, 92));
        }

        // Draws the text twice, two pixels apart horizontally, for a bold look.
        private static void DrawBold(SpriteBatch batch, SpriteFont font, string text, Vector2 position, Color color)
        {
            batch.DrawString(font, text, position + new Vector2(2, 0), color);
            batch.DrawString(font, text, position, color);
        }
    }

    private sealed class TreasureValidationApi(TreasureHuntManager manager)
    {
        public IDictionary<string, string> GetValidationStatus() => manager.GetValidationStatus();

        /// <summary>
        /// Passes only when the combined State is "PASSED", which also needs a loaded world.
        /// </summary>
        public bool ValidateAllClues()
            => manager.GetValidationStatus().TryGetValue("State", out string state) && state == "PASSED";
    }

    /// <summary>
    /// Message body a farmhand sends. Unused fields keep empty defaults. X and Y are tile
    /// coordinates, and ItemId holds a seed ID, an NPC name or a maze step index, depending on the
    /// action.
    /// </summary>
    private sealed class TreasureRequest
    {
        public string SaveId { get; set; } = "";
        public string Session { get; set; } = "";
        public long Sequence { get; set; }
        public int Day { get; set; }
        public string RequestId { get; set; } = "";
        public string TargetId { get; set; } = "";
        public string Action { get; set; } = "";
        public string Location { get; set; } = "";
        public string ItemId { get; set; } = "";
        public string ClaimId { get; set; } = "";
        public int X { get; set; }
        public int Y { get; set; }
    }

    /// <summary>
    /// Reply the host sends. StateJson carries the full hunt state, while Reward and ClaimId are
    /// filled only in a farmhand's claim reply.
    /// </summary>
    private sealed class TreasureResponse
    {
        public string SaveId { get; set; } = "";
        public string Session { get; set; } = "";
        public string Kind { get; set; } = "";
        public string RequestId { get; set; } = "";
        public string StateJson { get; set; } = "";
        public string Message { get; set; } = "";
        public string Clue { get; set; } = "";
        public string RewardTier { get; set; } = "";
        public long Sequence { get; set; }
        public long Revision { get; set; }
        public long PlayerId { get; set; }
        public int Tokens { get; set; }
        public int Day { get; set; }
        public bool HasPendingReward { get; set; }
        public bool Error { get; set; }
        public string ClaimId { get; set; } = "";
        public TreasureReward Reward { get; set; }
    }
}
