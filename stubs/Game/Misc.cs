// Stand-in of Stardew Valley's small types (not the game's code): dates, content and data, item registry, HUD, utility, collections.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley.GameData.BigCraftables;
using StardewValley.GameData.Objects;
using StardewValley.Inventories;
using StardewValley.ItemTypeDefinitions;
using StardewValley.Locations;
using StardewValley.Objects;
using StardewValley.Tools;

namespace StardewValley
{
    /// <summary>
    /// Small game types are kept as plain data: dates, IDs, warps, messages and team inventories.
    /// Item lookups and asset loads are served from built-in tables passed through the host's asset
    /// pipeline, so only the entries listed here exist.
    /// </summary>
    public enum Season { Spring, Summer, Fall, Winter }

    public class WorldDate(int year, Season season, int dayOfMonth)
    {
        public Season Season => season;
        public int TotalDays => ((year - 1) * 4 + (int)season) * 28 + dayOfMonth - 1;
    }

    public class Multiplayer
    {
        private long next = 6_000_000_001L;
        public long getNewID() => next++;
    }

    public class Event { }
    public class Warp(int x, int y, string targetName, int targetX, int targetY, bool flipFarmer)
    {
        public int X => x;
        public int Y => y;
        public string TargetName => targetName;
        public int TargetX => targetX;
        public int TargetY => targetY;
    }

    public class Response(string responseKey, string responseText)
    {
        public string responseKey = responseKey, responseText = responseText;
    }

    public class HUDMessage(string message, int whatType)
    {
        public const int newQuest_type = 2, error_type = 3;
        public string message = message;
        public int whatType = whatType;
    }

    public class FarmerTeam
    {
        public readonly Dictionary<string, Inventory> globalInventories = new();
        public Inventory GetOrCreateGlobalInventory(string id)
        {
            if (!globalInventories.TryGetValue(id, out var inventory)) globalInventories[id] = inventory = new Inventory();
            return inventory;
        }
    }

    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue> where TKey : notnull { }

    [Flags]
    public enum CollisionMask { None = 0, Buildings = 1, Characters = 2, Farmers = 4, Flooring = 8, Furniture = 16, Objects = 32, TerrainFeatures = 64, LocationSpecific = 128, All = 255 }

    public static class Utility
    {
        public static FarmHouse getHomeOfFarmer(Farmer who) => Game1.getLocationFromName(who.homeLocation) as FarmHouse;
        public static Vector2[] getAdjacentTileLocationsArray(Vector2 tileLocation)
            => [tileLocation + new Vector2(-1, 0), tileLocation + new Vector2(1, 0), tileLocation + new Vector2(0, -1), tileLocation + new Vector2(0, 1)];
        public static Vector2 snapToInt(Vector2 v) => new((int)v.X, (int)v.Y);
    }

    public class LocalizedContentManager
    {
        /// <summary>
        /// An asset name that DataLoader.Vanilla does not handle loads as null here, while the
        /// game's content manager throws for a missing asset.
        /// </summary>
        public virtual T Load<T>(string assetName) => (T)StardewModdingAPI.Host.AssetPipeline.Apply(assetName, DataLoader.Vanilla(assetName));
    }

    public static class DataLoader
    {
        public static Dictionary<string, string> CraftingRecipes(LocalizedContentManager content) => content.Load<Dictionary<string, string>>("Data/CraftingRecipes");
        public static Dictionary<string, ObjectData> Objects(LocalizedContentManager content) => content.Load<Dictionary<string, ObjectData>>("Data/Objects");
        public static Dictionary<string, BigCraftableData> BigCraftables(LocalizedContentManager content) => content.Load<Dictionary<string, BigCraftableData>>("Data/BigCraftables");

