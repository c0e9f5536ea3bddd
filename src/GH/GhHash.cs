/*
 * Builds 64-bit hashes of room inputs by folding values one at a time into an FNV-1a style state.
 * Callers can compare these hashes between runs without allocating. HashRoomGeometry uses only the
 * meshes, while HashRooms keeps mesh, scattering and transmission apart from absorption, so a
 * change to one need not change the other.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Rhino.Geometry;

namespace Orca.GH
{
    // Input hashing with a hand-written 64-bit FNV-1a loop that does not allocate.
    internal static class GhHash
    {
        private const long Prime = 1099511628211L;
        public static long Seed => unchecked((long)1469598103934665603UL);

        /// <summary>
        /// Each step XORs a whole 64-bit value, not a single byte, then multiplies by the prime
        /// with wraparound, so the order of the values affects the result.
        /// </summary>
        public static long Combine(long h, long v) => unchecked((h ^ v) * Prime);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long Add(long h, double v) => Combine(h, BitConverter.DoubleToInt64Bits(v));

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long Add(long h, int v) => Combine(h, v);

        public static long Add(long h, double[] values)
        {
            foreach (var v in values) h = Add(h, v);
            return h;
        }

        public static long AddMesh(long h, Mesh mesh)
        {
            h = Add(h, mesh.Vertices.Count);
            foreach (var p in mesh.Vertices)
            {
                h = Add(h, p.X);
                h = Add(h, p.Y);
                h = Add(h, p.Z);
            }
            h = Add(h, mesh.Faces.Count);
            foreach (var f in mesh.Faces)
            {
                h = Add(h, f.A);
                h = Add(h, f.B);
                h = Add(h, f.C);
                // Triangles add −1 as the fourth index, so a triangle and a quad that share their
                // first three indices hash differently.
                h = Add(h, f.IsQuad ? f.D : -1);
            }
            return h;
        }

        /// <summary>Hash only a set of room elements' meshes: decides "is it the same space?"</summary>
        public static long HashRoomGeometry(IReadOnlyList<RoomElement> rooms)
        {
            // The room count is hashed first, so an empty list still differs from the bare seed.
            long h = Add(Seed, rooms.Count);
            foreach (var r in rooms)
                h = AddMesh(h, r.Mesh);
            return h;
        }

        /// <summary>Separate hashes: geometry (mesh, scattering, transmission) and absorption.</summary>
        public static (long Geometry, long Absorption) HashRooms(IReadOnlyList<RoomElement> rooms)
        {
            long gh = Seed, ah = Seed;
            foreach (var r in rooms)
            {
                gh = AddMesh(gh, r.Mesh);
                gh = Add(gh, r.Material.Scattering);
                gh = Add(gh, r.Material.Transmission);
                ah = Add(ah, r.Material.Absorption);
            }
            return (gh, ah);
        }
    }
}
