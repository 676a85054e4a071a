// Stand-in of SMAPI's utilities (not SMAPI's code): PerScreen values and keybind lists.
namespace StardewModdingAPI.Utilities;

public class PerScreen<T>(Func<T> createNewState)
{
    private readonly Dictionary<int, T> States = new();
    public T Value
    {
        get => States.TryGetValue(Context.ScreenId, out T value) ? value : States[Context.ScreenId] = createNewState();
        set => States[Context.ScreenId] = value;
    }
}

public class KeybindList
{
    internal readonly SButton[][] Keybinds;
    public KeybindList(SButton singleKey) => Keybinds = [[singleKey]];
    private KeybindList(SButton[][] keybinds) => Keybinds = keybinds;

    public static KeybindList Parse(string input) => new(input.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Where(bind => bind != "None").Select(bind => bind.Split('+', StringSplitOptions.TrimEntries).Select(Enum.Parse<SButton>).ToArray()).ToArray());

    /// <summary>
    /// True while every button of some keybind is down, not only on the tick it becomes pressed as
    /// in SMAPI.
    /// </summary>
    public bool JustPressed() => Keybinds.Any(bind => bind.All(Host.GameHost.ButtonsDown.Contains));

    public override string ToString() => Keybinds.Length == 0 ? "None" : string.Join(", ", Keybinds.Select(bind => string.Join(" + ", bind)));
}
