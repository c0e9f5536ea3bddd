using System;
using System.Collections.Generic;

namespace Orca.Core.Geometry
{
    /// <summary>
    /// Bounding volume hierarchy with Moller-Trumbore leaf intersection and an explicit
    /// (non-recursive) stack walk. Built once and read-only after construction, so it
    /// is thread-safe for queries. Stored as contiguous node arrays (no per-node
    /// object graph) for cache locality during the walk.
    /// </summary>
    public sealed class Bvh : IRayAccel
    {
        /// <summary>
        /// A leaf keeps at most two triangles, unless the node can't be split, in which case it
        /// becomes a larger leaf.
        /// </summary>
        private const int MaxLeafSize = 2;
        private const int BinCount = 16;
        /// <summary>
        /// Starting depth of the traversal stack. Each query grows it by doubling when a push would
        /// overflow it, so deep trees still work.
        /// </summary>
        private const int StackCapacity = 256;

        private readonly Triangle[] _triangles;
        /// <summary>
        /// Triangle indices are permuted in place during the build, so that every node covers the
        /// contiguous range [Start, Start+Count) of this array. The triangles themselves never
        /// move.
        /// </summary>
        private readonly int[] _order;
        private readonly double _tolerance;
        private readonly List<Node> _buildNodes = new List<Node>();

        /// <summary>
        /// Empty until Build finishes. Queries on an empty tree return false right away.
        /// </summary>
        private Node[] _nodes = Array.Empty<Node>();

        // Thread-static so a single Bvh instance can be queried from many tasks at once
        // with no per-ray allocation and no contention on shared query state.
        [ThreadStatic] private static int[] _stackNodes;
        [ThreadStatic] private static double[] _stackDists;

        private Bvh(Triangle[] triangles, double tolerance)
        {
            _triangles = triangles;
            _tolerance = tolerance;
            _order = new int[triangles.Length];
            for (int i = 0; i < _order.Length; i++) _order[i] = i;
        }

        /// <summary>
        /// Builds a BVH over <paramref name="triangles"/>. <paramref name="tolerance"/>
        /// inflates every box so a ray grazing an edge is never
        /// culled by a box that exactly touches it.
        /// </summary>
        public static Bvh Build(Triangle[] triangles, double tolerance = 0.0)
        {
            var bvh = new Bvh(triangles, tolerance);
            // With zero triangles there is no root node, and _nodes stays empty.
            if (triangles.Length > 0) bvh.BuildNode(0, triangles.Length);
            bvh._nodes = bvh._buildNodes.ToArray();
            // The build list is only scratch space. Only the flattened array is read after
            // construction.
            bvh._buildNodes.Clear();
            return bvh;
        }

        private int BuildNode(int start, int count)
        {
            // The parent's slot is reserved before its children are built, so the root is always
            // index 0 and a parent always has a lower index than its children.
            int nodeIndex = _buildNodes.Count;
            _buildNodes.Add(default);

            var bounds = Aabb.Empty;
            var centroidBounds = Aabb.Empty;
            for (int i = start; i < start + count; i++)
            {
                ref var tri = ref _triangles[_order[i]];
                bounds.Union(tri.Bounds);
                centroidBounds.Expand(tri.Centroid);
            }
            // Only the node box is inflated. The centroid bounds used to choose split planes stay
            // exact.
            bounds.Inflate(_tolerance);

            var node = new Node { Bounds = bounds, Left = -1, Right = -1, Start = start, Count = count };

            if (count > MaxLeafSize)
            {
                int axis = centroidBounds.LongestAxis();
                double cmin = centroidBounds.Min[axis];
                double extent = centroidBounds.Max[axis] - cmin;

                // If all centroids coincide on every axis there is nothing for SAH to
                // split; a median split still has to be attempted so pathological
                // input (many identical triangles) cannot recurse forever.
                int mid = -1;
                // An extent of zero would make BinOf divide by zero, so SAH only runs on a
                // measurable spread.
                if (extent > 1e-12)
                    mid = PartitionSah(start, count, axis, cmin, extent);

                // A split point at either end would leave one child empty. In that case the median
                // split is used instead.
                if (mid <= start || mid >= start + count)
                    mid = MedianSplit(start, count, axis);

                // Median split on count ≥ 3 always gives an interior index, so this only fails if
                // the median split itself fails. In that case the node remains a leaf with all its
                // triangles.
                if (mid > start && mid < start + count)
                {
                    node.Left = BuildNode(start, mid - start);
                    node.Right = BuildNode(mid, start + count - mid);
                    // Count 0 marks an interior node. Traversal checks Count > 0 to tell leaves
                    // from interior nodes.
                    node.Count = 0;
                }
            }

            _buildNodes[nodeIndex] = node;
            return nodeIndex;
        }

