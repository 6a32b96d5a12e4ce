// Stand-in for V Rising's tile world (ProjectM.Tiles), game code that cannot be had here: the map's collision per tile.
// Water lies around the game's fishing spots (WaterRadius); everything else in the world's bounds is walkable ground
// at height 0.
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace ProjectM.Tiles
{
    [Flags]
    public enum MapCollisionFlags
    {
        None = 0,
        Water = 1,
        Wall = 2,
    }

    // Tag of the tile parts of a placed prefab.
    public struct TileModel : IComponentData { }

    public struct TileCell
    {
        public int2 Cell;
    }

    public struct TileLayer
    {
        internal TileWorld World;

        public MapCollisionFlags GetTile_MultiFlags_Expensive(TileCell cell, int2 cellTile, MapCollisionFlags flags) =>
            World.CollisionAt(new int2(cell.Cell.x * SpaceConversion.TilesPerCell + cellTile.x, cell.Cell.y * SpaceConversion.TilesPerCell + cellTile.y)) & flags;
    }

    public static class SpaceConversion
    {
        public const float TileSize = 0.5f;
        public const int TilesPerCell = 64;

        public static int2 WorldToTile(float3 position) =>
            new((int)MathF.Floor(position.x / TileSize), (int)MathF.Floor(position.z / TileSize));
    }

    public class TileWorld
    {
        // Half the width of the world, in metres: beyond it nothing is loaded.
        public const float WorldExtent = 4000f;

        // How far around a fishing spot the water reaches.
        public const float WaterRadius = 6f;

        private readonly World _world;

        internal TileWorld(World world) { _world = world; }

        public bool TryGetCellTileLayer(int2 tile, ref TileCell cell, ref TileLayer layer, ref int2 cellTile, bool mustBeLoaded)
        {
            if (MathF.Abs(tile.x * SpaceConversion.TileSize) > WorldExtent || MathF.Abs(tile.y * SpaceConversion.TileSize) > WorldExtent)
                return false;
            cell = new TileCell { Cell = new int2(FloorDiv(tile.x), FloorDiv(tile.y)) };
            cellTile = new int2(tile.x - cell.Cell.x * SpaceConversion.TilesPerCell, tile.y - cell.Cell.y * SpaceConversion.TilesPerCell);
            layer = new TileLayer { World = this };
            return true;
        }

        public bool TryGetGameplayHeight(ref float3 position, out float height, bool mustBeInBounds = true)
        {
            height = 0;
            if (mustBeInBounds && (MathF.Abs(position.x) > WorldExtent || MathF.Abs(position.z) > WorldExtent))
                return false;
            return true;
        }

        internal MapCollisionFlags CollisionAt(int2 tile)
        {
            var point = new float2((tile.x + 0.5f) * SpaceConversion.TileSize, (tile.y + 0.5f) * SpaceConversion.TileSize);
            foreach (float3 spot in Fishing.SpotPositions(_world))
                if (math.distance(spot.xz, point) <= WaterRadius)
                    return MapCollisionFlags.Water;
            return MapCollisionFlags.None;
        }

        private static int FloorDiv(int value) => (int)MathF.Floor(value / (float)SpaceConversion.TilesPerCell);
    }
}
