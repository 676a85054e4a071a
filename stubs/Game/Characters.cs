// Stand-in of Stardew Valley's characters (not the game's code): farmers, NPCs, animals, and the farmer's animation.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewValley.Inventories;
using StardewValley.Menus;
using StardewValley.Mods;
using StardewValley.Objects;
using StardewValley.Tools;

namespace StardewValley;

public class Character
{
    public string Name { get; set; }
    public Vector2 Position { get; set; }
    public int FacingDirection { get; set; } = 2;
    public GameLocation currentLocation;
    public ModDataDictionary modData { get; } = new();
    public Point StandingPixel => new((int)Position.X + 32, (int)Position.Y + 32);
    public Point TilePoint => new(StandingPixel.X / 64, StandingPixel.Y / 64);
    public Vector2 Tile => TilePoint.ToVector2();
    public Vector2 GetGrabTile() => Tile + FacingDirection switch { 0 => new(0, -1), 1 => new(1, 0), 3 => new(-1, 0), _ => new(0, 1) };
    public Vector2 getStandingPosition() => StandingPixel.ToVector2();
    public Vector2 getLocalPosition(xTile.Dimensions.Rectangle viewport) => Position - new Vector2(viewport.X, viewport.Y);
}

public class Farmer : Character
{
    public const int luckSkill = 5;
    public long UniqueMultiplayerID { get; set; }
    public bool isUnclaimedFarmhand => false;
    public bool IsDedicatedPlayer => false;
    public bool IsLocalPlayer => this == Game1.player;
    public readonly NetRef<Hat> hat = new();
    public readonly NetString farmName = new("Lorvo");
    public readonly NetBool isSitting = new();
    public readonly Dictionary<string, Friendship> friendshipData = new();
    public readonly int[] experiencePoints = new int[6];
    public FarmerTeam team => Game1.team;
    public FarmerSprite FarmerSprite { get; }
    public Inventory Items { get; } = new();
    public int MaxItems { get; set; } = 12;
    public int Money { get; set; } = 500;
    public Item TemporaryItem { get; set; }
    public Item CursorSlotItem { get; set; }
    public int CurrentToolIndex { get; set; }
    public Item CurrentItem => TemporaryItem ?? (CurrentToolIndex < Items.Count ? Items[CurrentToolIndex] : null);
    public Tool CurrentTool => CurrentItem as Tool;
    public bool UsingTool { get; set; }
    public bool CanMove => !UsingTool;
    public bool isEating;
    public string homeLocation;
    public Vector2 lastClick;
    internal Tool toolBeingUsed;

    public Farmer(string name, long id, string home)
    {
        Name = name;
        UniqueMultiplayerID = id;
        homeLocation = home;
        FarmerSprite = new FarmerSprite(this);
        Items.AddRange(new Item[] { new Axe(), new Hoe(), new WateringCan(), new Pickaxe(), new MeleeWeapon("47"), ItemRegistry.Create("(O)472", 15) });
        while (Items.Count < MaxItems) Items.Add(null);
    }

    public bool IsSitting() => isSitting.Value;
    /// <summary>
    /// Always false in this stub, unlike Stardew Valley, where it is true while the farmer is
    /// riding a horse.
    /// </summary>
    public bool isRidingHorse() => false;

    public static void useTool(Farmer who)
        => (who.toolBeingUsed ?? who.CurrentTool)?.DoFunction(who.currentLocation, (int)who.lastClick.X, (int)who.lastClick.Y, 1, who);

    public bool couldInventoryAcceptThisItem(Item item)
        => Items.Count < MaxItems || Items.Any(i => i == null || i.canStackWith(item) && i.Stack + item.Stack <= i.maximumStackSize());

    public bool addItemToInventoryBool(Item item, bool makeActiveObject = false)
        => couldInventoryAcceptThisItem(item) && addItemToInventory(item) == null;

    public Item? addItemToInventory(Item item)
    {
        int count = item.Stack;
        foreach (var slot in Items.Where(i => i != null && i != item && i.canStackWith(item)))
        {
            int add = Math.Min(item.Stack, slot.maximumStackSize() - slot.Stack);
            slot.Stack += add;
            item.Stack -= add;
        }
        int free = Items.IndexOf(null);
        if (item.Stack > 0 && free >= 0) Items[free] = item;
        else if (item.Stack > 0 && Items.Count < MaxItems) Items.Add(item);
        int left = Items.Contains(item) ? 0 : item.Stack;
        if (count > left && this == Game1.player) Console.WriteLine($"[hud] +{count - left} {item.DisplayName}");
        return left > 0 ? item : null;
    }

