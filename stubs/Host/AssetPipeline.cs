// Stand-in of SMAPI's content pipeline (not SMAPI's code): raises Content.AssetRequested for a loaded asset and applies the mod's loads and edits.
using StardewModdingAPI.Events;

namespace StardewModdingAPI.Host;

public static class AssetPipeline
{
    public static object Apply(string assetName, object data)
    {
        if (GameHost.Helper == null) return data;
        AssetRequestedEventArgs args = new() { NameWithoutLocale = new AssetName(assetName) };
        GameHost.Raise(GameHost.Events.Content, "AssetRequested", args, Context.ScreenId);
        if (args.Loader != null) data = args.Loader();
        foreach (Action<IAssetData> edit in args.Edits) edit(new AssetData(data));
        return data;
    }

    private sealed record AssetName(string Name) : IAssetName
    {
        public bool IsEquivalentTo(string assetName) => string.Equals(Name.Replace('\\', '/'), assetName?.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase);
        public override string ToString() => Name;
    }

    private sealed class AssetData(object data) : IAssetData
    {
        /// <summary>
        /// Edits reach only dictionary assets, unlike SMAPI's IAssetData, which also offers image,
        /// map and data views.
        /// </summary>
        public IAssetDataForDictionary<TKey, TValue> AsDictionary<TKey, TValue>() => new DictionaryData<TKey, TValue>((IDictionary<TKey, TValue>)data);
    }

    private sealed record DictionaryData<TKey, TValue>(IDictionary<TKey, TValue> Data) : IAssetDataForDictionary<TKey, TValue>;
}
