// Stand-in of xTile (not the real library): maps built in code with layers, tiles and tile properties.
namespace xTile
{
    using xTile.Layers;
    public class Map
    {
        public List<Layer> Layers { get; } = new();
        public Map(int width, int height) { foreach (var id in new[] { "Back", "Buildings", "Front" }) Layers.Add(new Layer(id, width, height)); }
        public Layer? GetLayer(string layerId) => Layers.FirstOrDefault(l => l.Id == layerId);
    }
}

namespace xTile.Layers
{
    using xTile.Tiles;
    public class Layer(string id, int width, int height)
    {
        public string Id { get; } = id;
        public int LayerWidth { get; } = width;
        public int LayerHeight { get; } = height;
        public TileArray Tiles { get; } = new(width, height);
    }
}

namespace xTile.Tiles
{
    public class TileSheet(string id) { public string Id { get; } = id; }
    public class Tile(string sheet, int index)
    {
        /// <summary>
        /// Each tile makes its own TileSheet from the id, whereas xTile tiles point to a sheet the
        /// map holds, so sheets here can be compared only by Id.
        /// </summary>
        public TileSheet TileSheet { get; } = new(sheet);
        public int TileIndex { get; set; } = index;
        public Dictionary<string, string> Properties { get; } = new();
    }
    public class TileArray(int width, int height)
    {
        private readonly Tile?[,] tiles = new Tile?[width, height];
        public Tile? this[int x, int y]
        {
            get => x >= 0 && y >= 0 && x < width && y < height ? tiles[x, y] : null;
            set => tiles[x, y] = value;
        }
    }
}

namespace xTile.Dimensions
{
    public struct Rectangle(int x, int y, int width, int height)
    {
        public int X = x, Y = y, Width = width, Height = height;
    }
    public struct Location(int x, int y)
    {
        public int X = x, Y = y;
    }
}
