using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.Menus;

namespace BillboardTV;

// The Treasure Machine: spends a token on a spin, turns the reels, then collects the reward.
internal sealed class TreasureSlotMenu : IClickableMenu
{
    private const int FirstStopTick = 60, ReelStopGap = 20;
    private readonly TreasureHuntManager Manager;
    private readonly ClickableComponent SpinButton;
    private readonly ClickableComponent[] Reels = new ClickableComponent[3];
    private TreasureRewardTier? SpinningTier;
    private int Tokens, Ticks;
    private bool Busy;
    private string Message = "";

    public TreasureSlotMenu(TreasureHuntManager manager)
        : base(Game1.uiViewport.Width / 2 - 320, Game1.uiViewport.Height / 2 - 240, 640, 480)
    {
        Manager = manager;
        Tokens = manager.GetVisibleTokenCount();
        allClickableComponents = [];
        for (int i = 0; i < Reels.Length; i++)
            allClickableComponents.Add(Reels[i] = new ClickableComponent(new Rectangle(xPositionOnScreen + 128 + i * 144, yPositionOnScreen + 128, 96, 96), TreasureEconomy.GetSpinningReelSymbols()[i]));
        allClickableComponents.Add(SpinButton = new ClickableComponent(new Rectangle(xPositionOnScreen + 224, yPositionOnScreen + 320, 192, 80), "spin", "Spin"));
    }

    private bool CanSpin => !Busy && TreasureEconomy.CanStartSpin(Tokens, Manager.HasReservedReward());

    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        if (!Busy && SpinButton.containsPoint(x, y)) Manager.RequestSpin(this);
    }

    internal void SetWaiting() => Busy = true;

    internal void SetClaimWaiting() => Busy = true;

    internal void AcceptSpinStarted(string message, string rewardTier, bool error, int tokens)
    {
        Tokens = tokens;
        Show(message, error);
        // A successful start leaves Busy set until AcceptReward, so the reels finish before
        // another spin can begin.
        if (error) Busy = false;
        else { SpinningTier = Enum.Parse<TreasureRewardTier>(rewardTier); Ticks = 0; }
    }

    internal void AcceptReward(string message, bool error, int tokens)
    {
        Tokens = tokens;
        Busy = false;
        Show(message, error);
    }

    private void Show(string message, bool error)
    {
        Message = message;
        Game1.addHUDMessage(new HUDMessage(message, error ? HUDMessage.error_type : HUDMessage.newQuest_type));
    }

    public override void update(GameTime time)
    {
        if (SpinningTier is not { } tier) return;
        Ticks++;
        IReadOnlyList<string> spinning = TreasureEconomy.GetSpinningReelSymbols(), result = TreasureEconomy.GetResultReelSymbols(tier);
        for (int i = 0; i < Reels.Length; i++)
            Reels[i].name = Ticks < FirstStopTick + i * ReelStopGap ? spinning[(Ticks / 4 + i * 2) % spinning.Count] : result[i];
        // The claim waits until the last reel stops at tick 100.
        if (Ticks < FirstStopTick + (Reels.Length - 1) * ReelStopGap) return;
        // Clearing the tier first means later updates return at once, so the claim is requested
        // only once per spin.
        SpinningTier = null;
        Manager.RequestRewardClaim(this);
    }

    public override void draw(SpriteBatch b)
    {
        b.Draw(Manager.GetMachineUiFrame(), new Rectangle(xPositionOnScreen, yPositionOnScreen, width, height), Color.White);
        b.DrawString(Game1.dialogueFont, $"Treasure tokens: {Tokens}", new Vector2(xPositionOnScreen + 48, yPositionOnScreen + 48), Game1.textColor);
        foreach (ClickableComponent reel in Reels)
        {
            var item = ItemRegistry.GetDataOrErrorItem(reel.name);
            b.Draw(item.GetTexture(), reel.bounds, item.GetSourceRect(), Color.White);
        }
        b.DrawString(Game1.smallFont, Message, new Vector2(xPositionOnScreen + 48, yPositionOnScreen + 256), Game1.textColor);
        b.Draw(Game1.staminaRect, SpinButton.bounds, CanSpin ? Color.Gold : Color.Gray);
        b.DrawString(Game1.dialogueFont, SpinButton.label, new Vector2(SpinButton.bounds.X + 48, SpinButton.bounds.Y + 20), Game1.textColor);
        drawMouse(b);
    }
}
