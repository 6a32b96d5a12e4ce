using System.Runtime.CompilerServices;
using ProjectM.Tiles;
using Unity.Mathematics;

namespace DeepRising.Server;

/// <summary>
/// The game's terrain data: ProjectM.Tiles.TileWorld, the collision in the map
/// chunks and the way a point in the world is translated to a tile.
/// </summary>
static class Terrain
{
    /// <summary>
    /// All collision bits.
    /// </summary>
    const MapCollisionFlags AllCollisionFlags = (MapCollisionFlags)0xFF;

    /// <summary>
    /// The collision at a point in the world, in the map chunk its tile belongs
    /// to, or null when that chunk is not loaded.
    /// </summary>
    public static MapCollisionFlags? CollisionAt(float3 position)
    {
        var tileWorld = Core.GameManager.TileWorld;
        var tile = SpaceConversion.WorldToTile(position);
        TileCell cell = default;
        TileLayer tileLayer = default;
        int2 cellTile = default;
        // A failed lookup means the chunk is not loaded, so no flags are read.
        if (!tileWorld.TryGetCellTileLayer(tile, ref cell, ref tileLayer, ref cellTile, true))
            return null;

        // The 0xFF mask returns every collision bit.
        return tileLayer.GetTile_MultiFlags_Expensive(cell, cellTile, AllCollisionFlags);
    }

    /// <summary>True when the lowest collision bit is clear at the point.</summary>
    public static bool IsWalkable(float3 position)
    {
        var collision = CollisionAt(position);
        // An unloaded chunk gives null and counts as not walkable. Only bit 0 is tested, so other
        // collision bits never block.
        return collision.HasValue && ((int)collision.Value & 1) == 0;
    }
}