        private int PartitionSah(int start, int count, int axis, double cmin, double extent)
        {
            var binBounds = new Aabb[BinCount];
            var binCounts = new int[BinCount];
            for (int i = 0; i < BinCount; i++) binBounds[i] = Aabb.Empty;

            for (int i = start; i < start + count; i++)
            {
                ref var tri = ref _triangles[_order[i]];
                int b = BinOf(tri.Centroid[axis], cmin, extent);
                binCounts[b]++;
                binBounds[b].Union(tri.Bounds);
            }

            // Incremental sweeps rather than re-accumulating from scratch for every
            // candidate plane: one forward pass for left-side counts/areas, one
            // backward pass for right-side, then a single scan for the minimum cost.
            var rightArea = new double[BinCount];
            var rightCount = new int[BinCount];
            var acc = Aabb.Empty;
            int rc = 0;
            // rightArea[i] and rightCount[i] describe bins i through 15. Bin 0 is never on the
            // right side of any plane.
            for (int i = BinCount - 1; i >= 1; i--)
            {
                acc.Union(binBounds[i]);
                rc += binCounts[i];
                rightArea[i] = acc.SurfaceArea();
                rightCount[i] = rc;
            }

            double bestCost = double.PositiveInfinity;
            int bestPlane = -1;
            acc = Aabb.Empty;
            int lc = 0;
            for (int i = 0; i < BinCount - 1; i++)
            {
                acc.Union(binBounds[i]);
                lc += binCounts[i];
                // Skip degenerate planes that would leave either child empty; those
                // are the case handled by the median-split fallback upstream.
                if (lc == 0 || rightCount[i + 1] == 0) continue;

                // This is the surface-area heuristic without its constant terms. For example,
                // areas 4 and 6 with counts 3 and 5 give a cost of 4*3 + 6*5 = 42. Lower is
                // better.
                double cost = acc.SurfaceArea() * lc + rightArea[i + 1] * rightCount[i + 1];
                if (cost < bestCost)
                {
                    bestCost = cost;
                    bestPlane = i;
                }
            }

            if (bestPlane < 0) return -1;

            // This is a two-pointer partition. Triangles in bins ≤ bestPlane collect at the front.
            // lo ends at the first right-side index, and the non-empty checks above make it lie
            // strictly inside the range.
            int lo = start, hi = start + count - 1;
            while (lo <= hi)
            {
                // BinOf must use the same cmin and extent as the binning pass, so the partition
                // agrees with the counts the cost was computed from.
                if (BinOf(_triangles[_order[lo]].Centroid[axis], cmin, extent) <= bestPlane)
                {
                    lo++;
                }
                else
                {
                    int swap = _order[lo];
                    _order[lo] = _order[hi];
                    _order[hi] = swap;
                    hi--;
                }
            }

            return lo;
        }

        private static int BinOf(double c, double cmin, double extent)
        {
            // The centroid at cmin+extent maps to index 16, so it is clamped into the last bin.
            // For example, with extent 10, a centroid at offset 10 gives (10/10)*16 = 16, which is
            // stored as 15.
            int b = (int)((c - cmin) / extent * BinCount);
            if (b < 0) b = 0;
            if (b >= BinCount) b = BinCount - 1;
            return b;
        }

