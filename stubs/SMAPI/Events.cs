// Stand-in of SMAPI's events (not SMAPI's code): the event groups and arguments LorvoTix uses; the host raises them.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;

namespace StardewModdingAPI.Events;

public interface IModEvents
{
    ContentEvents Content { get; }
    DisplayEvents Display { get; }
    GameLoopEvents GameLoop { get; }
    InputEvents Input { get; }
    MultiplayerEvents Multiplayer { get; }
    PlayerEvents Player { get; }
    WorldEvents World { get; }
}

public sealed class ContentEvents { public event EventHandler<AssetRequestedEventArgs> AssetRequested; }

public sealed class DisplayEvents
{
    public event EventHandler<RenderedWorldEventArgs> RenderedWorld;
    public event EventHandler<RenderedActiveMenuEventArgs> RenderedActiveMenu;
    public event EventHandler<RenderedEventArgs> Rendered;
}

public sealed class GameLoopEvents
{
    public event EventHandler<SaveLoadedEventArgs> SaveLoaded;
    public event EventHandler<ReturnedToTitleEventArgs> ReturnedToTitle;
    public event EventHandler<DayStartedEventArgs> DayStarted;
    public event EventHandler<TimeChangedEventArgs> TimeChanged;
    public event EventHandler<UpdateTickedEventArgs> UpdateTicked;
    public event EventHandler<OneSecondUpdateTickedEventArgs> OneSecondUpdateTicked;
    public event EventHandler<SavingEventArgs> Saving;
}

public sealed class InputEvents
{
    public event EventHandler<ButtonPressedEventArgs> ButtonPressed;
    public event EventHandler<ButtonsChangedEventArgs> ButtonsChanged;
}

public sealed class MultiplayerEvents
{
    public event EventHandler<PeerConnectedEventArgs> PeerConnected;
    public event EventHandler<PeerDisconnectedEventArgs> PeerDisconnected;
    public event EventHandler<ModMessageReceivedEventArgs> ModMessageReceived;
}

public sealed class PlayerEvents { public event EventHandler<WarpedEventArgs> Warped; }
public sealed class WorldEvents { public event EventHandler<ObjectListChangedEventArgs> ObjectListChanged; }

/// <summary>
/// Only Exclusive exists here. SMAPI also has Low, Medium and High.
/// </summary>
public enum AssetLoadPriority { Exclusive = int.MaxValue }

public class AssetRequestedEventArgs : EventArgs
{
    internal readonly List<Action<IAssetData>> Edits = new();
    internal Func<object>? Loader;
    public IAssetName NameWithoutLocale { get; internal init; }
    public void Edit(Action<IAssetData> apply) => Edits.Add(apply);
    /// <summary>
    /// The priority is ignored, and a later call replaces an earlier loader. SMAPI weighs
    /// priorities and reports conflicting exclusive loads.
    /// </summary>
    public void LoadFrom(Func<object> load, AssetLoadPriority priority) => Loader = load;
}

public class RenderedWorldEventArgs : EventArgs { public SpriteBatch SpriteBatch { get; internal init; } }
public class RenderedActiveMenuEventArgs : EventArgs { public SpriteBatch SpriteBatch { get; internal init; } }
public class RenderedEventArgs : EventArgs { }
public class SaveLoadedEventArgs : EventArgs { }
public class ReturnedToTitleEventArgs : EventArgs { }
public class DayStartedEventArgs : EventArgs { }
public class SavingEventArgs : EventArgs { }
public class OneSecondUpdateTickedEventArgs : EventArgs { }
public class TimeChangedEventArgs : EventArgs { public int NewTime { get; internal init; } }

public class UpdateTickedEventArgs : EventArgs
{
    internal uint Ticks;
    public bool IsMultipleOf(uint number) => Ticks % number == 0;
}

public class ButtonPressedEventArgs : EventArgs
{
    public SButton Button { get; internal init; }
    public ICursorPosition Cursor { get; internal init; }
}

/// <summary>
/// Holds only the cursor. SMAPI's arguments also list the pressed, held and released buttons.
/// </summary>
public class ButtonsChangedEventArgs : EventArgs
{
    public ICursorPosition Cursor { get; internal init; }
}

public class PeerConnectedEventArgs : EventArgs { public IMultiplayerPeer Peer { get; internal init; } }
public class PeerDisconnectedEventArgs : EventArgs { public IMultiplayerPeer Peer { get; internal init; } }

public class ModMessageReceivedEventArgs : EventArgs
{
    internal string Json;
    public string FromModID { get; internal init; }
    public long FromPlayerID { get; internal init; }
    public string Type { get; internal init; }
    public TModel ReadAs<TModel>() => Newtonsoft.Json.JsonConvert.DeserializeObject<TModel>(Json);
}

public class WarpedEventArgs : EventArgs
{
    public Farmer Player { get; internal init; }
    public GameLocation NewLocation { get; internal init; }
    public bool IsLocalPlayer { get; internal init; }
}

public class ObjectListChangedEventArgs : EventArgs
{
    public GameLocation Location { get; internal init; }
    public IEnumerable<KeyValuePair<Vector2, StardewValley.Object>> Added { get; internal init; }
    public IEnumerable<KeyValuePair<Vector2, StardewValley.Object>> Removed { get; internal init; }
}
