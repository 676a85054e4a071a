using System.Reflection;
using DalroVel.Shared;
using HarmonyLib;
using StardewModdingAPI;

namespace LorvoTix;

/// <summary>The LorvoTix host: applies its own features on one Harmony instance and hosts the module assemblies beside it.</summary>
public sealed class ModEntry : Mod
{
    /// <summary>
    /// These keys index Loaded and Failures and are what ValidationApi looks modules up by. Modules
    /// load in this order, and every one must load for the suite to pass.
    /// </summary>
    private static readonly ModuleDefinition[] Definitions = [new("AutomaticGates", "AutomaticGates.dll"), new("BillboardTV", "BillboardTV.dll"), new("BiggerBackpack", "BiggerBackpack.dll"), new("FriendsForever", "FriendsForever.dll"), new("DestroyableBushes", "DestroyableBushes.dll"), new("BetterRanching", "BetterRanching.dll")];
    private readonly Dictionary<string, Mod> Loaded = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> Failures = new(StringComparer.Ordinal);
    private SkullCavernElevatorManager SkullCavernElevator = null!;
    private TrellisPassThrough TrellisPassThrough = null!;
    private PierreStoreHours PierreStoreHours = null!;
    private PanEquipmentManager PanEquipment = null!;

    public override void Entry(IModHelper helper)
    {
        // Keyed by the manifest ID. The Skull Cavern validation checks patch ownership against
        // this same ID.
        Harmony harmony = new(this.ModManifest.UniqueID);
        this.SkullCavernElevator = new SkullCavernElevatorManager(helper, this.Monitor, this.ModManifest, harmony);
        this.TrellisPassThrough = new TrellisPassThrough(harmony);
        this.PierreStoreHours = new PierreStoreHours(harmony);
        this.PanEquipment = new PanEquipmentManager(helper, this.Monitor, harmony);
        helper.Events.Content.AssetRequested += (_, e) =>
        {
            if (e.NameWithoutLocale.IsEquivalentTo("Data/CraftingRecipes"))
                e.Edit(asset => CraftingRecipePolicy.Apply(asset.AsDictionary<string, string>().Data));
        };
        foreach (ModuleDefinition definition in Definitions)
            this.LoadModule(definition);
    }

    /// <summary>
    /// Each call builds a new ValidationApi, and Setup's results live on that instance. Setup and
    /// Verify must therefore run on the same returned object; the Loaded and Failures dictionaries
    /// are shared with the host.
    /// </summary>
    public override object? GetApi() => new ValidationApi(Definitions, this.Loaded, this.Failures, this.SkullCavernElevator, this.TrellisPassThrough, this.PierreStoreHours, this.PanEquipment);

    private void LoadModule(ModuleDefinition definition)
    {
        string path = Path.Combine(this.Helper.DirectoryPath, definition.AssemblyFile);
        try
        {
            if (!PackageFiles.FileExists(path))
                throw new FileNotFoundException($"{definition.AssemblyFile} isn't in the mod folder.");
            // Single throws when the assembly has zero or several concrete Mod subclasses. That is
            // recorded as a failure like any other.
            Type type = PackageFiles.LoadAssembly(path).GetTypes().Single(candidate => candidate.IsSubclassOf(typeof(Mod)) && !candidate.IsAbstract);
            Mod module = (Mod)Activator.CreateInstance(type)!;
            // The module is given the host's Helper, Monitor and manifest, so it runs under the
            // host's identity. These must be set before Entry, which may use them.
            foreach (string name in new[] { nameof(this.Helper), nameof(this.Monitor), nameof(this.ModManifest) })
            {
                PropertyInfo property = typeof(Mod).GetProperty(name)!;
                property.SetValue(module, property.GetValue(this));
            }
            module.Entry(this.Helper);
            // Added only after Entry returns; a module whose Entry throws appears in Failures
            // instead.
            this.Loaded[definition.Key] = module;
        }
        catch (Exception ex)
        {
            // The innermost exception's message is kept, so a wrapped failure reports its
            // underlying cause.
            this.Failures[definition.Key] = ex.GetBaseException().Message;
            this.Monitor.Log($"Couldn't load module {definition.Key}: {this.Failures[definition.Key]}", LogLevel.Error);
        }
    }
}

/// <summary>A hosted module: its key and the assembly in the mod folder that holds its one <see cref="Mod"/> subclass.</summary>
internal sealed record ModuleDefinition(string Key, string AssemblyFile);