    public void reduceActiveItemByOne()
    {
        var item = CurrentItem;
        if (item == null || --item.Stack > 0) return;
        if (item == TemporaryItem) TemporaryItem = null;
        else Items[CurrentToolIndex] = null;
    }

    /// <summary>
    /// Only adds to the skill's experience counter in this stub, with no level-up check, while the
    /// game also raises the skill level once a threshold is passed.
    /// </summary>
    public void gainExperience(int which, int howMuch) => experiencePoints[which] += howMuch;

    /// <summary>
    /// Points are only kept from dropping below zero here, while the game also caps them at a
    /// maximum for the relationship.
    /// </summary>
    public void changeFriendship(int amount, NPC n)
    {
        if (!friendshipData.TryGetValue(n.Name, out var friendship)) friendshipData[n.Name] = friendship = new Friendship();
        friendship.Points = Math.Max(0, friendship.Points + amount);
    }
}

public class NPC : Character
{
    public string Line;

    public NPC(string name, Vector2 tile, string line)
    {
        Name = name;
        Position = tile * 64;
        Line = line;
    }

    public bool checkAction(Farmer who, GameLocation l)
    {
        if (!who.friendshipData.TryGetValue(Name, out var friendship) || !friendship.TalkedToToday)
        {
            who.changeFriendship(20, this);
            who.friendshipData[Name].TalkedToToday = true;
        }
        Game1.activeClickableMenu = new DialogueBox($"{Name}: {Line.Replace("@", who.Name)}");
        return true;
    }
}

public class FarmAnimal : Character
{
    public readonly NetLong myID = new();
    public readonly NetBool wasPet = new();

    /// <summary>
    /// The type and owner arguments are ignored in this stub; the game's constructor uses them to
    /// set the animal's type and owner.
    /// </summary>
    public FarmAnimal(string type, long id, long ownerID) => myID.Value = id;
}

public class Friendship
{
    public int Points { get; set; }
    public bool TalkedToToday { get; set; }
}

public class AnimatedSprite
{
    public delegate void endOfAnimationBehavior(Farmer who);
}

public class FarmerSprite : AnimatedSprite
{
    public struct AnimationFrame(int frame, int milliseconds, bool secondaryArm, bool flip, endOfAnimationBehavior frameBehavior = null, bool behaviorAtEndOfFrame = false)
    {
        public int frame = frame, milliseconds = milliseconds;
        public bool secondaryArm = secondaryArm, flip = flip, behaviorAtEndOfFrame = behaviorAtEndOfFrame;
        public endOfAnimationBehavior frameBehavior = frameBehavior;
    }

    private readonly Farmer owner;
    private AnimationFrame[] animation;
    private double elapsed;
    private bool started;
    public int currentAnimationIndex;

    public FarmerSprite(Farmer owner) => this.owner = owner;

    public void animateOnce(AnimationFrame[] animation)
    {
        this.animation = animation;
        currentAnimationIndex = 0;
        elapsed = 0;
        started = false;
    }

    internal void Update(double milliseconds)
    {
        elapsed += milliseconds;
        while (animation is { } current)
        {
            var frame = current[currentAnimationIndex];
            if (!started)
            {
                started = true;
                if (!frame.behaviorAtEndOfFrame) frame.frameBehavior?.Invoke(owner);
                if (current != animation) continue;
            }
            if (elapsed < frame.milliseconds) return;
            elapsed -= frame.milliseconds;
            if (frame.behaviorAtEndOfFrame) frame.frameBehavior?.Invoke(owner);
            if (current != animation) continue;
            started = false;
            if (++currentAnimationIndex < current.Length) continue;
            animation = null;
            currentAnimationIndex = 0;
            elapsed = 0;
            owner.UsingTool = false;
            owner.toolBeingUsed = null;
        }
    }
}

public class FarmerRenderer
{
    /// <summary>
    /// Draws only the hat in this stub, while the game's renderer also draws the farmer's hair and
    /// accessories.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void drawHairAndAccesories(SpriteBatch b, int facingDirection, Farmer who, Vector2 position, Vector2 origin, float scale, int currentFrame, float rotation, Color overrideColor, float layerDepth)
    {
        Hat hat = who.hat.Value;
        hat?.draw(b, position + origin, scale / 4f, 1f, layerDepth, facingDirection);
    }
}
