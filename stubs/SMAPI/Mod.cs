// Stand-in of SMAPI's mod API (not SMAPI's code): Mod, helpers, manifest, context, buttons and assets, only what LorvoTix calls.
using Microsoft.Xna.Framework;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;

namespace StardewModdingAPI;

public abstract class Mod
{
    public IModHelper Helper { get; internal set; }
    public IMonitor Monitor { get; internal set; }
    public IManifest ModManifest { get; internal set; }
    public abstract void Entry(IModHelper helper);
    public virtual object? GetApi() => null;
}

public interface IModHelper
{
    string DirectoryPath { get; }
    IModEvents Events { get; }
    ICommandHelper ConsoleCommands { get; }
    IModContentHelper ModContent { get; }
    IMultiplayerHelper Multiplayer { get; }
    IInputHelper Input { get; }
    ITranslationHelper Translation { get; }
    TConfig ReadConfig<TConfig>() where TConfig : class, new();
    void WriteConfig<TConfig>(TConfig config) where TConfig : class, new();
}

public interface ICommandHelper { ICommandHelper Add(string name, string documentation, Action<string, string[]> callback); }
public interface IModContentHelper { T Load<T>(string relativePath) where T : notnull; }
public interface IMultiplayerHelper { void SendMessage<TMessage>(TMessage message, string messageType, string[]? modIDs = null, long[]? playerIDs = null); }

public interface IInputHelper
{
    ICursorPosition GetCursorPosition();
    void SuppressActiveKeybinds(KeybindList keybindList);
}

public interface ITranslationHelper { Translation Get(string key); }

public class Translation
{
    private readonly string Text;
    internal Translation(string key, string? text) => Text = text ?? $"(no translation:{key})";
    public override string ToString() => Text;
    public static implicit operator string(Translation translation) => translation.Text;
}

public interface IMonitor
{
    void Log(string message, LogLevel level = LogLevel.Trace);
    void LogOnce(string message, LogLevel level = LogLevel.Trace);
}

public enum LogLevel { Trace, Debug, Info, Warn, Error, Alert }

public interface IManifest
{
    string Name { get; }
    string Description { get; }
    string Author { get; }
    ISemanticVersion Version { get; }
    ISemanticVersion? MinimumApiVersion { get; }
    ISemanticVersion? MinimumGameVersion { get; }
    string EntryDll { get; }
    IManifestContentPackFor? ContentPackFor { get; }
    IManifestDependency[] Dependencies { get; }
    string[]? UpdateKeys { get; }
    string UniqueID { get; }
    IDictionary<string, object?> ExtraFields { get; }
}

public interface ISemanticVersion { }
public interface IManifestContentPackFor { }
public interface IManifestDependency { }

public static class Context
{
    public static bool IsWorldReady { get; internal set; }
    public static bool IsMainPlayer => Game1.player == Game1.MasterPlayer;
    public static bool IsPlayerFree => IsWorldReady && Game1.activeClickableMenu == null && !Game1.dialogueUp && Game1.player.CanMove;
    public static int ScreenId { get; internal set; }
}

/// <summary>
/// Members are numbered in order from zero. SMAPI's values follow XNA key codes, with separate
/// ranges for mouse and controller buttons, so numeric values differ.
/// </summary>
public enum SButton
{
    None, MouseLeft, MouseRight, MouseMiddle, MouseX1, MouseX2,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    D0, D1, D2, D3, D4, D5, D6, D7, D8, D9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    Back, Tab, Enter, Escape, Space, PageUp, PageDown, End, Home, Left, Up, Right, Down, Insert, Delete,
    LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, OemPlus, OemMinus, OemComma, OemPeriod,
    ControllerA, ControllerB, ControllerX, ControllerY, ControllerBack, ControllerStart, DPadUp, DPadDown, DPadLeft, DPadRight,
    LeftShoulder, RightShoulder, LeftTrigger, RightTrigger, LeftStick, RightStick
}

public static class SButtonExtensions
{
    /// <summary>
    /// Fixed buttons stand in here, while SMAPI checks the player's configured bindings in the game
    /// options. The same holds for the use-tool check below.
    /// </summary>
    public static bool IsActionButton(this SButton input) => input is SButton.MouseRight or SButton.X or SButton.ControllerA;
    public static bool IsUseToolButton(this SButton input) => input is SButton.MouseLeft or SButton.C or SButton.ControllerX;
}

public interface ICursorPosition
{
    Vector2 Tile { get; }
    Vector2 GrabTile { get; }
}

public interface IMultiplayerPeer { long PlayerID { get; } }
public interface IAssetName { bool IsEquivalentTo(string assetName); }
public interface IAssetData { IAssetDataForDictionary<TKey, TValue> AsDictionary<TKey, TValue>(); }
public interface IAssetDataForDictionary<TKey, TValue> { IDictionary<TKey, TValue> Data { get; } }
