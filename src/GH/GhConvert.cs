/*
 * Converts between Rhino and Grasshopper values and the core types. The point and mesh helpers
 * turn Rhino geometry into Vec3 values and Triangle lists. The signal helpers unwrap Grasshopper
 * goo and accept signals, impulse responses, stereo data or a WAV path. The scene builders unwrap
 * room elements, give each one its own material slot and element id, and build a SoundScene on a
 * uniform grid, with BuildSolverScene refining the triangles first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rhino;
using Rhino.Geometry;
using Grasshopper.Kernel.Types;
using Orca.Core.Acoustics;
using Orca.Core.Geometry;
using Orca.Core.Scenes;
using Orca.Core.Signal;

namespace Orca.GH
{
    internal static class GhConvert
    {
        public static Vec3 ToVec3(Point3d p) => new Vec3(p.X, p.Y, p.Z);
        public static Point3d ToPoint3d(Vec3 v) => new Point3d(v.X, v.Y, v.Z);

        /// <summary>
        /// Adds one triangle per triangular face and two per quad, split along the A–C diagonal,
        /// all tagged with the same material index and element id.
        /// </summary>
        public static void AppendMeshTriangles(Mesh mesh, int materialIndex, int elementId, List<Triangle> sink)
        {
            var pts = mesh.Vertices.ToPoint3dArray();
            foreach (var f in mesh.Faces)
            {
                var a = ToVec3(pts[f.A]);
                var b = ToVec3(pts[f.B]);
                var c = ToVec3(pts[f.C]);
                sink.Add(new Triangle(a, b, c, materialIndex, elementId));
                if (f.IsQuad)
                    sink.Add(new Triangle(a, c, ToVec3(pts[f.D]), materialIndex, elementId));
            }
        }

        /// <summary>
        /// Returns the factor from model units to metres, for example 0.001 in a millimetre model.
        /// With no active document it assumes metres and returns 1.
        /// </summary>
        public static double MetersPerUnit() =>
            RhinoMath.UnitScale(RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.Meters, UnitSystem.Meters);

        public static T Unwrap<T>(object obj) where T : class
        {
            if (obj is T t) return t;
            // A GH_ObjectWrapper is unwrapped one level; anything else that is not a T, null
            // included, yields null.
            if (obj is GH_ObjectWrapper w) return w.Value as T;
            return null;
        }

        public static object UnwrapValue(object obj)
        {
            object v = obj is GH_ObjectWrapper w ? w.Value : obj;
            // Goo becomes its script value so the type switches can match plain types. GH_String
            // is left as it is, and ToSignal reads both it and plain strings as paths.
            if (v is IGH_Goo g && !(v is GH_String)) v = g.ScriptVariable();
            return v;
        }

        public static bool TryToPoint3d(object obj, out Point3d pt)
        {
            switch (obj)
            {
                case Point3d p: pt = p; return true;
                case GH_Point g: pt = g.Value; return true;
                case GH_ObjectWrapper w:
                    if (w.Value is Point3d p2) { pt = p2; return true; }
                    if (w.Value is GH_Point g2) { pt = g2.Value; return true; }
                    break;
            }
            // A bare Point3d, a GH_Point, or either one inside a single wrapper is accepted. Any
            // other input returns false with pt set to Point3d.Unset.
            pt = Point3d.Unset; return false;
        }

        public static Signal ToSignal(object obj, out string error)
        {
            error = null;
            // The input is unwrapped first so that wrapped or goo values reach the type cases
            // below.
            obj = UnwrapValue(obj);

            switch (obj)
            {
                case Signal s: return s;
                // A mono impulse response becomes a Signal over its samples. If it has no
                // metadata, a default impulse-response record is used.
                case ImpulseResponse ir:
                    return new Signal(ir.Samples, ir.SampleRate,
                        ir.Metadata?.Clone() ?? new SignalMetadata("IR", SignalKind.ImpulseResponse));

                // Stereo inputs of either kind are mixed down to mono by Downmix.
                case StereoSignal ss:
                    return Downmix(ss.Left.Samples, ss.Right.Samples, ss.SampleRate, ss.Metadata);

                case StereoImpulseResponse sir:
                    return Downmix(sir.Left, sir.Right, sir.SampleRate,
                        sir.Metadata ?? new SignalMetadata("BinauralIR", SignalKind.BinauralImpulseResponse));
            }

            // Only when no signal type matched is the value treated as a file path, taken from a
            // plain string or a GH_String.
            string path = (obj as string) ?? (obj as GH_String)?.Value;
            if (!string.IsNullOrWhiteSpace(path))
            {
                if (!File.Exists(path)) { error = "File not found: " + path; return null; }
                // Read errors are caught and reported through error. Every failing branch returns
                // null with error set.
                try { return Signal.FromWav(path); }
                catch (Exception ex) { error = "Failed to read the WAV: " + ex.Message; return null; }
            }

            error = "Connect a Signal / Stereo Signal / IR / Stereo IR / WAV path.";
            return null;
        }

        public static object ToAudioSignal(object obj, out string error)
        {
            obj = UnwrapValue(obj);
            // Stereo data stays stereo here: a StereoSignal passes through unchanged and a stereo
            // impulse response becomes a StereoSignal. Everything else goes through ToSignal as
            // mono.
            switch (obj)
            {
                case StereoSignal st:
                    error = null;
                    return st;
                case StereoImpulseResponse sir:
                    error = null;
                    return new StereoSignal(sir.Left, sir.Right, sir.SampleRate,
                        sir.Metadata?.Clone() ?? new SignalMetadata("BinauralIR",
                            SignalKind.BinauralImpulseResponse));
            }
            return ToSignal(obj, out error);
        }

        private static Signal Downmix(float[] left, float[] right, int sampleRate, SignalMetadata metadata)
        {
            int n = Math.Max(left.Length, right.Length);
            var dst = new float[n];
            for (int i = 0; i < n; i++)
                dst[i] = 0.5f * ((i < left.Length ? left[i] : 0f) + (i < right.Length ? right[i] : 0f));
            var md = metadata.Clone();
            md.Name += "(mono)";
            return new Signal(dst, sampleRate, md);
        }

        // ---------------- Room / scene ----------------

        /// <summary>Room set → list of <see cref="RoomElement"/>.</summary>
        public static List<RoomElement> UnwrapRooms(IReadOnlyList<object> roomObjs, out string error)
        {
            var list = new List<RoomElement>(roomObjs.Count);
            foreach (var o in roomObjs)
            {
                var r = Unwrap<RoomElement>(o);
                // One unrecognised item fails the whole input: the method returns null with error
                // set, never a partial list.
                if (r == null) { error = "The Room input contains data that is not an Orca Room output."; return null; }
                list.Add(r);
            }
            error = null;
            return list;
        }

        public static SoundScene BuildScene(IReadOnlyList<RoomElement> rooms, double bvhTolerance)
        {
            var tris = new List<Triangle>();
            var mats = new List<Material>();
            int elementId = 0;
            foreach (var r in rooms)
            {
                // The material index and the element id both equal the room's position in the
                // list, so each triangle maps back to its element.
                mats.Add(r.Material);
                AppendMeshTriangles(r.Mesh, mats.Count - 1, elementId++, tris);
            }
            // An empty room list, or meshes with no faces, leave no triangles and throw here.
            if (tris.Count == 0)
                throw new InvalidOperationException("The geometry contains no triangles.");

            return new SoundScene(tris, mats, bvhTolerance, AccelKind.UniformGrid);
        }

        /// <summary>Build the scene used by ray tracing, with each element's triangles refined toward a
        /// target length of 1/32 of the largest bounding-box extent.</summary>
        public static SoundScene BuildSolverScene(IReadOnlyList<RoomElement> rooms,
            double bvhTolerance, out SceneMeshRefinement refinement)
        {
            var tris = new List<Triangle>();
            var mats = new List<Material>();
            int elementId = 0;
            foreach (var r in rooms)
            {
                mats.Add(r.Material);
                AppendMeshTriangles(r.Mesh, mats.Count - 1, elementId++, tris);
            }
            if (tris.Count == 0)
                throw new InvalidOperationException("The geometry contains no triangles.");

            var bounds = Aabb.Empty;
            foreach (var tri in tris) bounds.Union(in tri.Bounds);
            var size = bounds.Max - bounds.Min;
            // The target length is 1/32 of the largest bounding-box side; a 16 × 8 × 4 box gives
            // 0.5.
            double target = Math.Max(size.X, Math.Max(size.Y, size.Z)) / 32.0;
            Triangle[] refined;
            int[] divisions;
            // A target of zero or less skips refinement and records one division per element.
            if (target > 0)
            {
                refined = TriangleSubdivision.RefineByElementMeanArea(tris, rooms.Count, target, out divisions);
            }
            else
            {
                refined = tris.ToArray();
                divisions = new int[rooms.Count];
                for (int i = 0; i < divisions.Length; i++) divisions[i] = 1;
            }
            // Records the triangle counts before and after refinement together with the target and
            // the per-element divisions.
            refinement = new SceneMeshRefinement(tris.Count, refined.Length, target, divisions);
            return new SoundScene(refined, mats, bvhTolerance, AccelKind.UniformGrid);
        }

        /// <summary>Overload taking the raw Room input objects.</summary>
        public static SoundScene BuildScene(IReadOnlyList<object> roomObjs, double bvhTolerance, out string error)
        {
            var rooms = UnwrapRooms(roomObjs, out error);
            if (rooms == null) return null;
            // Only the no-triangles error becomes a message here; any other exception propagates
            // to the caller.
            try { return BuildScene(rooms, bvhTolerance); }
            catch (InvalidOperationException ex) { error = ex.Message; return null; }
        }
    }
}
