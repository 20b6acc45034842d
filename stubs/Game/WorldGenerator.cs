// Stand-in for the game: WorldGenerator, which tells the biome at a point. This world is
// laid out in rings around the origin (Meadows, Black Forest, Swamp, Mountain, Plains, Mistlands),
// Deep North beyond z 6000, Ashlands beyond z -6000, Ocean past 10000 m; the host may lay areas of
// its own over that (m_areas, first match wins).
using System.Collections.Generic;
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;

    public class Area
    {
        public Vector3 m_center;
        public float m_radius;
        public Heightmap.Biome m_biome;
    }

    private readonly World m_world;
    public readonly List<Area> m_areas = new List<Area>();

    private WorldGenerator(World world)
    {
        m_world = world;
    }

    public static void Initialize(World world)
    {
        instance = new WorldGenerator(world);
    }

    public static void Deinitialize()
    {
        instance = null;
    }

    public int GetSeed()
    {
        return m_world != null ? m_world.m_seed : 0;
    }

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        return GetBiome(point.x, point.z);
    }

    public Heightmap.Biome GetBiome(float x, float z)
    {
        foreach (Area a in m_areas)
        {
            float dx = x - a.m_center.x, dz = z - a.m_center.z;
            if (dx * dx + dz * dz <= a.m_radius * a.m_radius) return a.m_biome;
        }
        float d = Mathf.Sqrt(x * x + z * z);
        if (d > 10000f) return Heightmap.Biome.Ocean;
        if (z > 6000f) return Heightmap.Biome.DeepNorth;
        if (z < -6000f) return Heightmap.Biome.AshLands;
        if (d < 1000f) return Heightmap.Biome.Meadows;
        if (d < 2000f) return Heightmap.Biome.BlackForest;
        if (d < 3000f) return Heightmap.Biome.Swamp;
        if (d < 4000f) return Heightmap.Biome.Mountain;
        if (d < 5000f) return Heightmap.Biome.Plains;
        return Heightmap.Biome.Mistlands;
    }
}
