/*
 * Turns room geometry into meshes wrapped as RoomElement objects for the solver, reusing meshes
 * from earlier solves when the input is unchanged. SolveInstance unwraps each input with
 * TryPrepare and builds a MeshCacheKey from type, topology counts, bounding box, angle and
 * tolerance. A cache match also requires GeometryEquals against a stored snapshot of the source.
 * Inputs absent from _meshCache are deduplicated into missItems and meshed in parallel through
 * BuildMesh and MeshBrep. The cache is then rebuilt from the hits plus the new meshes, each input
 * is mapped back to its mesh or error, and elements and meshes are output in input order.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Orca.Core.Acoustics;
using Orca.Core.Scenes;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Material = Orca.Core.Scenes.Material;

namespace Orca.GH.Components
{
    /// <summary>
    /// Creates acoustic elements from room / reflector geometry and a material.
    /// Outputs "Room" (object, to the Orca Solver Room input) and a "Mesh" (mesh).
    /// </summary>
    public class Orca_RoomComponent : GH_Component
    {
        /// <summary>
        /// Replaced as a whole on each solve by the entries hit or newly built in that solve, so
        /// meshes for inputs that disappeared are dropped instead of accumulating.
        /// </summary>
        private List<MeshCacheEntry> _meshCache = new List<MeshCacheEntry>();

        public Orca_RoomComponent()
            : base("Orca Room", "OrcaRoom",
                   "Creates acoustic elements from Mesh/Brep/Surface geometry and a material. " +
                   "Breps and Surfaces are meshed using the RoomMeshAngle in the wireless Orca Settings panel (default 3 degrees); Mesh inputs are used as-is. " +
                   "When no material is connected, a generic interior finish is used (alpha = 0.1, s = 0.1). " +
                   "Preview is off by default; use the Mesh output to inspect the generated geometry.",
                   "Orca", "01_Object")
        {
            // Geometry output to Solver is sufficient, so intermediate Mesh preview is hidden by default (changeable on the canvas).
            Hidden = true;
        }

        public override Guid ComponentGuid => new Guid("b7c2e8a4-1d5f-4a93-b6e0-2f8c9d0a1e02");

        protected override System.Drawing.Bitmap Icon => Icons.Room;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "Geo", "Room / reflector geometry (Mesh/Brep/Surface). Breps and Surfaces are meshed by the RoomMeshAngle in Orca Settings; Mesh inputs are used as-is.", GH_ParamAccess.list);
            pManager.AddGenericParameter("Material", "Mat", "Material (Orca Material; optional).", GH_ParamAccess.item);
            pManager[1].Optional = true;                         // A default is used when the wire is removed (generic interior finish)
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Room", "RO", "Acoustic elements (to the Room input of Orca Solver).", GH_ParamAccess.list);
            pManager.AddMeshParameter("Mesh", "Mesh", "Generated acoustic meshes for inspection or custom preview.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var raw = new List<object>();
            if (!DA.GetDataList(0, raw) || raw.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Connect Mesh, Brep or Surface geometry.");
                return;
            }

            object matObj = null;
            DA.GetData(1, ref matObj);
            // The fallback material is sized to the octave band count so its per-band values line
            // up with the 125 to 4000 Hz band layout.
            Material material = GhConvert.Unwrap<Material>(matObj)
                                ?? Material.Uniform(BandDefinition.OctaveBands125To4k().Count, 0.1, 0.1, 0.0);

            var settings = Orca_SettingsComponent.FindIn(OnPingDocument());
            // The angle is part of the cache key, so changing it on the settings panel forces
            // every input to be remeshed.
            double angleDegrees = settings?.RoomMeshAngleDegrees ?? 3.0;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // Zero tells MeshBrep to keep the meshing defaults. The tolerance also enters the
            // cache key, so a change in model tolerance forces remeshing.
            double meshTolerance = doc != null && doc.ModelAbsoluteTolerance > 0.0
                                       ? doc.ModelAbsoluteTolerance
                                       : 0.0;

            // The first three arrays are indexed by input position. An entry stays null when
            // preparation or meshing fails for that input.
            var meshWorkItems = new MeshWorkItem[raw.Count];
            var meshes = new Mesh[raw.Count];
            var meshErrors = new string[raw.Count];
            var missItems = new List<MeshWorkItem>();
            var retainedCacheEntries = new List<MeshCacheEntry>();
            // Counts inputs served from the cache, not distinct meshes; two identical inputs
            // hitting one entry count twice.
            int cacheHitCount = 0;

            for (int i = 0; i < raw.Count; i++)
            {
                // A rejected input keeps a null work item, so the later passes skip it and only
                // report its error.
                if (!TryPrepare(raw[i], angleDegrees, meshTolerance, out MeshWorkItem workItem, out string prepareError))
                {
                    meshErrors[i] = prepareError;
                    continue;
                }

                meshWorkItems[i] = workItem;
                // The lookup is linear. Key equality acts as a cheap filter, and GeometryEquals
                // confirms the geometry really matches.
                MeshCacheEntry cacheEntry = FindEquivalent(_meshCache, workItem);
                if (cacheEntry != null)
                {
                    meshes[i] = cacheEntry.Mesh;
                    // Identical inputs can hit the same entry; AddUnique keeps that entry only
                    // once in the next cache.
                    AddUnique(retainedCacheEntries, cacheEntry);
                    cacheHitCount++;
                    continue;
                }

                // Equivalent inputs in one solve share a miss slot. For example, three identical
                // breps are meshed once and all three receive the same Mesh instance.
                int missIndex = FindEquivalent(missItems, workItem);
                if (missIndex < 0)
                {
                    missIndex = missItems.Count;
                    missItems.Add(workItem);
                }
                // MissIndex stays -1 for cache hits and for inputs that failed preparation.
                workItem.MissIndex = missIndex;
            }

            // Meshing is the only independent heavy step here. Cache bookkeeping and
            // output bridging stay sequential, so downstream object identity is deterministic.
            var missMeshes = new Mesh[missItems.Count];
            var missErrors = new string[missItems.Count];
            if (missItems.Count > 0)
            {
                // Worker count is capped by the number of misses, e.g. 2 misses on an 8-core
                // machine use at most 2 workers.
                var options = new ParallelOptions
                {
                    MaxDegreeOfParallelism = Math.Min(Environment.ProcessorCount, missItems.Count)
                };
                // Each iteration writes only its own slot in missMeshes and missErrors, so the
                // arrays need no locking.
                Parallel.For(0, missItems.Count, options, i =>
                {
                    try
                    {
                        missMeshes[i] = BuildMesh(missItems[i].Geometry, angleDegrees, meshTolerance, out missErrors[i]);
                    }
                    catch (Exception exception)
                    {
                        // The exception becomes that slot's error so one failing input does not
                        // abort the meshing of the others.
                        missErrors[i] = "Failed to mesh Room geometry (" + exception.Message + ").";
                    }
                });
            }

            // The retained-hits list becomes the new cache, and new entries are appended in miss
            // order, so the cache order is deterministic.
            var nextCache = retainedCacheEntries;
            var missCacheEntries = new MeshCacheEntry[missItems.Count];
            for (int i = 0; i < missItems.Count; i++)
            {
                if (missMeshes[i] == null)
                    continue;
                // The source is stored as a duplicate, so later GeometryEquals checks compare
                // against the geometry as it was when meshed, not against an input object that may
                // change afterwards.
                var entry = new MeshCacheEntry(missItems[i].Key,
                                               missItems[i].Geometry.Duplicate(),
                                               missMeshes[i]);
                missCacheEntries[i] = entry;
                nextCache.Add(entry);
            }
            _meshCache = nextCache;

            // Resolves inputs that missed the cache through their shared miss slot. A failed slot
            // gives its meshing error to every input that shared it.
            for (int i = 0; i < meshWorkItems.Length; i++)
            {
                MeshWorkItem workItem = meshWorkItems[i];
                if (workItem != null && meshes[i] == null)
                {
                    int missIndex = workItem.MissIndex;
                    if (missIndex >= 0
                        && missIndex < missCacheEntries.Length
                        && missCacheEntries[missIndex] != null)
                    {
                        meshes[i] = missCacheEntries[missIndex].Mesh;
                    }
                    else
                    {
                        meshErrors[i] = missIndex >= 0 && missIndex < missErrors.Length
                            ? missErrors[missIndex]
                            : "Failed to create a mesh.";
                    }
                }
            }

            var elements = new List<RoomElement>();
            var outputMeshes = new List<Mesh>();
            // Failed inputs are skipped with a remark, so the output lists can be shorter than the
            // input and their indices no longer match input positions.
            for (int i = 0; i < raw.Count; i++)
            {
                Mesh mesh = meshes[i];
                if (mesh == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, meshErrors[i] ?? "Failed to create a mesh.");
                    continue;
                }

                string layerName = LayerNameOf(raw[i]);
                // Every element gets the same material; only the mesh and the layer tag differ per
                // input.
                elements.Add(new RoomElement(mesh, material, layerName, null));
                outputMeshes.Add(mesh);
            }

            // Returning before SetDataList leaves both outputs empty when every input failed.
            if (elements.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No valid meshes.");
                return;
            }

            DA.SetDataList(0, elements);
            DA.SetDataList(1, outputMeshes);
            // The denominator counts all inputs, including failed ones. Example: 3 degrees, 4
            // meshes and 1 hit out of 5 inputs gives "3 deg / 4 meshes / cache 1/5".
            Message = $"{angleDegrees:g3} deg / {outputMeshes.Count} mesh{(outputMeshes.Count == 1 ? "" : "es")} / " +
                      $"cache {cacheHitCount}/{meshWorkItems.Length}";
        }

        /// <summary>
        /// Finds a previous-solve entry whose key and snapshot geometry both match the work item,
        /// or null.
        /// </summary>
        private static MeshCacheEntry FindEquivalent(List<MeshCacheEntry> entries,
                                                     MeshWorkItem item)
        {
            foreach (MeshCacheEntry entry in entries)
            {
                if (entry.Key.Equals(item.Key)
                    && GeometryBase.GeometryEquals(entry.SourceSnapshot, item.Geometry))
                {
                    return entry;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the index of an equivalent miss already queued in this solve, or -1.
        /// </summary>
        private static int FindEquivalent(List<MeshWorkItem> items, MeshWorkItem candidate)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Key.Equals(candidate.Key)
                    && GeometryBase.GeometryEquals(items[i].Geometry, candidate.Geometry))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Uses reference identity because equivalent entries are the same object; two distinct but
        /// equal entries would both be kept.
        /// </summary>
        private static void AddUnique(List<MeshCacheEntry> entries,
                                      MeshCacheEntry candidate)
        {
            foreach (MeshCacheEntry entry in entries)
            {
                if (ReferenceEquals(entry, candidate))
                    return;
            }
            entries.Add(candidate);
        }

        /// <summary>When the item is on the Rhino side (document reference), the Rhino layer path
        /// ("::" separators replaced with "_"); null for other inputs.
        /// LayerName on the acoustic element = Room visualization layer group tag (visualization only, no acoustic effect).</summary>
        private static string LayerNameOf(object item)
        {
            // Only geometry referenced from the Rhino document has a layer; internalized or
            // computed geometry gets null.
            if (!(item is IGH_GeometricGoo goo) || !goo.IsReferencedGeometry)
                return null;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            RhinoObject obj = doc?.Objects.FindId(goo.ReferenceID);
            if (obj == null) return null;
            int li = obj.Attributes.LayerIndex;
            // Guards against a stale or out-of-range layer index before indexing the layer table.
            if (li < 0 || li >= doc.Layers.Count) return null;
            // Example: a layer path "Walls::North" becomes "Walls_North".
            return doc.Layers[li].FullPath.Replace("::", "_");
        }

        private static bool TryPrepare(object value,
                                        double angleDegrees,
                                        double tolerance,
                                        out MeshWorkItem item,
                                        out string error)
        {
            item = null;
            error = null;
            GeometryBase geometry = GhConvert.UnwrapValue(value) as GeometryBase;
            if (geometry == null)
            {
                error = "Room geometry must be a Mesh, Brep or finite Surface.";
                return false;
            }

            // Other geometry kinds, such as curves or points, are rejected here, before any cache
            // lookup or meshing.
            if (!(geometry is Mesh)
                && !(geometry is Brep)
                && !(geometry is Extrusion)
                && !(geometry is Surface))
            {
                error = "Room geometry must be a Mesh, Brep or finite Surface.";
                return false;
            }

            // The key is computed on the calling thread, before the parallel meshing step.
            item = new MeshWorkItem(geometry,
                MeshCacheKey.Create(geometry, angleDegrees, tolerance));
            return true;
        }

        /// <summary>
        /// Convert the input geometry into a mesh for acoustic elements.
        /// Mesh inputs are used as-is; Brep / Surface are converted to Brep and meshed
        /// using the angle threshold from the settings panel.
        /// </summary>
        private static Mesh BuildMesh(GeometryBase geometry,
                                      double angleDegrees,
                                      double tolerance,
                                      out string error)
        {
            error = null;

            // A mesh with faces is duplicated, so cache and output never share the input object. A
            // face-less mesh falls through to the error at the end.
            if (geometry is Mesh m)
            {
                if (m.Faces.Count > 0)
                    return m.DuplicateMesh();
            }
            else if (geometry is Brep brep)
            {
                return MeshBrep(brep, angleDegrees, tolerance, out error);
            }
            else if (geometry is Extrusion extrusion)
            {
                return MeshBrep(extrusion.ToBrep(),
                                angleDegrees,
                                tolerance,
                                out error);
            }
            else if (geometry is Surface surface)
            {
                // If the surface cannot be converted, the null Brep is caught by MeshBrep's null
                // check and reported as a conversion failure.
                return MeshBrep(Brep.CreateFromSurface(surface),
                                angleDegrees,
                                tolerance,
                                out error);
            }

            error = "Room geometry must be a Mesh, Brep or finite Surface.";
            return null;
        }

        private static Mesh MeshBrep(Brep brep,
                                     double angleDegrees,
                                     double tolerance,
                                     out string error)
        {
            error = null;
            if (brep == null)
            {
                error = "Failed to convert the Room geometry to a Brep.";
                return null;
            }

            // The angle is clamped to 0.01 to 90 degrees before conversion; e.g. 0 becomes 0.01,
            // 120 becomes 90, and 3 stays 3 (about 0.0524 rad).
            double radians = RhinoMath.ToRadians(Math.Max(0.01, Math.Min(90.0, angleDegrees)));
            // Expressed in model units, not metres, so its physical size depends on the document's
            // units.
            double minEdgeLengthUnits = 0.5;

            // The same angle drives both grid and refinement angle, so one settings value controls
            // mesh density.
            var p = new MeshingParameters
            {
                MinimumEdgeLength = minEdgeLengthUnits,
                GridAngle = radians,
                RefineAngle = radians,
                RefineGrid = true,
                JaggedSeams = false,
                SimplePlanes = true,
                ClosedObjectPostProcess = true
            };
            // A zero tolerance means the default tolerance of the meshing parameters is kept.
            if (tolerance > 0.0)
                p.Tolerance = tolerance;

            // Meshing can return several sub-meshes; they are joined below into a single mesh per
            // input.
            Mesh[] subMeshes = Rhino.Geometry.Mesh.CreateFromBrep(brep, p);
            if (subMeshes == null || subMeshes.Length == 0)
            {
                error = $"Failed to mesh Room geometry at an angle threshold of {angleDegrees:g3} degrees.";
                return null;
            }

            var joined = new Mesh();
            foreach (Mesh sub in subMeshes)
            {
                // Null or empty sub-meshes are skipped; if all are skipped, the face check below
                // reports the failure.
                if (sub != null && sub.Faces.Count > 0)
                    joined.Append(sub);
            }
            if (joined.Faces.Count == 0)
            {
                error = "The generated Room mesh has no faces.";
                return null;
            }
            // Normals are recomputed over the joined mesh, and Compact then removes unused
            // vertices left over from appending.
            joined.Normals.ComputeNormals();
            joined.Compact();
            return joined;
        }

        /// <summary>
        /// Pairs one input geometry with its key. MissIndex points into the per-solve miss arrays
        /// and stays -1 when the mesh came from the cache.
        /// </summary>
        private sealed class MeshWorkItem
        {
            public MeshWorkItem(GeometryBase geometry, MeshCacheKey key)
            {
                Geometry = geometry;
                Key = key;
            }

            public GeometryBase Geometry { get; }
            public MeshCacheKey Key { get; }
            public int MissIndex { get; set; } = -1;
        }

        /// <summary>
        /// Immutable cache record: the key, a snapshot of the source geometry for the
        /// GeometryEquals check, and the resulting mesh.
        /// </summary>
        private sealed class MeshCacheEntry
        {
            public MeshCacheEntry(MeshCacheKey key,
                                  GeometryBase sourceSnapshot,
                                  Mesh mesh)
            {
                Key = key;
                SourceSnapshot = sourceSnapshot;
                Mesh = mesh;
            }

            public MeshCacheKey Key { get; }
            public GeometryBase SourceSnapshot { get; }
            public Mesh Mesh { get; }
        }

        /// <summary>
        /// Doubles are stored as raw 64-bit patterns, so comparison is exact and bitwise. For
        /// example, 1.0 and 1.0000000001 differ, and so do 0.0 and -0.0.
        /// </summary>
        private readonly struct MeshCacheKey : IEquatable<MeshCacheKey>
        {
            private MeshCacheKey(int kind,
                                 int countA,
                                 int countB,
                                 int countC,
                                 BoundingBox bounds,
                                 double angleDegrees,
                                 double tolerance)
            {
                Kind = kind;
                CountA = countA;
                CountB = countB;
                CountC = countC;
                MinX = BitConverter.DoubleToInt64Bits(bounds.Min.X);
                MinY = BitConverter.DoubleToInt64Bits(bounds.Min.Y);
                MinZ = BitConverter.DoubleToInt64Bits(bounds.Min.Z);
                MaxX = BitConverter.DoubleToInt64Bits(bounds.Max.X);
                MaxY = BitConverter.DoubleToInt64Bits(bounds.Max.Y);
                MaxZ = BitConverter.DoubleToInt64Bits(bounds.Max.Z);
                Angle = BitConverter.DoubleToInt64Bits(angleDegrees);
                Tolerance = BitConverter.DoubleToInt64Bits(tolerance);
            }

            private int Kind { get; }
            private int CountA { get; }
            private int CountB { get; }
            private int CountC { get; }
            private long MinX { get; }
            private long MinY { get; }
            private long MinZ { get; }
            private long MaxX { get; }
            private long MaxY { get; }
            private long MaxZ { get; }
            private long Angle { get; }
            private long Tolerance { get; }

            public static MeshCacheKey Create(GeometryBase geometry,
                                              double angleDegrees,
                                              double tolerance)
            {
                // Kind separates the four accepted types, so a mesh and a brep with equal counts
                // and bounds never share a key.
                int kind = geometry is Mesh ? 1
                    : geometry is Brep ? 2
                    : geometry is Extrusion ? 3
                    : 4;
                // For meshes the counts are vertices, faces and ngons; for breps they are
                // vertices, edges and faces. They stay 0 for extrusions and surfaces, whose keys
                // then rest on kind, bounds, angle and tolerance.
                int countA = 0;
                int countB = 0;
                int countC = 0;

                if (geometry is Mesh mesh)
                {
                    countA = mesh.Vertices.Count;
                    countB = mesh.Faces.Count;
                    countC = mesh.Ngons.Count;
                }
                else if (geometry is Brep brep)
                {
                    countA = brep.Vertices.Count;
                    countB = brep.Edges.Count;
                    countC = brep.Faces.Count;
                }

                // The accurate bounding box is used so that small geometry changes shift the key
                // bounds.
                return new MeshCacheKey(kind, countA, countB, countC,
                    geometry.GetBoundingBox(true), angleDegrees, tolerance);
            }

            public bool Equals(MeshCacheKey other)
            {
                return Kind == other.Kind
                    && CountA == other.CountA
                    && CountB == other.CountB
                    && CountC == other.CountC
                    && MinX == other.MinX
                    && MinY == other.MinY
                    && MinZ == other.MinZ
                    && MaxX == other.MaxX
                    && MaxY == other.MaxY
                    && MaxZ == other.MaxZ
                    && Angle == other.Angle
                    && Tolerance == other.Tolerance;
            }

            public override bool Equals(object obj)
            {
                return obj is MeshCacheKey other && Equals(other);
            }

            /// <summary>
            /// Combines every field compared by Equals, multiplying by 397 and XOR-ing, so equal
            /// keys always produce equal hashes.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = Kind;
                    hash = (hash * 397) ^ CountA;
                    hash = (hash * 397) ^ CountB;
                    hash = (hash * 397) ^ CountC;
                    hash = (hash * 397) ^ MinX.GetHashCode();
                    hash = (hash * 397) ^ MinY.GetHashCode();
                    hash = (hash * 397) ^ MinZ.GetHashCode();
                    hash = (hash * 397) ^ MaxX.GetHashCode();
                    hash = (hash * 397) ^ MaxY.GetHashCode();
                    hash = (hash * 397) ^ MaxZ.GetHashCode();
                    hash = (hash * 397) ^ Angle.GetHashCode();
                    hash = (hash * 397) ^ Tolerance.GetHashCode();
                    return hash;
                }
            }
        }
    }
}
