/*
 * Combines geometry and materials into a scene that rays can be traced against. The constructor
 * checks that all materials share one band count and that every triangle's MaterialIndex points at
 * an existing material. It then builds the ray acceleration structure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Orca.Core.Geometry;

namespace Orca.Core.Scenes;

public sealed class SoundScene
{
    public Triangle[] Triangles { get; }
    public Material[] Materials { get; }
    public IRayAccel Accel { get; }
    public int BandCount { get; }

    public SoundScene(
        IEnumerable<Triangle> triangles,
        IEnumerable<Material> materials,
        double bvhTolerance = 0.0,
        AccelKind accel = AccelKind.UniformGrid)
    {
        // Each enumerable is read once into an array here. An empty triangle list is accepted.
        Triangles = triangles.ToArray();
        Materials = materials.ToArray();
        if (Materials.Length == 0)
            throw new ArgumentException("No materials at all.", nameof(materials));

        BandCount = Materials[0].BandCount;
        foreach (Material m in Materials)
            if (m.BandCount != BandCount)
                throw new ArgumentException("Band counts differ between materials.");

        foreach (Triangle t in Triangles)
            if (t.MaterialIndex < 0 || t.MaterialIndex >= Materials.Length)
                throw new ArgumentException(
                    $"Triangle MaterialIndex {t.MaterialIndex} is out of range.");

        // bvhTolerance only matters for the Bvh branch; the grid path ignores it.
        Accel = accel switch
        {
            AccelKind.UniformGrid => TriangleGrid.Build(Triangles, 8.0, 8000000),
            _ => Bvh.Build(Triangles, bvhTolerance),
        };
    }

    /// <summary>
    /// Triangle indices outside the array throw; the stored MaterialIndex is always valid.
    /// </summary>
    public Material MaterialOf(int triangleIndex) =>
        Materials[Triangles[triangleIndex].MaterialIndex];
}