        /// <summary>
        /// Only the IDs in these tables are known to GetData. Any other (O) or (BC) ID gives null
        /// data, so Create returns an error item for it.
        /// </summary>
        private const string ObjectTable = "18/Daffodil/30,24/Parsnip/35,60/Emerald/250,62/Aquamarine/180,64/Ruby/250,66/Amethyst/100,68/Topaz/80,70/Jade/200,72/Diamond/750,74/Prismatic Shard/2000,"
            + "79/Secret Note/1,80/Quartz/25,84/Frozen Tear/75,86/Earth Crystal/50,188/Green Bean/40,190/Cauliflower/175,192/Potato/80,196/Salad/110,206/Pizza/300,210/Hashbrown/120,216/Bread/60,"
            + "248/Garlic/60,250/Kale/110,254/Melon/250,258/Blueberry/50,260/Hot Pepper/40,262/Wheat/25,264/Radish/90,268/Starfruit/750,270/Corn/50,272/Eggplant/60,276/Pumpkin/320,278/Bok Choy/80,"
            + "280/Yam/160,283/Holly/80,284/Beet/100,298/Hardwood Fence/10,322/Wood Fence/1,323/Stone Fence/2,324/Iron Fence/6,325/Gate/4,334/Copper Bar/60,335/Iron Bar/120,336/Gold Bar/250,337/Iridium Bar/1000,"
            + "372/Clam/50,378/Copper Ore/5,380/Iron Ore/10,382/Coal/15,384/Gold Ore/25,386/Iridium Ore/100,388/Wood/2,390/Stone/2,398/Grape/80,403/Field Snack/20,410/Blackberry/20,412/Winter Root/70,"
            + "414/Crystal Fruit/150,416/Snow Yam/100,417/Sweet Gem Berry/3000,418/Crocus/60,434/Stardrop/7000,446/Rabbit's Foot/565,454/Ancient Fruit/550,535/Geode/50,536/Frozen Geode/100,537/Magma Geode/150,"
            + "684/Bug Meat/8,709/Hardwood/15,767/Bat Wing/15,771/Fiber/1,787/Battery Pack/500,797/Pearl/2500,910/Radioactive Bar/3000,Moss/Moss/5,"
            + "472/Parsnip Seeds/10,473/Bean Starter/30,474/Cauliflower Seeds/40,475/Potato Seeds/25,476/Garlic Seeds/20,477/Kale Seeds/35,478/Rhubarb Seeds/50,427/Tulip Bulb/10,429/Jazz Seeds/15,745/Strawberry Seeds/0,"
            + "479/Melon Seeds/40,480/Tomato Seeds/25,481/Blueberry Seeds/40,482/Pepper Seeds/20,483/Wheat Seeds/5,484/Radish Seeds/20,485/Red Cabbage Seeds/50,486/Starfruit Seeds/200,487/Corn Seeds/75,"
            + "302/Hops Starter/30,453/Poppy Seeds/50,455/Spangle Seeds/25,431/Sunflower Seeds/100,488/Eggplant Seeds/10,489/Artichoke Seeds/15,490/Pumpkin Seeds/50,491/Bok Choy Seeds/25,492/Yam Seeds/30,"
            + "493/Cranberry Seeds/120,494/Beet Seeds/10,299/Amaranth Seeds/35,301/Grape Starter/30,425/Fairy Seeds/100";
        private const string BigCraftableTable = "8/Scarecrow,13/Furnace,105/Tapper,130/Chest,154/Worm Bin,156/Deluxe Worm Bin,167/Deluxe Scarecrow,232/Stone Chest,264/Heavy Tapper,BigChest/Big Chest,BigStoneChest/Big Stone Chest,HeavyFurnace/Heavy Furnace";

        internal static object Vanilla(string assetName) => assetName switch
        {
            "Data/Objects" => ObjectTable.Split(',').Select(e => e.Split('/')).ToDictionary(p => p[0], p => new ObjectData { Name = p[1], DisplayName = p[1], Price = int.Parse(p[2]) }),
            "Data/BigCraftables" => BigCraftableTable.Split(',').Select(e => e.Split('/')).ToDictionary(p => p[0], p => new BigCraftableData { Name = p[1], DisplayName = p[1] }),
            "Data/CraftingRecipes" => new Dictionary<string, string>
            {
                ["Chest"] = "388 50/Home/130/true/default/", ["Wood Fence"] = "388 2/Field/322/false/l 0/", ["Gate"] = "388 10/Home/325/false/l 0/",
                ["Big Chest"] = "388 120 334 2/Home/BigChest/true/null/", ["Big Stone Chest"] = "390 250/Home/BigStoneChest/true/null/",
                ["Heavy Furnace"] = "(BC)13 2 335 3/Home/HeavyFurnace/true/null/", ["Deluxe Scarecrow"] = "388 50 771 40 386 1/Home/167/true/null/",
                ["Heavy Tapper"] = "709 30 910 1/Home/264/true/null/", ["Worm Bin"] = "709 25 336 1 335 1 771 50/Home/154/true/null/",
                ["Deluxe Worm Bin"] = "(BC)154 1 Moss 30/Home/156/true/null/"
            },
            "Characters/schedules/Pierre" => new Dictionary<string, string>
            {
                ["default"] = "600 SeedShop 25 4 2/900 SeedShop 4 17 2/1700 Town 20 20 2/2200 SeedShop 25 4 2",
                ["Wed"] = "600 SeedShop 25 4 2/900 Town 20 20 2/2200 SeedShop 25 4 2",
                ["Sun"] = "600 SeedShop 25 4 2/900 SeedShop 4 17 2/1700 Town 20 20 2/2200 SeedShop 25 4 2"
            },
            _ => null
        };
    }

