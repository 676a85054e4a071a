// Stand-in of SMAPI's console program (not SMAPI's code): loads the mod folder, starts a new world and runs the typed lines.
namespace StardewModdingAPI.Host;

public static class Program
{
    public static void Main(string[] args)
    {
        GameHost.LoadMod(args.Length > 0 ? args[0] : "LorvoTix/bin/Debug/net10.0");
        GameHost.StartWorld();
        for (string? line; (line = Console.ReadLine()) != null;)
        {
            if (Console.IsInputRedirected) Console.WriteLine("> " + line);
            try { if (!GameHost.Run(line)) break; }
            catch (Exception ex) { Console.WriteLine($"[SMAPI] [Error] {ex.GetType().Name}: {ex.Message}"); }
        }
    }
}
