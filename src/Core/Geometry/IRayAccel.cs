/*
 * Two ray-versus-triangle queries over mesh triangles: nearest hit, and occlusion up to a
 * distance.
 */
namespace Orca.Core.Geometry
{
    /// <summary>Ray intersection queries against the mesh triangles.</summary>
    public interface IRayAccel
    {
        bool NearestHit(in Vec3 origin, in Vec3 direction, int excludeTriangle, double minDistance, out int triangleIndex, out double distance);
        /// <summary>
        /// minDistance defaults to 1e-9 when omitted.
        /// </summary>
        bool IsOccluded(in Vec3 origin, in Vec3 direction, double maxDistance, double minDistance = 1e-9);
    }
}
