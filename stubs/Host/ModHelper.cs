// Stand-in of SMAPI's mod helpers (not SMAPI's code): events, commands, content, config, translations, messages, input and log for the one loaded mod.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;

[assembly: InternalsVisibleTo("LorvoTix.Tests")]

namespace StardewModdingAPI.Host;

internal sealed class ModEvents : IModEvents
{
    public ContentEvents Content { get; } = new();
    public DisplayEvents Display { get; } = new();
    public GameLoopEvents GameLoop { get; } = new();
    public InputEvents Input { get; } = new();
    public MultiplayerEvents Multiplayer { get; } = new();
    public PlayerEvents Player { get; } = new();
    public WorldEvents World { get; } = new();
}

internal sealed class ModHelper(string directoryPath, IManifest manifest)
    : IModHelper, ICommandHelper, IModContentHelper, IMultiplayerHelper, IInputHelper, ITranslationHelper
{
    internal static readonly JsonSerializerSettings Json = new() { Formatting = Formatting.Indented, ObjectCreationHandling = ObjectCreationHandling.Replace, Converters = { new KeybindListConverter() } };
    internal readonly Dictionary<string, Action<string, string[]>> Commands = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string>? Translations;

    public string DirectoryPath => directoryPath;
    public IModEvents Events { get; } = new ModEvents();
    public ICommandHelper ConsoleCommands => this;
    public IModContentHelper ModContent => this;
    public IMultiplayerHelper Multiplayer => this;
    public IInputHelper Input => this;
    public ITranslationHelper Translation => this;

    public TConfig ReadConfig<TConfig>() where TConfig : class, new()
    {
        string path = Path.Combine(directoryPath, "config.json");
        TConfig config = File.Exists(path) ? JsonConvert.DeserializeObject<TConfig>(File.ReadAllText(path), Json) ?? new() : new();
        WriteConfig(config);
        return config;
    }

    public void WriteConfig<TConfig>(TConfig config) where TConfig : class, new()
        => File.WriteAllText(Path.Combine(directoryPath, "config.json"), JsonConvert.SerializeObject(config, Json));

    /// <summary>
    /// The documentation argument is dropped here, while SMAPI keeps it for its help command. A
    /// name already added throws from Dictionary.Add, and names are compared ignoring case.
    /// </summary>
    public ICommandHelper Add(string name, string documentation, Action<string, string[]> callback)
    {
        Commands.Add(name, callback);
        return this;
    }

    public T Load<T>(string relativePath) where T : notnull
    {
        string path = Path.Combine(directoryPath, relativePath);
        if (typeof(T) != typeof(Texture2D)) return JsonConvert.DeserializeObject<T>(File.ReadAllText(path), Json);
        if (!File.Exists(path)) throw new FileNotFoundException($"Can't load {relativePath}: no such file.", path);
        // SMAPI reads the image into a real texture, but here the Texture2D's constructor never
        // runs, so it has no pixel data or graphics device. Its finalizer is suppressed.
        object texture = RuntimeHelpers.GetUninitializedObject(typeof(Texture2D));
        GC.SuppressFinalize(texture);
        return (T)texture;
    }

    public void SendMessage<TMessage>(TMessage message, string messageType, string[]? modIDs = null, long[]? playerIDs = null)
    {
        if (modIDs == null || modIDs.Contains(manifest.UniqueID))
            GameHost.Messages.Enqueue((new ModMessageReceivedEventArgs { FromModID = manifest.UniqueID, FromPlayerID = StardewValley.Game1.player.UniqueMultiplayerID, Type = messageType, Json = JsonConvert.SerializeObject(message, Json) }, Context.ScreenId, playerIDs));
    }

    public ICursorPosition GetCursorPosition() => GameHost.Cursor;

    public void SuppressActiveKeybinds(KeybindList keybindList)
    {
        foreach (SButton[] bind in keybindList.Keybinds.Where(bind => bind.All(GameHost.ButtonsDown.Contains)))
            GameHost.ButtonsDown.ExceptWith(bind);
    }

    public Translation Get(string key)
    {
        // Only i18n/default.json is read, once. The game's current locale is ignored, unlike
        // SMAPI, which prefers that locale's file and falls back to default.
        string path = Path.Combine(directoryPath, "i18n", "default.json");
        Translations ??= File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) : new();
        return new Translation(key, Translations.GetValueOrDefault(key));
    }
}

internal sealed class Monitor(string source) : IMonitor
{
    private readonly HashSet<string> Logged = new();
    public void Log(string message, LogLevel level = LogLevel.Trace) => Console.WriteLine($"[{source}] [{level}] {message}");
    public void LogOnce(string message, LogLevel level = LogLevel.Trace)
    {
        if (Logged.Add($"{level}:{message}")) Log(message, level);
    }
}

internal sealed class Manifest : IManifest
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string Author { get; set; }
    public string Version { get; set; }
    public string? MinimumApiVersion { get; set; }
    public string? MinimumGameVersion { get; set; }
    public string EntryDll { get; set; }
    public string[]? UpdateKeys { get; set; }
    public string UniqueID { get; set; }
    [JsonExtensionData] public IDictionary<string, object?> ExtraFields { get; set; } = new Dictionary<string, object?>();
    ISemanticVersion IManifest.Version => new SemanticVersion(Version);
    ISemanticVersion? IManifest.MinimumApiVersion => MinimumApiVersion is null ? null : new SemanticVersion(MinimumApiVersion);
    ISemanticVersion? IManifest.MinimumGameVersion => MinimumGameVersion is null ? null : new SemanticVersion(MinimumGameVersion);
    /// <summary>
    /// Content-pack and dependency entries in the JSON are not read: these always give null and an
    /// empty array, unlike SMAPI.
    /// </summary>
    IManifestContentPackFor? IManifest.ContentPackFor => null;
    IManifestDependency[] IManifest.Dependencies => [];
}

internal sealed record SemanticVersion(string Text) : ISemanticVersion
{
    public override string ToString() => Text;
}

internal sealed class KeybindListConverter : JsonConverter<KeybindList>
{
    public override KeybindList ReadJson(JsonReader reader, Type objectType, KeybindList existingValue, bool hasExistingValue, JsonSerializer serializer) => KeybindList.Parse((string)reader.Value ?? "");
    public override void WriteJson(JsonWriter writer, KeybindList value, JsonSerializer serializer) => writer.WriteValue(value.ToString());
}
