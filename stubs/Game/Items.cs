// Stand-in of Stardew Valley's items (not the game's code): objects, fences and gates, tools, hats, furniture and the TV.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewValley.Enchantments;
using StardewValley.Mods;
using StardewValley.TerrainFeatures;

namespace StardewValley
{
    public class Item
    {
        public string ItemId { get; set; }
        public virtual string TypeDefinitionId => "(O)";
        public string QualifiedItemId => TypeDefinitionId + ItemId;
        public string Name { get; set; }
        public virtual string DisplayName => Name;
        public int Stack { get; set; } = 1;
        public ModDataDictionary modData { get; } = new();
        public virtual string getDescription() => DisplayName;
        public virtual int maximumStackSize() => 999;
        public bool canStackWith(Item other) => other != null && other.QualifiedItemId == QualifiedItemId && maximumStackSize() > 1;
        public virtual void onDetachedFromParent() { }
        /// <summary>
        /// Draws nothing in this stub, unlike the game, where items draw their sprite in menus.
        /// </summary>
        public virtual void drawInMenu(SpriteBatch spriteBatch, Vector2 location, float scaleSize, float transparency, float layerDepth) { }
    }

    public class Object : Item
    {
        public bool bigCraftable;
        public Vector2 TileLocation { get; set; }
        public GameLocation Location { get; set; }
        public override string TypeDefinitionId => bigCraftable ? "(BC)" : "(O)";

        public Object() { }
        public Object(string itemId, int initialStack, bool bigCraftable = false)
        {
            ItemId = itemId;
            Stack = initialStack;
            this.bigCraftable = bigCraftable;
            Name = ItemRegistry.GetData(QualifiedItemId)?.DisplayName ?? itemId;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool checkForAction(Farmer who, bool justCheckingForActivity = false) => false;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool isPassable() => false;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool isActionable(Farmer who) => checkForAction(who, true);
    }

    public class Fence : Object
    {
        public readonly NetBool isGate = new();
        public readonly NetInt gatePosition = new();

        public Fence(Vector2 tileLocation, string itemId, bool isGate) : base(itemId, 1)
        {
            TileLocation = tileLocation;
            this.isGate.Value = isGate;
        }

        public override bool isPassable() => isGate.Value && gatePosition.Value >= 88;

        public override bool checkForAction(Farmer who, bool justCheckingForActivity = false)
        {
            if (!isGate.Value || justCheckingForActivity) return isGate.Value;
            toggleGate(who, gatePosition.Value == 0, false);
            return true;
        }

        /// <summary>Neighbouring fences and gates: right 100, left 10, down 500, up 1000 (a double gate's halves see each other).</summary>
        public int getDrawSum()
        {
            int sum = 0;
            foreach (var (dx, dy, value) in new[] { (1, 0, 100), (-1, 0, 10), (0, 1, 500), (0, -1, 1000) })
                if (Location != null && Location.objects.TryGetValue(TileLocation + new Vector2(dx, dy), out var obj) && obj is Fence)
                    sum += value;
            return sum;
        }

        public void toggleGate(Farmer who, bool open, bool is_toggling_counterpart = false)
        {
            int sum = getDrawSum();
            if (sum is not (110 or 1500 or 10 or 100 or 500 or 1000)) return;
            gatePosition.Value = open ? 88 : 0;
            if (is_toggling_counterpart) return;
            var (offset, counterpartSum) = sum switch { 100 => (new Vector2(1, 0), 10), 10 => (new Vector2(-1, 0), 100), 500 => (new Vector2(0, 1), 1000), 1000 => (new Vector2(0, -1), 500), _ => (Vector2.Zero, -1) };
            if (counterpartSum > 0 && Location.objects.TryGetValue(TileLocation + offset, out var obj) && obj is Fence { isGate.Value: true } other && other.getDrawSum() == counterpartSum)
                other.toggleGate(who, open, true);
        }
    }

    public class Tool : Item
    {
        internal Farmer lastUser;
        public readonly List<BaseEnchantment> enchantments = new();
        public override string TypeDefinitionId => "(T)";
        public int UpgradeLevel { get; set; }

        public Tool() { }
        public Tool(string itemId, string name) { ItemId = itemId; Name = name; }

        public override int maximumStackSize() => 1;
        public Farmer getLastFarmerToUse() => lastUser;
        public bool hasEnchantmentOfType<T>() => enchantments.Any(e => e is T);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool beginUsing(GameLocation location, int x, int y, Farmer who)
        {
            who.FarmerSprite.animateOnce([new(0, 100, false, false), new(0, 100, false, false), new(0, 100, false, false, Farmer.useTool, true)]);
            return true;
        }