        private int MedianSplit(int start, int count, int axis)
        {
            // Sorting only this subrange keeps the other nodes' ranges intact.
            Array.Sort(_order, start, count, Comparer<int>.Create(
                (a, b) => _triangles[a].Centroid[axis].CompareTo(_triangles[b].Centroid[axis])));
            return start + count / 2;
        }

        // Near-zero ray components are clamped rather than allowed to produce inf/NaN
        // slab constants; 1/tiny is still a large finite number, so the slab test stays
        // correct for near-axis-aligned rays without any special-case branches.
        private static double SafeInv(double d)
            => d >= 0.0 ? 1.0 / Math.Max(d, 1e-30) : 1.0 / Math.Min(d, -1e-30);

        private static bool HitAabb(in Aabb b, in Vec3 o,
            double ix, double iy, double iz, double tmax, out double tEnter)
        {
            double x0 = (b.Min.X - o.X) * ix, x1 = (b.Max.X - o.X) * ix;
            double tNear = x0 < x1 ? x0 : x1, tFar = x0 < x1 ? x1 : x0;

            double y0 = (b.Min.Y - o.Y) * iy, y1 = (b.Max.Y - o.Y) * iy;
            double yNear = y0 < y1 ? y0 : y1, yFar = y0 < y1 ? y1 : y0;
            if (yNear > tNear) tNear = yNear;
            if (yFar < tFar) tFar = yFar;

            double z0 = (b.Min.Z - o.Z) * iz, z1 = (b.Max.Z - o.Z) * iz;
            double zNear = z0 < z1 ? z0 : z1, zFar = z0 < z1 ? z1 : z0;
            if (zNear > tNear) tNear = zNear;
            if (zFar < tFar) tFar = zFar;

            tEnter = tNear;
            // tNear may be negative when the origin is inside the box. The box is accepted as long
            // as its far side is ahead of the origin and its near side is no farther than tmax.
            return tFar >= tNear && tFar >= 0.0 && tNear <= tmax;
        }

        public bool NearestHit(in Vec3 origin, in Vec3 direction, int excludeTriangle,
            double minDistance, out int triangleIndex, out double distance)
        {
            triangleIndex = -1;
            distance = double.PositiveInfinity;

            var nodes = _nodes;
            if (nodes.Length == 0) return false;

            double ix = SafeInv(direction.X), iy = SafeInv(direction.Y), iz = SafeInv(direction.Z);

            // distance is still infinite at this point, so the root is tested without a range
            // limit.
            if (!HitAabb(in nodes[0].Bounds, in origin, ix, iy, iz, distance, out double rootEnter))
                return false;

            // Each thread's buffers are created on first use by that thread. Resizing below writes
            // them back so the larger size is kept for later queries.
            var stackNodes = _stackNodes ?? (_stackNodes = new int[StackCapacity]);
            var stackDists = _stackDists ?? (_stackDists = new double[StackCapacity]);
            int sp = 0;
            stackNodes[sp] = 0;
            stackDists[sp++] = rootEnter;

            while (sp > 0)
            {
                sp--;
                // A node whose entry distance is already beyond the best hit can't hold a nearer
                // triangle, so it is skipped. This pruning is why entry distances are stored
                // alongside nodes.
                if (stackDists[sp] >= distance) continue;

                ref var node = ref nodes[stackNodes[sp]];

                if (node.Count > 0)
                {
                    int end = node.Start + node.Count;
                    for (int i = node.Start; i < end; i++)
                    {
                        int ti = _order[i];
                        // Leaves out the triangle the ray starts from, for example a bounce off a
                        // surface, so it doesn't hit itself.
                        if (ti == excludeTriangle) continue;
                        if (!_triangles[ti].Intersect(in origin, in direction, out double t)) continue;
                        // Hits at or inside minDistance are ignored. Equal distances keep the
                        // triangle found first.
                        if (t <= minDistance || t >= distance) continue;
                        distance = t;
                        triangleIndex = ti;
                    }
                    continue;
                }

                // Passing the current best distance as tmax culls children that begin beyond it.
                bool hitLeft = HitAabb(in nodes[node.Left].Bounds, in origin, ix, iy, iz, distance, out double tLeft);
                bool hitRight = HitAabb(in nodes[node.Right].Bounds, in origin, ix, iy, iz, distance, out double tRight);

                // Each iteration pushes at most two entries, so checking for two free slots is
                // enough.
                if (sp + 2 > stackNodes.Length)
                {
                    Array.Resize(ref stackNodes, stackNodes.Length * 2);
                    Array.Resize(ref stackDists, stackDists.Length * 2);
                    _stackNodes = stackNodes;
                    _stackDists = stackDists;
                }

                if (hitLeft && hitRight)
                {
                    // Push the farther child first so the nearer one is popped first,
                    // improving culling among triangles already tested (tMax shrinks faster).
                    if (tLeft <= tRight)
                    {
                        stackNodes[sp] = node.Right; stackDists[sp++] = tRight;
                        stackNodes[sp] = node.Left; stackDists[sp++] = tLeft;
                    }
                    else
                    {
                        stackNodes[sp] = node.Left; stackDists[sp++] = tLeft;
                        stackNodes[sp] = node.Right; stackDists[sp++] = tRight;
                    }
                }
                else if (hitLeft) { stackNodes[sp] = node.Left; stackDists[sp++] = tLeft; }
                else if (hitRight) { stackNodes[sp] = node.Right; stackDists[sp++] = tRight; }
            }

            return triangleIndex >= 0;
        }

