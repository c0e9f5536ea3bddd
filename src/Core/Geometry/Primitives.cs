using System.Collections.Generic;

namespace Orca.Core.Geometry
{
    /// <summary>
    /// Stock triangle generators. Vertices are used as-is (no normalization).
    /// </summary>
    public static class Primitives
    {
        /// <summary>Axis-aligned box, two triangles per face (12 total). Outward winding.</summary>
        public static List<Triangle> Box(Vec3 min, Vec3 max, int materialIndex = 0, int elementId = 0)
        {
            var v000 = new Vec3(min.X, min.Y, min.Z);
            var v100 = new Vec3(max.X, min.Y, min.Z);
            var v010 = new Vec3(min.X, max.Y, min.Z);
            var v110 = new Vec3(max.X, max.Y, min.Z);
            var v001 = new Vec3(min.X, min.Y, max.Z);
            var v101 = new Vec3(max.X, min.Y, max.Z);
            var v011 = new Vec3(min.X, max.Y, max.Z);
            var v111 = new Vec3(max.X, max.Y, max.Z);

            var tris = new List<Triangle>(12);
            // Each quad is wound a, b, c, d so its normal points outward. For -Z,
            // (v010−v000)×(v100−v000) points along −Z.
            AddQuad(tris, v000, v010, v110, v100, materialIndex, elementId);         // -Z
            AddQuad(tris, v001, v101, v111, v011, materialIndex, elementId);         // +Z
            AddQuad(tris, v000, v100, v101, v001, materialIndex, elementId);         // -Y
            AddQuad(tris, v010, v011, v111, v110, materialIndex, elementId);         // +Y
            AddQuad(tris, v000, v001, v011, v010, materialIndex, elementId);         // -X
            AddQuad(tris, v100, v110, v111, v101, materialIndex, elementId);         // +X
            return tris;
        }

        /// <summary>
        /// The quad is split along diagonal a–c. The vertices must be in order around the quad or
        /// the two triangles will overlap.
        /// </summary>
        private static void AddQuad(List<Triangle> tris, Vec3 a, Vec3 b, Vec3 c, Vec3 d,
            int materialIndex, int elementId)
        {
            tris.Add(new Triangle(a, b, c, materialIndex, elementId));
            tris.Add(new Triangle(a, c, d, materialIndex, elementId));
        }
    }
}