        public virtual void DoFunction(GameLocation location, int x, int y, int power, Farmer who) => lastUser = who;

        protected static void PickUpObject(GameLocation location, Vector2 tile, Farmer who)
        {
            if (!location.objects.TryGetValue(tile, out var obj)) return;
            location.objects.Remove(tile);
            who.addItemToInventoryBool(ItemRegistry.Create(obj is Fence { isGate.Value: true } ? "(O)325" : obj.QualifiedItemId));
        }
    }
}

namespace StardewValley.Tools
{
    public class Axe : Tool
    {
        public Axe() : base("Axe", "Axe") { }
        public override void DoFunction(GameLocation location, int x, int y, int power, Farmer who)
        {
            base.DoFunction(location, x, y, power, who);
            var tile = new Vector2(x / 64, y / 64);
            foreach (var bush in location.largeTerrainFeatures.OfType<Bush>().Where(b => b.getBoundingBox().Contains(x, y)).ToList())
                if (bush.performToolAction(this, 0, tile)) location.largeTerrainFeatures.Remove(bush);
            PickUpObject(location, tile, who);
        }
    }

    public class Hoe : Tool
    {
        public Hoe() : base("Hoe", "Hoe") { }
        public override void DoFunction(GameLocation location, int x, int y, int power, Farmer who)
        {
            base.DoFunction(location, x, y, power, who);
            var tile = new Vector2(x / 64, y / 64);
            if (location.doesTileHaveProperty(x / 64, y / 64, "Diggable", "Back") != null && location.CanItemBePlacedHere(tile, false, CollisionMask.All, CollisionMask.None, false))
                location.terrainFeatures[tile] = new HoeDirt(HoeDirt.dry, location) { Tile = tile };
        }
    }

    public class Pickaxe : Tool
    {
        public Pickaxe() : base("Pickaxe", "Pickaxe") { }
        public override void DoFunction(GameLocation location, int x, int y, int power, Farmer who)
        {
            base.DoFunction(location, x, y, power, who);
            var tile = new Vector2(x / 64, y / 64);
            if (location.terrainFeatures.TryGetValue(tile, out var feature) && feature.performToolAction(this, 0, tile)) location.terrainFeatures.Remove(tile);
            PickUpObject(location, tile, who);
        }
    }

    public class WateringCan : Tool
    {
        public WateringCan() : base("WateringCan", "Watering Can") { }
        /// <summary>
        /// No water level is kept or used up here, unlike the game's watering can, which empties
        /// with use and must be refilled.
        /// </summary>
        public override void DoFunction(GameLocation location, int x, int y, int power, Farmer who)
        {
            base.DoFunction(location, x, y, power, who);
            var tile = new Vector2(x / 64, y / 64);
            if (location.terrainFeatures.TryGetValue(tile, out var feature)) feature.performToolAction(this, 0, tile);
        }
    }

    public class FishingRod : Tool
    {
        public FishingRod() : base("BambooPole", "Bamboo Pole") { }

        /// <summary>
        /// Plays the plain tool animation in this stub, while the game's rod starts a casting power
        /// bar.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool beginUsing(GameLocation location, int x, int y, Farmer who) => base.beginUsing(location, x, y, who);

        /// <summary>
        /// Only writes a console line when the tile is open water, while the game's rod casts a
        /// bobber that leads to a bite and the fishing minigame.
        /// </summary>
        public override void DoFunction(GameLocation location, int x, int y, int power, Farmer who)
        {
            base.DoFunction(location, x, y, power, who);
            if (location.isOpenWater(x / 64, y / 64)) Console.WriteLine($"[fishing] {who.Name} casts into the water at ({x / 64}, {y / 64}).");
        }

        public static int distanceToLand(int tileX, int tileY, GameLocation location, bool landMustBeAdjacentToWalkableTile = false)
        {
            for (int r = 1; r <= 5; r++)
                for (int y = tileY - r; y <= tileY + r; y++)
                    for (int x = tileX - r; x <= tileX + r; x++)
                        if (Math.Max(Math.Abs(x - tileX), Math.Abs(y - tileY)) == r && location.Map.GetLayer("Back").Tiles[x, y] != null
                            && location.doesTileHaveProperty(x, y, "Water", "Back") == null
                            && (!landMustBeAdjacentToWalkableTile || location.isTilePassable(new Vector2(x, y))))
                            return r;
            return 6;
        }
    }

