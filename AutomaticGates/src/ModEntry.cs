/*
 * Runs as a SMAPI mod that, on the host, opens fence gates when a farmer stands next to them and
 * closes them again once nobody is near, optionally after a configurable delay. Loading a save
 * resets per-session state and subscribes the tick, warp, object-change, input and render
 * handlers, and returning to title unsubscribes them. Every fifth update tick AutoGateMechanic
 * opens gates beside online farmers and schedules closes for unattended ones, then
 * ProcessPendingCloses closes the due ones, with CloseGate rechecking occupancy first.
 * GateInformation holds per-gate state keyed by GateKey, gateIndex mirrors those keys as parsed
 * tiles, and pendingCloses holds scheduled closes whose Delayed flag is kept in step. Tiles in the
 * host's ignored-gate config are skipped, and overlay keys edit that list and the delay, writing
 * the config.
 */
using AutomaticGates.Framework.Common;
using AutomaticGates.Framework;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Stardew.Velrifen.AutomaticGates.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Stardew.Velrifen.AutomaticGates
{
    /// <summary>
    /// Only the host runs the gate logic: every handler that changes gates or config checks
    /// Context.IsMainPlayer first.
    /// </summary>
    public class ModEntry : Mod
    {
        /// <summary>
        /// Identifies one tracked gate tile: Key is the GateKey string, and LocationName plus Tile
        /// locate the object again through Game1.getLocationFromName.
        /// </summary>
        private sealed record GateEntry(string Key, string LocationName, Vector2 Tile);

        /// <summary>
        /// Captures the gate object, acting farmer and location when the close is scheduled, so
        /// CloseGate can later verify the same Fence instance still sits on the tile.
        /// </summary>
        private sealed record PendingClose(
            GateEntry Entry,
            Fence Gate,
            Farmer Farmer,
            GameLocation Location,
            double DueMilliseconds);

        /// <summary>
        /// Loaded once in Entry and rewritten by Helper.WriteConfig whenever the overlay keys
        /// change the delay or ignored tiles.
        /// </summary>
        private ModConfig config;
        /// <summary>
        /// Keyed by the same string as GateInformation, using ordinal comparison so "3,4|Farm" and
        /// "3,4|farm" stay distinct entries.
        /// </summary>
        private readonly Dictionary<string, GateEntry> gateIndex = new(StringComparer.Ordinal);
        /// <summary>
        /// At most one scheduled close per gate key; an entry here should go with Delayed set to
        /// true on the matching GateInformation value.
        /// </summary>
        private readonly Dictionary<string, PendingClose> pendingCloses = new(StringComparer.Ordinal);
        /// <summary>
        /// Toggled by the ToggleOverlay key; both render handlers and the non-toggle hotkeys only
        /// act while it is true.
        /// </summary>
        private bool ShowOverlay;
        /// <summary>
        /// Selects the host's entry in config.IgnoredGates, so every ignored-tile lookup needs it
        /// set first, as SaveEvents_AfterLoad and ValidateAutomaticGate do.
        /// </summary>
        private long MasterPlayerUniqueID;

        /// <summary>
        /// Per-gate runtime state keyed by GateKey; null until a save is loaded, which is why the
        /// tick and key-change handlers check it before touching gates.
        /// </summary>
        public SerializableDictionary<string, ActiveGatesValue> GateInformation;

        /// <summary>
        /// Only the load and title events are registered here; the world, input and render handlers
        /// are added once a save has loaded.
        /// </summary>
        public override void Entry(IModHelper Helper)
        {
            //Read config from local files
            config = Helper.ReadConfig<ModConfig>();

            Helper.Events.GameLoop.ReturnedToTitle += SaveEvents_AfterReturnToTitle;
            Helper.Events.GameLoop.SaveLoaded += SaveEvents_AfterLoad;
        }

        /// <summary>
        /// Hands other mods an API object that wraps this instance, giving them access to
        /// ValidateAutomaticGate.
        /// </summary>
        public override object GetApi()
        {
            return new AutomaticGatesValidationApi(this);
        }

        /// <summary>Temporarily executes the discovery and command path without UI or input dependencies.</summary>
        internal bool ValidateAutomaticGate()
        {
            GameLocation location = Game1.currentLocation;
            // The gate tile is the first free spot found by the scan, and the farmer's parking
            // tile is a second free spot at least five tiles away, so placing the farmer there
            // leaves the gate area empty.
            Vector2 gateTile = FindValidationTile(location, Game1.player.Tile, false);
            Vector2 availableFarmerTile = FindValidationTile(location, gateTile, true);
            // Builds a gate with a fence post above and below it, so the gate sits between two
            // posts as an in-game gate would.
            Fence gate = new(gateTile, "322", true);
            Vector2 upperPost = gateTile + new Vector2(0f, -1f);
            Vector2 lowerPost = gateTile + new Vector2(0f, 1f);
            Fence upperFence = new(upperPost, "322", false);
            Fence lowerFence = new(lowerPost, "322", false);

            // The fixture objects are written straight into the location; the finally block
            // removes all three tiles again whatever the result.
            location.objects[upperPost] = upperFence;
            location.objects[gateTile] = gate;
            location.objects[lowerPost] = lowerFence;
            // Sets up the same state SaveEvents_AfterLoad would, so the check also works before
            // any gate has been registered.
            GateInformation ??= new SerializableDictionary<string, ActiveGatesValue>();

            MasterPlayerUniqueID = Game1.MasterPlayer.UniqueMultiplayerID;
            config.IgnoredGates ??= new Dictionary<long, IgnoredTiles>();
            if (!config.IgnoredGates.ContainsKey(MasterPlayerUniqueID))
            {
                config.IgnoredGates[MasterPlayerUniqueID] = AddEmptyLocationList();
            }

            // Makes sure the host's ignored-tile map has a list for this location, so later
            // HasLocation and IgnoredGatesHandlers lookups find a key.
            AddCurrentLocation(location.NameOrUniqueName);
            string gateKey = GateKey(location, gateTile);
            if (!GateInformation.ContainsKey(gateKey))
            {
                UpdateGateList(gateKey);
            }
            // Rebuilds the index from GateInformation so the fixture's key is present in gateIndex
            // for the CloseGate call below.
            RebuildGateIndex();

            // Saves the farmer's position and the configured delay so the finally block can
            // restore them after the steps move the farmer and change the delay.
            Vector2 originalFarmerPosition = Game1.player.Position;
            int originalGateDelay = config.GateDelay;
            try
            {
                // Step one: with no delay, standing on the tile left of the gate should make
                // AutoGateMechanic open it.
                config.GateDelay = 0;
                Game1.player.Position = (gateTile + new Vector2(-1f, 0f)) * Game1.tileSize;
                AutoGateMechanic();
                bool opensInitially = gate.isPassable() || gate.gatePosition.Value == 88;

                // Step two: a 1000 ms delay with the farmer parked far away should leave a pending
                // close rather than an immediate one.
                config.GateDelay = 1000;
                Game1.player.Position = availableFarmerTile * Game1.tileSize;
                AutoGateMechanic();
                bool closeIsScheduled = pendingCloses.ContainsKey(gateKey);

                // Step three: returning beside the gate should make AutoGateMechanic cancel the
                // pending close, because the gate area is occupied again.
                Game1.player.Position = (gateTile + new Vector2(-1f, 0f)) * Game1.tileSize;
                AutoGateMechanic();
                bool remainsOpenDuringApproach = !pendingCloses.ContainsKey(gateKey);
                // Calls CloseGate directly with the entry that RebuildGateIndex put in gateIndex
                // for the fixture's key.
                CloseGate(gateIndex[gateKey], gate, Game1.player, location);

                bool closesFinally = gate.isPassable();
                config.GateDelay = 0;
                Game1.player.Position = availableFarmerTile * Game1.tileSize;
                AutoGateMechanic();
                bool reopensWhenClear = !gate.isPassable();

                // Passes only when every step produced its expected state.
                return opensInitially
                    && closeIsScheduled
                    && remainsOpenDuringApproach
                    && closesFinally
                    && reopensWhenClear;
            }
            finally
            {
                // Restores the delay and position and removes the fixture tiles and every record
                // of the gate key, even when a step throws, so the location and the mod's
                // dictionaries are left without the fixture.
                config.GateDelay = originalGateDelay;
                Game1.player.Position = originalFarmerPosition;
                location.objects.Remove(upperPost);
                location.objects.Remove(gateTile);
                location.objects.Remove(lowerPost);
                GateInformation.Remove(gateKey);
                gateIndex.Remove(gateKey);
                pendingCloses.Remove(gateKey);
            }
        }

        /// <summary>
        /// Scans row by row from (2,2), staying two tiles clear of the map edge, and returns the
        /// first tile whose footprint is free. The footprint is the tile, its left neighbour where
        /// the farmer is placed, and the tiles above and below where the posts go.
        /// </summary>
        private static Vector2 FindValidationTile(GameLocation location, Vector2 origin, bool requireDistance)
        {
            // Bounds come from the first map layer's size in tiles.
            int width = location.Map.Layers[0].LayerWidth;
            int height = location.Map.Layers[0].LayerHeight;
            for (int y = 2; y < height - 2; y++)
            {
                for (int x = 2; x < width - 2; x++)
                {
                    Vector2 tile = new(x, y);
                    // Squared distance below 25 means closer than five tiles; e.g. origin (10,10)
                    // rejects (13,13), which is at 18, but accepts (15,10), which is at 25.
                    if (requireDistance && Vector2.DistanceSquared(tile, origin) < 25f)
                        continue;

                    Vector2[] footprint = new Vector2[]
                    {
                        tile,
                        tile + new Vector2(-1f, 0f),
                        tile + new Vector2(0f, -1f),
                        tile + new Vector2(0f, 1f),
                    };
                    // On a Farm, any footprint tile covered by a building rules the candidate out.
                    if (location is Farm farm && farm.buildings.Any(building =>
                        footprint.Any(point => building.occupiesTile((int)point.X, (int)point.Y))))
                    {
                        continue;
                    }

                    // A tile is also rejected if it holds an object or terrain feature or has no
                    // Back-layer tile; if the map has no Back layer, the lookup is null for every
                    // tile and the scan ends in the exception below.
                    if (footprint.Any(point => location.objects.ContainsKey(point)
                            || location.terrainFeatures.ContainsKey(point))
                        || footprint.Any(point => location.Map.GetLayer("Back")?.Tiles[(int)point.X, (int)point.Y] is null))
                    {
                        continue;
                    }
                    return tile;
                }
            }

            // Reached only when every candidate in the scanned area was rejected.
            throw new InvalidOperationException("No open location was available for the automatic gate fixture.");
        }

        /// <summary>
        /// This will store variables on the savegame compared to the used config file in the root folder.
        /// </summary>
        private void SaveEvents_AfterLoad(object sender = null, EventArgs e = null)
        {
            // Farmhands get no handlers or state; all gate work happens on the host.
            if (!Context.IsMainPlayer)
            {
                return;
            }

            // Scheduled closes refer to objects from the previous session, so they are discarded
            // before anything is rebuilt.
            pendingCloses.Clear();

            //Get Master Player ID for hosting purposes
            MasterPlayerUniqueID = Game1.MasterPlayer.UniqueMultiplayerID;

            //Playerslist for automatic gates to know which players are using an automatic gate (store in savegame only)
            GateInformation = new SerializableDictionary<string, ActiveGatesValue>();
            //Empty List for default location config
            IgnoredTiles CurrentDict = AddEmptyLocationList();
            //Check if ignored gates are initialized
            config.IgnoredGates ??= new Dictionary<long, IgnoredTiles>() { { MasterPlayerUniqueID, CurrentDict } };
            // The ??= above only covers a missing dictionary; this adds the host's entry when the
            // dictionary exists but lacks this player.
            if (!config.IgnoredGates.ContainsKey(MasterPlayerUniqueID))
            {
                config.IgnoredGates.Add(MasterPlayerUniqueID, CurrentDict);
            }

            KeyChangeEvents(null, null);
            // GateInformation was just replaced with an empty dictionary, so this rebuild leaves
            // gateIndex and pendingCloses empty.
            RebuildGateIndex();

            //Remove Eventhandlers to avoid duplicate registrations
            Helper.Events.Player.Warped -= EnteredNewLocation;
            Helper.Events.World.ObjectListChanged -= GateKeysChanged;
            Helper.Events.GameLoop.UpdateTicked -= CheckEveryXtimesPerSecond;
            Helper.Events.Input.ButtonsChanged -= OnButtonsChanged;
            Helper.Events.Display.RenderedWorld -= OnRenderedWorld;
            Helper.Events.Display.Rendered -= OnRendered;

            //Create an event handler when entering a new location
            Helper.Events.Player.Warped += EnteredNewLocation;

            // Keeps GateInformation in step with fences placed or removed anywhere in the world.
            Helper.Events.World.ObjectListChanged += GateKeysChanged;

            //Add event handler for each X times per second
            Helper.Events.GameLoop.UpdateTicked += CheckEveryXtimesPerSecond;

            //Get Keys to show Configlist
            Helper.Events.Input.ButtonsChanged += OnButtonsChanged;

            //Draw some information on top of your X mouse cursor
            Helper.Events.Display.RenderedWorld += OnRenderedWorld;

            //Render overlay on top screen of GPU hardware
            Helper.Events.Display.Rendered += OnRendered;
        }
        /// <summary>
        /// Unsubscribes the world, input and render handlers and empties all per-session state, so
        /// nothing runs against a world that is no longer loaded.
        /// </summary>
        private void SaveEvents_AfterReturnToTitle(object sender, ReturnedToTitleEventArgs e)
        {
            if (Context.IsMainPlayer == true)
            {
                //Remove all register events when returning to title
                Helper.Events.Player.Warped -= EnteredNewLocation;
                Helper.Events.World.ObjectListChanged -= GateKeysChanged;
                Helper.Events.GameLoop.UpdateTicked -= CheckEveryXtimesPerSecond;
                Helper.Events.Input.ButtonsChanged -= OnButtonsChanged;
                Helper.Events.Display.RenderedWorld -= OnRenderedWorld;
                Helper.Events.Display.Rendered -= OnRendered;

                // Replaced with an empty dictionary rather than null, so any handler still running
                // finds no gates instead of failing.
                GateInformation = new SerializableDictionary<string, ActiveGatesValue>();
                gateIndex.Clear();
                pendingCloses.Clear();
                ShowOverlay = false;
            }
        }

        /// <summary>
        /// On warp, every Fence in the new location is registered, then the index is rebuilt from
        /// GateInformation.
        /// </summary>
        private void EnteredNewLocation(object sender, WarpedEventArgs e)
        {
            KeyChangeEvents(null, e);
            RebuildGateIndex();
        }
        /// <summary>
        /// Object changes add or drop GateInformation entries, and the rebuild then drops pending
        /// closes for keys that no longer exist.
        /// </summary>
        private void GateKeysChanged(object sender, ObjectListChangedEventArgs e)
        {
            KeyChangeEvents(e);
            RebuildGateIndex();
        }

        /// <summary>
        /// The data scroll is drawn on the Rendered event, after the world, and only while no menu
        /// or cutscene is showing.
        /// </summary>
        private void OnRendered(object sender, RenderedEventArgs e)
        {
            // DRAW Debug Location information
            if (!config.HideOverlayScroll && ShowOverlay == true && Context.IsWorldReady
                && Game1.activeClickableMenu == null && Game1.CurrentEvent == null)
                DrawOverlay();
        }
        /// <summary>
        /// Tile highlights are drawn on RenderedWorld so they appear over the map before the UI is
        /// drawn.
        /// </summary>
        private void OnRenderedWorld(object sender, RenderedWorldEventArgs e)
        {
            // DRAW Really color the tiles that the mod ignores
            if (ShowOverlay == true && Context.IsWorldReady
                && Game1.activeClickableMenu == null && Game1.CurrentEvent == null)
                RenderHighlight();
        }
        /// <summary>
        /// Only the host, with the player free to act, can use these keys; the toggle is checked
        /// first, so the same event can switch the overlay on and then run another key.
        /// </summary>
        private void OnButtonsChanged(object sender, ButtonsChangedEventArgs e)
        {
            if (Context.IsPlayerFree && Context.IsMainPlayer)
            {
                //Toggle Overlay on/off
                if (config.ToggleOverlay.JustPressed())
                    ShowOverlay = !ShowOverlay;

                // Each handled key returns immediately, so at most one of the following actions
                // runs per event, in the order listed.
                if (ShowOverlay)
                {
                    //Toggle overlay scroll on/off
                    if (config.HideOverlayScrollKey.JustPressed())
                    {
                        config.HideOverlayScroll = !config.HideOverlayScroll;
                        Helper.WriteConfig(config);
                        return;
                    }

                    if (config.AddIgnore.JustPressed())
                    {
                        // Suppressing the keybind keeps the game from also acting on the same
                        // press.
                        Helper.Input.SuppressActiveKeybinds(config.AddIgnore);
                        IgnoredGatesHandlers(e.Cursor.Tile);
                        return;
                    }

                    if (config.RemoveIgnore.JustPressed())
                    {
                        Helper.Input.SuppressActiveKeybinds(config.RemoveIgnore);
                        IgnoredGatesHandlers(e.Cursor.Tile, true);
                        return;
                    }

                    //Increase Delay Timing by X milliseconds
                    if (config.IncreaseDelay.JustPressed())
                    {
                        Helper.Input.SuppressActiveKeybinds(config.IncreaseDelay);
                        config.GateDelay += config.DelayIncrement;
                        Helper.WriteConfig(config);
                        return;
                    }

                    //Decrease Delay Timing by X milliseconds
                    if (config.DecreaseDelay.JustPressed())
                    {
                        Helper.Input.SuppressActiveKeybinds(config.DecreaseDelay);

                        // Subtraction only happens when the delay covers a whole increment, which
                        // keeps it from dropping below zero; e.g. delay 250 with increment 500
                        // stays at 250 and the config is not rewritten.
                        if (config.GateDelay >= config.DelayIncrement)
                        {
                            config.GateDelay -= config.DelayIncrement;
                            Helper.WriteConfig(config);
                        }
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// UpdateTicked fires about sixty times a second in SMAPI, so checking every fifth tick
        /// runs the gate logic roughly twelve times a second.
        /// </summary>
        private void CheckEveryXtimesPerSecond(object sender, UpdateTickedEventArgs e)
        {
            try
            {
                // Opening and scheduling run before pending closes are processed, so a close
                // scheduled this tick with zero delay has already run, and one whose area is
                // reoccupied is cancelled before it fires.
                if (Context.IsWorldReady && Context.IsMainPlayer && e.IsMultipleOf(5)
                    && GateInformation is not null)
                {
                    AutoGateMechanic();
                    ProcessPendingCloses();
                }
            }
            catch (Exception ex)
            {
                // Errors are caught and logged so one failure does not break the tick handler.
                Monitor.LogOnce($"Automatic gates failed to open or close gates: {ex}", LogLevel.Error);
            }
        }

        /// <summary>
        /// Phase one opens gates next to each online farmer; phase two goes over every indexed gate
        /// to cancel closes while someone is nearby and schedule them when the area is empty.
        /// </summary>
        private void AutoGateMechanic()
        {
            if (!Context.IsWorldReady || !Context.IsMainPlayer)
                return;

            // Copied once into an array so both phases and every occupancy check see the same set
            // of farmers.
            Farmer[] onlineFarmers = Game1.getOnlineFarmers().ToArray();

            //Loop through all farmers (players)
            foreach (var farmer in onlineFarmers)
            {
                // Get current location
                GameLocation currentMap = farmer.currentLocation;
                if (currentMap is not null)
                {
                    // Only gates in a tile next to the farmer are considered, and tiles on the
                    // host's ignored list are skipped entirely.
                    foreach (Vector2 surroundingTile in Utility.getAdjacentTileLocationsArray(farmer.Tile))
                    {
                        //Valid Object on location check
                        if (currentMap.objects.TryGetValue(surroundingTile, out StardewValley.Object tileObject)
                            && tileObject is Fence fence && fence.isGate.Value && !HasLocation(currentMap, surroundingTile))
                        {
                            // Key format is "x,y|location"; e.g. a gate at tile (12,7) on the Farm
                            // gives "12,7|Farm".
                            string dictionaryKey = GateKey(currentMap, surroundingTile);

                            if (!GateInformation.ContainsKey(dictionaryKey))
                            {
                                UpdateGateList(dictionaryKey);
                            }
                            // Adding the entry here makes the gate visible to phase two on this
                            // same tick, without waiting for a rebuild.
                            gateIndex[dictionaryKey] = new GateEntry(
                                dictionaryKey,
                                currentMap.NameOrUniqueName,
                                surroundingTile);

                            //Open/ Close Gate (based on Workaround)
                            //https://stackoverflow.com/questions/47917812/how-can-i-properly-lock-and-unlock-a-gate-using-the-stardew-valley-modding-api/47920460#47920460
                            if (!fence.isPassable() && fence.isActionable(farmer))
                            {
                                // The third argument passes whether the paired post is ignored, so
                                // toggleGate can be told about the neighbouring gate tile.
                                fence.toggleGate(farmer, true, IsCounterpartIgnored(currentMap, fence));

                                // Only when the toggle leaves the gate at this position is the
                                // farmer recorded; a non-zero PlayerID is what later lets phase
                                // two schedule a close.
                                if (fence.gatePosition.Value == 88)
                                {
                                    //Update on which farmers the Gate should remain otherwise the auto gate would close if one of the farmers leaves the radius
                                    GateInformation[dictionaryKey].PlayerID = farmer.UniqueMultiplayerID;
                                    CancelClose(dictionaryKey);
                                }
                            }
                        }
                    }
                }
            }

            //Interate through full list of gates to close them when the gate area is empty even if the farmer killed the
            //connection when using this gate (previous it would remain open).
            foreach (GateEntry entry in gateIndex.Values.ToArray())
            {
                // The loop runs over a copy of gateIndex, so entries can be removed here; a
                // missing location, an emptied tile, or an object that is no longer a gate drops
                // the key from all three collections.
                if (Game1.getLocationFromName(entry.LocationName) is not GameLocation location
                    || !location.objects.TryGetValue(entry.Tile, out StardewValley.Object tileObject)
                    || tileObject is not Fence fence || !fence.isGate.Value)
                {
                    CancelClose(entry.Key);
                    gateIndex.Remove(entry.Key);
                    GateInformation.Remove(entry.Key);
                    continue;
                }

                // An ignored tile or a farmer near the gate or its paired post cancels any pending
                // close, keeping the gate open while occupied.
                if (HasLocation(location, entry.Tile) || IsGateAreaOccupied(location, fence, onlineFarmers))
                {
                    CancelClose(entry.Key);
                }
                else if (fence.isPassable()
                    && GateInformation.TryGetValue(entry.Key, out ActiveGatesValue activeGate)
                    && activeGate.PlayerID != 0 && activeGate.Delayed is false)
                {
                    // A passable gate is only scheduled once this code has stored a non-zero
                    // PlayerID and no close is already pending; the close is then carried out as
                    // the host player.
                    ScheduleGateClose(entry, fence, Game1.MasterPlayer, location);
                }
            }
        }

        /// <summary>
        /// Invariant culture keeps the coordinates as "12,7" regardless of locale, matching the
        /// invariant parsing in GetVector2.
        /// </summary>
        private static string GateKey(GameLocation location, Vector2 tile)
        {
            return $"{tile.X.ToString(CultureInfo.InvariantCulture)},{tile.Y.ToString(CultureInfo.InvariantCulture)}|{location.NameOrUniqueName}";
        }

        /// <summary>Cancels the scheduler entry and removes the persisted pending state for a gate key.</summary>
        private void CancelClose(string key)
        {
            // Removing the queue entry and clearing Delayed together keeps the two in step, so
            // ScheduleGateClose can schedule the gate again later.
            pendingCloses.Remove(key);
            if (GateInformation.TryGetValue(key, out ActiveGatesValue activeGate))
            {
                activeGate.Delayed = false;
            }
        }

        /// <summary>Determines whether any relevant farmer, including a counterpart farmer, remains near a gate.</summary>
        private static bool IsGateAreaOccupied(GameLocation location, Fence gate, IEnumerable<Farmer> farmers)
        {
            // The paired post counts as part of the gate area, so a farmer next to either half
            // keeps the gate open.
            Vector2? counterpart = GetCounterpartTile(location, gate);
            return farmers.Any(farmer => farmer.currentLocation == location
                && (GateSafetyPolicy.IsNearby(farmer.Tile.X, farmer.Tile.Y, gate.TileLocation.X, gate.TileLocation.Y)
                    || counterpart is Vector2 tile && GateSafetyPolicy.IsNearby(farmer.Tile.X, farmer.Tile.Y, tile.X, tile.Y)));
        }

        /// <summary>Finds the neighboring post that belongs to the same logical multi-tile gate, when present.</summary>
        private static Vector2? GetCounterpartTile(GameLocation location, Fence gate)
        {
            (int XOffset, int YOffset, int DrawSum)? counterpart = GateSafetyPolicy.GetCounterpart(gate.getDrawSum());
            // The draw sum decides whether this gate shape has a paired tile and where; no mapping
            // means a single-tile gate.
            if (!counterpart.HasValue)
            {
                return null;
            }

            (int XOffset, int YOffset, int DrawSum) values = counterpart.Value;
            // The neighbour is accepted only if it is itself a gate with the draw sum the policy
            // expects, so an unrelated fence or object at the offset is not treated as a pair.
            Vector2 tile = gate.TileLocation + new Vector2(values.XOffset, values.YOffset);
            return location.objects.TryGetValue(tile, out StardewValley.Object neighbor)
                && neighbor is Fence fence
                && fence.isGate.Value
                && fence.getDrawSum() == values.DrawSum
                    ? tile
                    : null;
        }

        /// <summary>Checks whether either valid gate post is ignored by the automatic-gate logic.</summary>
        private bool IsCounterpartIgnored(GameLocation location, Fence gate)
        {
            // True only when a paired tile exists and that tile is on the host's ignored list for
            // this location.
            return GetCounterpartTile(location, gate) is Vector2 tile && HasLocation(location, tile);
        }

        /// <summary>Parses persisted gate coordinates with the invariant culture used by the storage format.</summary>
        /// <param name="rString">The invariant culture key in "x,y" format.</param>
        /// <exception cref="FormatException">The stored key is not a valid invariant decimal coordinate pair.</exception>
        public static Vector2 GetVector2(string rString)
        {
            // Splitting into at most two parts means "12,7" gives 12 and 7, while "12,7,3" leaves
            // "7,3" as the second part, which fails to parse and throws.
            string[] values = rString.Split(',', 2);
            if (values.Length != 2 || !float.TryParse(values[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(values[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            {
                throw new FormatException("Gate coordinates must use invariant decimal notation.");
            }

            return new Vector2(x, y);
        }

        /// <summary>
        /// Ignores unknown gates and gates already waiting to close, so repeated ticks while the
        /// area stays empty do not push the due time back.
        /// </summary>
        private void ScheduleGateClose(GateEntry entry, Fence gate, Farmer farmer, GameLocation location)
        {
            if (!GateInformation.TryGetValue(entry.Key, out ActiveGatesValue activeGate) || activeGate.Delayed)
            {
                return;
            }

            // With a zero or negative delay the close happens immediately instead of going through
            // the queue.
            if (config.GateDelay <= 0)
            {
                CloseGate(entry, gate, farmer, location);
                return;
            }

            // Delayed marks the gate as queued; every path that removes the pending entry also
            // clears this flag.
            activeGate.Delayed = true;
            // The due time is derived from total game time, which ProcessPendingCloses compares
            // against on later ticks.
            pendingCloses[entry.Key] = new PendingClose(
                entry,
                gate,
                farmer,
                location,
                GateDelayScheduler.GetDueMilliseconds(Game1.currentGameTime.TotalGameTime.TotalMilliseconds, config.GateDelay));
        }

        /// <summary>
        /// Closes every queued gate whose due time has passed.
        /// </summary>
        private void ProcessPendingCloses()
        {
            // One timestamp is read for the whole pass, so all entries are compared against the
            // same moment.
            double now = Game1.currentGameTime.TotalGameTime.TotalMilliseconds;
            // Due entries are copied first because CloseGate and CancelClose change the dictionary
            // during the loop.
            foreach (PendingClose close in pendingCloses.Values
                .Where(close => GateDelayScheduler.IsDue(now, close.DueMilliseconds))
                .ToArray())
            {
                // Removed before closing, so a failed close does not leave the entry queued to
                // retry on every tick.
                pendingCloses.Remove(close.Entry.Key);
                CloseGate(close.Entry, close.Gate, close.Farmer, close.Location);
            }
        }

        /// <summary>
        /// Rechecks conditions at close time, since farmers may have returned or the object may
        /// have changed during the delay.
        /// </summary>
        private void CloseGate(GateEntry entry, Fence gate, Farmer farmer, GameLocation location)
        {
            try
            {
                // If the tile was ignored or someone is nearby when the close is due, the pending
                // state is cleared and the gate stays open.
                if (!Context.IsWorldReady || !Context.IsMainPlayer
                    || HasLocation(location, entry.Tile) || IsGateAreaOccupied(location, gate, Game1.getOnlineFarmers()))
                {
                    CancelClose(entry.Key);
                    return;
                }

                // Verify that the object has not been replaced, removed, or closed while the delay elapsed.
                if (!location.objects.TryGetValue(entry.Tile, out StardewValley.Object current)
                    || !ReferenceEquals(current, gate) || !gate.isGate.Value)
                {
                    // Only Delayed is cleared here; PlayerID is kept as it was.
                    if (GateInformation.TryGetValue(entry.Key, out ActiveGatesValue removedGate))
                    {
                        removedGate.Delayed = false;
                    }
                    return;
                }

                // A successful close resets PlayerID to zero, so the gate is not scheduled again
                // until a farmer reopens it through this code.
                gate.toggleGate(farmer, false, IsCounterpartIgnored(location, gate));
                if (GateInformation.TryGetValue(entry.Key, out ActiveGatesValue activeGate))
                {
                    // Both fields go back to the values UpdateGateList starts with.
                    activeGate.PlayerID = 0;
                    activeGate.Delayed = false;
                }
            }
            catch
            {
                // If closing fails, leave the gate in its observed state.
                if (GateInformation.TryGetValue(entry.Key, out ActiveGatesValue activeGate))
                {
                    activeGate.Delayed = false;
                }
            }
        }

        /// <summary>
        /// Registers or removes GateInformation entries for fences; warp and object-change events
        /// share this method, and the warp case returns before the object lists are read.
        /// </summary>
        private void KeyChangeEvents(ObjectListChangedEventArgs items = null, WarpedEventArgs warp = null)
        {
            if (!Context.IsMainPlayer || GateInformation is null)
            {
                return;
            }

            try
            {
                // Every Fence in the destination location is registered, not only gates, so the
                // overlay's fence/gate count includes plain fences.
                if (warp is not null)
                {
                    // Registration needs the existence check because UpdateGateList uses Add,
                    // which throws on a duplicate key.
                    foreach (var key in warp.NewLocation.objects.Keys)
                    {
                        if (warp.NewLocation.objects[key] is Fence)
                        {
                            string Key = GateKey(warp.NewLocation, key);
                            if (!GateInformation.ContainsKey(Key))
                            {
                                UpdateGateList(Key);
                            }
                        }
                    }
                    return;
                }

                // With neither argument set, the method returns without changes.
                if (items is null)
                {
                    return;
                }

                //Remove the dictionary key if the removed object was a fence
                foreach (var removed in items.Removed)
                {
                    // Removals are processed before additions, so a fence replaced on the same
                    // tile in one event ends up with a fresh entry: PlayerID 0 and Delayed false.
                    if (removed.Value is Fence)
                    {
                        string Key = GateKey(items.Location, removed.Key);
                        CancelClose(Key);
                        if (GateInformation.ContainsKey(Key))
                        {
                            //Remove previous Object from Gate array
                            GateInformation.Remove(Key);
                        }
                    }
                }

                // Check if added object was a fence
                foreach (var added in items.Added)
                {
                    // Only fences are registered; other placed objects are ignored.
                    if (added.Value is Fence)
                    {
                        //Create gate in list
                        string Key = GateKey(items.Location, added.Key);
                        if (!GateInformation.ContainsKey(Key))
                        {
                            UpdateGateList(Key);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Monitor.Log($"Automatic gates failed to update the gate list: {ex}", LogLevel.Error);
            }
        }

        /// <summary>
        /// Rebuilds gateIndex from the keys in GateInformation, then drops pending closes whose key
        /// did not make it into the index.
        /// </summary>
        private void RebuildGateIndex()
        {
            // Cleared even when GateInformation is null, so no stale entries survive a reset.
            gateIndex.Clear();
            if (GateInformation is null)
            {
                return;
            }

            foreach (string key in GateInformation.Keys)
            {
                // Keys that fail parsing are left out of the index and never reach phase two of
                // AutoGateMechanic.
                if (GateKeyParser.TryParse(key, out GateKeyData parsed))
                {
                    gateIndex[key] = new GateEntry(key, parsed.LocationName, new Vector2(parsed.X, parsed.Y));
                }
            }

            // Copied to an array because entries are removed from pendingCloses inside the loop.
            foreach (string key in pendingCloses.Keys.Where(key => !gateIndex.ContainsKey(key)).ToArray())
            {
                pendingCloses.Remove(key);
            }
        }

        /// <summary>
        /// Callers check ContainsKey first, since Add throws when the key already exists.
        /// </summary>
        private void UpdateGateList(string Key)
        {
            // A new gate starts with no recorded player and no pending close.
            ActiveGatesValue ActiveGates = new()
            {
                Delayed = false,
                PlayerID = 0
            };

            //Add the gate to the List so that the mod knows gate is in this location
            GateInformation.Add(Key, ActiveGates);
        }

        /// <summary>
        /// Adds or removes the cursor tile in the host's ignored list for the host's current
        /// location, then prunes empty location lists and writes the config.
        /// </summary>
        private void IgnoredGatesHandlers(Vector2 mousePosition, bool remove = false) 
        {
            //Error handler if Dictionary could not be set (this should not occur anymore)
            try
            {
                // The host's location is used even though the overlay keys are read from the main
                // player, whose cursor tile is the one passed in.
                string CurrentMap = Game1.MasterPlayer.currentLocation.Name;
                AddCurrentLocation(CurrentMap);

                // Ensured just above, so this lookup of the location key cannot miss; adding an
                // existing tile or removing an absent one leaves the list as it was.
                bool containsPosition = config.IgnoredGates[MasterPlayerUniqueID].TilesLocation[CurrentMap].Contains(mousePosition);
                if (!remove)
                {
                    if (!containsPosition)
                    {
                        config.IgnoredGates[MasterPlayerUniqueID].TilesLocation[CurrentMap].Add(mousePosition);
                    }
                }
                else if (containsPosition)
                {
                    config.IgnoredGates[MasterPlayerUniqueID].TilesLocation[CurrentMap].Remove(mousePosition);
                }

                //Empty map location
                foreach (string location in config.IgnoredGates[MasterPlayerUniqueID].TilesLocation.Keys.ToList())
                {
                    // Locations with no ignored tiles are removed; e.g. removing the only tile on
                    // the Farm drops the "Farm" key entirely.
                    if (config.IgnoredGates[MasterPlayerUniqueID].TilesLocation[location].Count == 0)
                    {
                        config.IgnoredGates[MasterPlayerUniqueID].TilesLocation.Remove(location);
                    }
                }

                //Write config file for changes
                Helper.WriteConfig(config);
            }
            catch (Exception ex)
            {
                Monitor.Log($"Automatic gates failed to change the ignored gate tiles: {ex}", LogLevel.Error);
            }
        }

        /// <summary>
        /// Requires the host's entry in config.IgnoredGates to exist; otherwise the dictionary
        /// lookup throws.
        /// </summary>
        private void AddCurrentLocation(string currentLocation)
        {
            // Adds an empty list only when the location has none, so existing ignored tiles are
            // kept.
            if (!config.IgnoredGates[MasterPlayerUniqueID].TilesLocation.ContainsKey(currentLocation))
            {
                List<Vector2> newListNewMapLocation = new();
                config.IgnoredGates[MasterPlayerUniqueID].TilesLocation.Add(currentLocation, newListNewMapLocation);
            }
        }

        /// <summary>
        /// Looks up by the location's Name, so both the location key and the exact tile must be
        /// present for a tile to count as ignored.
        /// </summary>
        private bool HasLocation(GameLocation currentMap, Vector2 key)
        {
            // The key check comes first so that the indexer on the second line cannot throw for a
            // location with no list.
            return config.IgnoredGates[MasterPlayerUniqueID].TilesLocation.ContainsKey(currentMap.Name)
                && config.IgnoredGates[MasterPlayerUniqueID].TilesLocation[currentMap.Name].Contains(key);
        }

        /// <summary>
        /// Builds the host's default ignored-tile record, with an empty list already present for
        /// the host's current location.
        /// </summary>
        private static IgnoredTiles AddEmptyLocationList()
        {
            List<Vector2> filter = new();
            // Reads from the host, so this needs a loaded world with the host's location set.
            string currentmap = Game1.MasterPlayer.currentLocation.Name;

            //Create entry in the settings file for this player
            IgnoredTiles player = new IgnoredTiles()
            {
                Name = Game1.MasterPlayer.Name,
                Farm = Game1.MasterPlayer.farmName.ToString(),
                TilesLocation = new Dictionary<string, List<Vector2>>() { { currentmap, filter } }
            };

            return player;
        }

        /// <summary>
        /// DRAW Really color the tiles that the mod is ignoring
        /// </summary>
        private void RenderHighlight()
        {
            // Cursor position is read fresh on each frame, so the dark-red marker follows the
            // mouse.
            ICursorPosition cursor = Helper.Input.GetCursorPosition();

            string currentMap = Game1.player.currentLocation.Name;
            bool dictHasLocation = config.IgnoredGates[MasterPlayerUniqueID].TilesLocation.ContainsKey(currentMap);

            // The cursor tile is drawn every frame, whether or not it is ignored, to show which
            // tile the add and remove keys will affect.
            HighlightIgnoredPositions(cursor.Tile, Color.DarkRed);

            // Ignored tiles for the viewed location are drawn after the cursor marker; the
            // location key is checked first because the indexer would throw on a missing key.
            if (dictHasLocation && config.IgnoredGates.Count > 0)
            {
                //Get size of Dictionary per Player and read values into Vector Array for drawing
                foreach (Vector2 key in config.IgnoredGates[MasterPlayerUniqueID].TilesLocation[currentMap])
                {
                    HighlightIgnoredPositions(key, Color.Red);
                }
            }
        }

        /// <summary>
        /// DRAW Really color the tiles that the mod is ignoring
        /// </summary>
        /// <param name="tile"></param>
        /// <param name="color"></param>
        private static void HighlightIgnoredPositions(Vector2 tile, Color color)
        {
            // Picks the UI or world viewport to match whichever drawing mode is active.
            xTile.Dimensions.Rectangle viewport = Game1.uiMode ? Game1.uiViewport : Game1.viewport;
            int tileSize = Game1.tileSize;
            // Converts a tile to screen pixels; e.g. tile (10,5) with 64-pixel tiles and the
            // viewport at (320,192) gives (640-320, 320-192) = (320,128).
            Vector2 screenPos = (tile * tileSize) - new Vector2(viewport.X, viewport.Y);
            // Scaling the color by 0.4 draws a translucent square, leaving the tile beneath
            // visible.
            Game1.spriteBatch.Draw(CommonHelper.Pixel, new Rectangle((int)screenPos.X, (int)screenPos.Y, tileSize, tileSize), color * 0.4f);
        }
        /// <summary>
        /// DRAW Information menu at the right corner of the screen (WITHOUT HARDWARE) 
        /// </summary>
        private void DrawOverlay()
        {
            //Build UI
            xTile.Dimensions.Rectangle viewport = Game1.uiMode ? Game1.uiViewport : Game1.viewport;
            // The cursor tile shown in the overlay is the same tile the ignore keys act on.
            ICursorPosition cursor = Helper.Input.GetCursorPosition();
            // Get Debug information for Tiles.cs
            int UpperRightcornerX = 0;
            int UpperRightcornerY = 0;

            // The ignored-tile count uses the viewed location's Name, the same key HasLocation and
            // RenderHighlight use.
            string currentLocation = Game1.player.currentLocation.Name;
            string currentLocationDictCount = "0";

            // A location without a list shows a count of "0".
            if (config.IgnoredGates[MasterPlayerUniqueID].TilesLocation.ContainsKey(currentLocation))
            {
                int Counter = config.IgnoredGates[MasterPlayerUniqueID].TilesLocation[currentLocation].Count;
                currentLocationDictCount = Counter.ToString();
            }

            List<string> lines = new List<string>()
            {
               "--------Data--------",
               $"Gatedelay: {config.GateDelay}",
               $"PlayerID: {MasterPlayerUniqueID}",
               $"Fences/Gates: {GateInformation.Count}",
               $"Ignored Tiles on Map: {currentLocationDictCount}",
               $"Mouse Position: {cursor.Tile}",
               " ",
               "--------Controls--------",
               $"Toggle Overlay: {config.ToggleOverlay}",
               $"Ignore Tile: {config.AddIgnore}",
               $"Unignore Tile: {config.RemoveIgnore}",
               $"Increase Delay: {config.IncreaseDelay}",
               $"Decrease Delay: {config.DecreaseDelay}",
            };

            //Build string out of the text list divided by a new line
            string text = string.Join(Environment.NewLine, lines.Where(p => p is not null));

            // The scroll size is derived from the measured text, padded by 10 pixels plus the
            // scroll border on each side.
            Vector2 lineSize = Game1.smallFont.MeasureString(text);
            int width = (int)(lineSize.X + 10 + CommonHelper.ScrollEdgeSize.X * 2);
            int height = (int)(lineSize.Y + 10 + CommonHelper.ScrollEdgeSize.Y * 2);

            // Both coordinates start at zero, and the clamp keeps the scroll's far edges inside
            // the viewport.
            int UpperRightcornerX2 = (int)MathHelper.Clamp(UpperRightcornerX, 0, viewport.Width - width);
            int UpperRightcornerY2 = (int)MathHelper.Clamp(UpperRightcornerY, 0, viewport.Height - height);

            // DrawScroll returns where the text should go, and the text is drawn there in black.
            CommonHelper.DrawScroll(Game1.spriteBatch, new Vector2(UpperRightcornerX2, UpperRightcornerY2), lineSize, out Vector2 textPosition, out Rectangle textRect, 5);
            Game1.spriteBatch.DrawString(Game1.smallFont, text, new Vector2(textPosition.X, textPosition.Y), Color.Black);
        }
    }
}