        public bool IsOccluded(in Vec3 origin, in Vec3 direction, double maxDistance,
            double minDistance = 1e-9)
        {
            var nodes = _nodes;
            if (nodes.Length == 0) return false;

            double ix = SafeInv(direction.X), iy = SafeInv(direction.Y), iz = SafeInv(direction.Z);

            // Unlike NearestHit there is no nearest-first ordering; the walk instead
            // exits on the first hit inside the distance range.
            if (!HitAabb(in nodes[0].Bounds, in origin, ix, iy, iz, maxDistance, out _))
                return false;

            // This shares the thread's node stack with NearestHit. The two never run at the same
            // time on one thread, because each query finishes before returning.
            var stackNodes = _stackNodes ?? (_stackNodes = new int[StackCapacity]);
            int sp = 0;
            stackNodes[sp++] = 0;

            while (sp > 0)
            {
                ref var node = ref nodes[stackNodes[--sp]];

                if (node.Count > 0)
                {
                    int end = node.Start + node.Count;
                    for (int i = node.Start; i < end; i++)
                    {
                        if (!_triangles[_order[i]].Intersect(in origin, in direction, out double t)) continue;
                        if (t <= minDistance || t >= maxDistance) continue;
                        // Any hit in range answers the question, so the search returns without
                        // looking for the nearest one.
                        return true;
                    }
                    continue;
                }

                if (sp + 2 > stackNodes.Length)
                {
                    Array.Resize(ref stackNodes, stackNodes.Length * 2);
                    _stackNodes = stackNodes;
                }

                if (HitAabb(in nodes[node.Left].Bounds, in origin, ix, iy, iz, maxDistance, out _))
                    stackNodes[sp++] = node.Left;
                if (HitAabb(in nodes[node.Right].Bounds, in origin, ix, iy, iz, maxDistance, out _))
                    stackNodes[sp++] = node.Right;
            }

            return false;
        }

        bool IRayAccel.NearestHit(in Vec3 origin, in Vec3 direction, int excludeTriangle,
            double minDistance, out int triangleIndex, out double distance)
            => NearestHit(in origin, in direction, excludeTriangle, minDistance, out triangleIndex, out distance);

        bool IRayAccel.IsOccluded(in Vec3 origin, in Vec3 direction, double maxDistance, double minDistance)
            => IsOccluded(in origin, in direction, maxDistance, minDistance);

        private struct Node
        {
            public Aabb Bounds;
            public int Left;
            public int Right;
            public int Start;
            public int Count;
        }
    }
}