    public class Pan : Tool
    {
        public Pan() : base("Pan", "Copper Pan") { }
        public override string getDescription() => "Use this to gather ore from glittering spots in the water.";
        public static void playSlosh(Farmer who) => who.currentLocation.playSound("slosh");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool beginUsing(GameLocation location, int x, int y, Farmer who)
        {
            who.FarmerSprite.animateOnce([new(0, 150, true, false, playSlosh), new(0, 150, true, false), new(0, 150, true, false, playSlosh), new(0, 500, true, false, Farmer.useTool, true)]);
            return true;
        }

        /// <summary>
        /// Gives fixed items whenever the click lands within two tiles of the pan point, while the
        /// game picks the pan's rewards at random.
        /// </summary>
        public override void DoFunction(GameLocation location, int x, int y, int power, Farmer who)
        {
            base.DoFunction(location, x, y, power, who);
            var spot = location.orePanPoint.Value;
            if (spot == Point.Zero || Math.Abs(x / 64 - spot.X) > 2 || Math.Abs(y / 64 - spot.Y) > 2) return;
            location.orePanPoint.Value = Point.Zero;
            who.addItemToInventoryBool(ItemRegistry.Create("(O)378", 5));
            who.addItemToInventoryBool(ItemRegistry.Create("(O)382", 1));
        }
    }

    public class MeleeWeapon : Tool
    {
        public override string TypeDefinitionId => "(W)";
        public MeleeWeapon(string itemId) : base(itemId, itemId == "47" ? "Scythe" : "Weapon") { }
    }
}

namespace StardewValley.Enchantments
{
    public class BaseEnchantment { }
    public class ReachingToolEnchantment : BaseEnchantment { }
}

namespace StardewValley.Objects
{
    public class Hat : Item
    {
        public static readonly string[] Names = ["Cowboy Hat", "Bowler Hat", "Top Hat", "Sombrero", "Straw Hat"];
        public override string TypeDefinitionId => "(H)";
        public Hat(string itemId) { ItemId = itemId; Name = int.TryParse(itemId, out int i) && i < Names.Length ? Names[i] : "Hat " + itemId; }
        public override int maximumStackSize() => 1;
        /// <summary>
        /// Draws nothing in this stub, while the game draws the hat's sprite for the given
        /// direction.
        /// </summary>
        public void draw(SpriteBatch spriteBatch, Vector2 location, float scaleSize, float transparency, float layerDepth, int direction, bool useAnimalTexture = false) { }
    }

    public class Furniture : Object
    {
        public override string TypeDefinitionId => "(F)";
        public Furniture(string itemId, Vector2 tile) { ItemId = itemId; Name = "Furniture"; TileLocation = tile; }
    }

    public class TV : Furniture
    {
        public TV(string itemId, Vector2 tile) : base(itemId, tile) => Name = "Budget TV";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool checkForAction(Farmer who, bool justCheckingForActivity = false)
        {
            if (justCheckingForActivity) return true;
            var channels = new List<Response> { new("Weather", "Weather Report"), new("Fortune", "Fortune Teller") };
            string day = Game1.shortDayNameFromDayOfSeason(Game1.dayOfMonth);
            if (day is "Mon" or "Thu") channels.Add(new("Livin'", "Livin' Off The Land"));
            if (day == "Sun") channels.Add(new("The", "The Queen of Sauce"));
            if (day == "Wed" && Game1.Date.TotalDays > 7) channels.Add(new("The", "The Queen of Sauce (Re-run)"));
            channels.Add(new("(Leave)", "(Leave)"));
            who.currentLocation.createQuestionDialogue("Select channel:", channels.ToArray(), selectChannel);
            return true;
        }

        /// <summary>
        /// Shows fixed text for each channel, while the game plays an animated program on the
        /// screen and reports the actual forecast for tomorrow.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void selectChannel(Farmer who, string answer)
        {
            string text = answer.Split(' ')[0] switch
            {
                "Weather" => "Weather Report^It's going to be clear and sunny all day tomorrow.",
                "Fortune" => "Fortune Teller^The spirits are in good humor today. I think you'll have a little extra luck.",
                "Livin'" => "Livin' Off The Land^Forage for wild plants in the spring: leeks, daffodils, dandelions and wild horseradish.",
                "The" => "The Queen of Sauce^Today's recipe is a simple salad of leek, dandelion and vinegar.",
                _ => null
            };
            if (text != null) Game1.drawObjectDialogue(text);
        }
    }
}