    public static class ItemRegistry
    {
        private static readonly Dictionary<string, Func<Tool>> Tools = new()
        {
            ["(T)Axe"] = () => new Axe(), ["(T)Hoe"] = () => new Hoe(), ["(T)Pickaxe"] = () => new Pickaxe(), ["(T)WateringCan"] = () => new WateringCan(),
            ["(T)Pan"] = () => new Pan(), ["(T)BambooPole"] = () => new FishingRod(), ["(W)47"] = () => new MeleeWeapon("47")
        };

        public static T Create<T>(string itemId, int amount = 1, int quality = 0, bool allowNull = false) where T : Item => (T)Create(itemId, amount, quality, allowNull);

        public static Item Create(string itemId, int amount = 1, int quality = 0, bool allowNull = false)
        {
            var data = GetData(itemId);
            if (data == null) return allowNull ? null : new Object("Error", amount) { Name = "Error Item" };
            string id = data.QualifiedItemId;
            Item item = Tools.TryGetValue(id, out var tool) ? tool() : id.StartsWith("(H)") ? new Hat(data.ItemId) : new Object(data.ItemId, amount, id.StartsWith("(BC)"));
            item.Stack = item.maximumStackSize() > 1 ? amount : 1;
            return item;
        }

        public static ParsedItemData? GetData(string itemId)
        {
            if (string.IsNullOrEmpty(itemId)) return null;
            if (!itemId.StartsWith('(')) return new[] { "(O)", "(BC)", "(T)", "(H)" }.Select(type => GetData(type + itemId)).FirstOrDefault(d => d != null);
            string type = itemId[..(itemId.IndexOf(')') + 1)], id = itemId[type.Length..];
            string name = type switch
            {
                "(O)" => Game1.objectData.TryGetValue(id, out var o) ? o.DisplayName : null,
                "(BC)" => Game1.bigCraftableData.TryGetValue(id, out var b) ? b.DisplayName : null,
                "(H)" => int.TryParse(id, out int hat) && hat is >= 0 and < 100 ? new Hat(id).Name : null,
                _ => Tools.TryGetValue(itemId, out var tool) ? tool().Name : null
            };
            return name == null ? null : new ParsedItemData(type, id, name);
        }

        public static ParsedItemData GetDataOrErrorItem(string itemId) => GetData(itemId) ?? new ParsedItemData("(O)", "Error", "Error Item");
    }
}

namespace StardewValley.ItemTypeDefinitions
{
    public class ParsedItemData(string typeId, string itemId, string displayName)
    {
        public string ItemId => itemId;
        public string QualifiedItemId => typeId + itemId;
        public string DisplayName => displayName;
        /// <summary>
        /// GetTexture gives null and GetSourceRect gives a fixed rectangle at the origin (16 by 32
        /// for big craftables, else 16 by 16), ignoring its arguments. The game returns the item's
        /// sprite sheet and the rectangle of its sprite.
        /// </summary>
        public Texture2D GetTexture() => null;
        public Rectangle GetSourceRect(int offset = 0, int? spriteIndex = null) => new(0, 0, 16, typeId == "(BC)" ? 32 : 16);
    }
}

namespace StardewValley.Inventories { public class Inventory : List<Item> { } }
namespace StardewValley.Mods { public class ModDataDictionary : Dictionary<string, string> { } }
namespace StardewValley.Minigames { public interface IMinigame { } }
namespace StardewValley.Events { public interface FarmEvent { } }

namespace StardewValley.Network
{
    public class OverlaidDictionary(GameLocation owner) : Dictionary<Microsoft.Xna.Framework.Vector2, Object>
    {
        public IEnumerable<KeyValuePair<Microsoft.Xna.Framework.Vector2, Object>> Pairs => this;
        public new Object this[Microsoft.Xna.Framework.Vector2 key]
        {
            get => base[key];
            set => base[key] = Attach(key, value);
        }
        public new void Add(Microsoft.Xna.Framework.Vector2 key, Object value) => base.Add(key, Attach(key, value));
        private Object Attach(Microsoft.Xna.Framework.Vector2 key, Object value)
        {
            value.TileLocation = key;
            value.Location = owner;
            return value;
        }
    }
}

namespace StardewValley.GameData.Objects
{
    public class ObjectData
    {
        public string Name, DisplayName, Description;
        public int Price;
    }
}

namespace StardewValley.GameData.BigCraftables
{
    public class BigCraftableData
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public int Price { get; set; }
        public string Texture { get; set; }
        public int SpriteIndex { get; set; }
        public int Fragility { get; set; }
        public bool CanBePlacedIndoors { get; set; }
        public bool CanBePlacedOutdoors { get; set; }
        public List<string> ContextTags { get; set; }
    }
}
