/*
 * Estimates Sabine and Eyring reverberation times per band for a set of room elements, using one
 * diffuse ray trace started at an internal point. The trace result (effective volume, per-element
 * effective area, ray and grid statistics) is cached under a hash of the geometry, the point, the
 * unit scale and the ray settings. Changing materials, the speed of sound or the bands therefore
 * only redoes the cheap per-band sums. Each element's area weights its absorption into A, and A, V
 * and the total S feed both formulas per band. Results go to the outputs, to a text report, and to
 * the lists the band table draws from.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Orca.Core.Acoustics;
using Orca.Core.Geometry;
using Orca.GH.UI;
using Rhino.Geometry;

namespace Orca.GH.Components
{
    /// <summary>
    /// Computes per-band reverberation times T [s] from Room objects with the Sabine and Eyring formulas.
    /// Effective volume and effective area come from one cached diffuse-field ray trace from the internal point.
    /// </summary>
    public class Orca_ReverbTimeComponent : GH_Component
    {
        /// <summary>
        /// Trace result reused while _cachedGeometryHash matches; it stays at the last successful
        /// result when a retrace throws.
        /// </summary>
        private EffectiveGeometryResult _cachedGeometry;
        /// <summary>
        /// Read by the band table's drawing delegates and refilled on each solve; clearing at the
        /// start of SolveInstance leaves the table empty when a solve stops with an error.
        /// </summary>
        private readonly List<string> _bandLabels = new List<string>();
        private readonly List<BandTableRow> _rows = new List<BandTableRow>();
        /// <summary>
        /// Starts at long.MinValue while the cache is null, so the first solve always traces.
        /// </summary>
        private long _cachedGeometryHash = long.MinValue;

        public Orca_ReverbTimeComponent()
          : base(
              "Orca Reverb Time",
              "OrcaRT",
              "Computes the Sabine / Eyring reverberation times T [s] per band from room objects and an internal point, using diffuse-field statistics of a single fully diffuse ray trace (AreaRays rays x MaxRefl reflections; everything up to the DiffuseOnset-th reflection is discarded as burn-in). Volume: the post-onset path length collected by each cell of a 32x32x32 grid (each AABB edge divided by 32, so flat rooms work too) is proportional to its interior volume, so V = Q*L/Lmean over boundary-free traversed cells. Area: the mean free path l of the same segments gives S = 4V/l, split between Room objects by their share of the post-onset hits (a free-standing panel counts with both faces). Geometry results are cached; material-only changes update absorption without retracing. T(Sabine)=K*V/(A+4mV), T(Eyring)=K*V/(-S*ln(1-a)+4mV) with K=24*ln10/c, A=sum(Si*ai), a=A/S. Air absorption m comes from Orca Air Absorption and c from Orca Settings (both wireless canvas panels).",
              "Orca", "04_Acoustics")
        { }

        public override Guid ComponentGuid
        {
            get { return new Guid("d4f8b2e6-1a53-4c79-9e28-6b0d3f7a5c14"); }
        }

        protected override Bitmap Icon
        {
            get { return Icons.ReverbTime; }
        }

        public override void CreateAttributes()
        {
            // The delegates return the live lists at draw time, so the table follows each solve
            // without recreating the attributes.
            m_attributes = new BandTableAttributes(
              this,
              delegate { return _bandLabels; },
              delegate { return _rows; },
              44,
              "Reverberation Time (Theoretical) [s]");
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Room", "RO", "Acoustic elements (output of Orca Room, multiple allowed).", GH_ParamAccess.list);
            pManager.AddPointParameter("InternalPoint", "Point", "Point inside the connected room geometry; used as the virtual source for effective volume and area tracing.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("AreaRays", "N", "Rays of the diffuse trace used for the volume and area statistics.", GH_ParamAccess.item, 10000);
            pManager.AddIntegerParameter("DiffuseOnset", "Nd", "Reflections assumed to be needed to reach the diffuse field; hits and path segments up to this reflection are discarded as burn-in.", GH_ParamAccess.item, 10);
            // With the defaults (onset 10, maximum 20), each ray contributes 10 counted hits.
            pManager.AddIntegerParameter("MaxReflections", "Nr", "Reflections traced per area ray; must exceed DiffuseOnset. Each ray contributes Nr - Nd hits to the statistics.", GH_ParamAccess.item, 20);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("TSabine", "Tsab", "Sabine reverberation time T [s] (per band).", GH_ParamAccess.list);
            pManager.AddNumberParameter("TEyring", "Teyr", "Eyring reverberation time T [s] (per band).", GH_ParamAccess.list);
            pManager.AddTextParameter("Info", "Info", "Computation info (V, S, mean absorption, ...).", GH_ParamAccess.item);
            pManager.AddNumberParameter("MeanAbsorption", "alpha", "Area-weighted mean absorption alpha-bar = A/S (per band).", GH_ParamAccess.list);
            pManager.AddNumberParameter("EffectiveVolume", "Veff", "Ray-traced effective volume [m3].", GH_ParamAccess.item);
            pManager.AddNumberParameter("EffectiveArea", "Seff", "Diffuse-field effective area [m2] for each input Room object (S = 4V/l apportioned by hit share).", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            _bandLabels.Clear();
            _rows.Clear();

            var rawRooms = new List<object>();
            if (!DA.GetDataList(0, rawRooms) || rawRooms.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Connect Room (the output of Orca Room).");
                return;
            }
            string err;
            // A null list signals failure, with the reason in err.
            List<RoomElement> rooms = GhConvert.UnwrapRooms(rawRooms, out err);
            if (rooms == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, err); return; }

            Point3d pt = Point3d.Unset;
            if (!DA.GetData(1, ref pt) || !pt.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Connect a valid point inside the room geometry.");
                return;
            }

            int areaRays = 10000;
            int diffuseOnset = 10;
            int maxReflections = 20;
            DA.GetData(2, ref areaRays);
            DA.GetData(3, ref diffuseOnset);
            DA.GetData(4, ref maxReflections);
            // Fewer than 1000 rays are rejected. The onset must be at least 1 and the maximum must
            // exceed it, otherwise no reflection is left after burn-in.
            if (areaRays < 1000) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "AreaRays must be at least 1000 for usable statistics."); return; }
            if (diffuseOnset < 1 || maxReflections <= diffuseOnset)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "DiffuseOnset must be >= 1 and MaxReflections must exceed DiffuseOnset.");
                return;
            }

            var settingsComp = Orca_SettingsComponent.FindIn(OnPingDocument());
            // The speed of sound comes from a settings component in the document when it holds a
            // value, otherwise from the library constant. It is not part of the geometry hash, so
            // changing it reuses the trace.
            double c = (settingsComp != null && settingsComp.SpeedOfSound != null) ? settingsComp.SpeedOfSound.Value : AcousticConstants.SpeedOfSound;

            var airComp = Orca_AirAbsorptionComponent.FindIn(OnPingDocument());
            // Bands and their air attenuation come from an air absorption component when one is
            // found; otherwise the default octave bands are used.
            BandDefinition bands = airComp?.ToBandDefinition() ?? BandDefinition.OctaveBands125To4k();
            int bandCount = bands.Count;

            double metersPerUnit = GhConvert.MetersPerUnit();
            // The hash combines the room geometry, the point, the unit scale and the three trace
            // settings. Materials are not part of it, so absorption edits reuse the cached trace.
            long geometryHash = GhHash.HashRoomGeometry(rooms);
            geometryHash = GhHash.Add(geometryHash, pt.X);
            geometryHash = GhHash.Add(geometryHash, pt.Y);
            geometryHash = GhHash.Add(geometryHash, pt.Z);
            geometryHash = GhHash.Add(geometryHash, metersPerUnit);
            geometryHash = GhHash.Add(geometryHash, areaRays);
            geometryHash = GhHash.Add(geometryHash, diffuseOnset);
            geometryHash = GhHash.Add(geometryHash, maxReflections);

            bool cacheHit = _cachedGeometry != null && _cachedGeometryHash == geometryHash;
            if (!cacheHit)
            {
                var triangles = new List<Triangle>();
                for (int i = 0; i < rooms.Count; i++)
                    GhConvert.AppendMeshTriangles(rooms[i].Mesh, i, i, triangles);
                if (triangles.Count == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The geometry contains no triangles."); return; }

                try
                {
                    Vec3 point = GhConvert.ToVec3(pt);
                    // Run executes the delegate and hands it a progress callback that the
                    // calculator reports through.
                    _cachedGeometry = ProgressRunner.Run<EffectiveGeometryResult>(
                      this,
                      "Orca - Effective Geometry",
                      delegate(Action<string, double> report)
                      {
                          var geometryCalculator = new EffectiveGeometryCalculator();
                          geometryCalculator.Progress = report;
                          geometryCalculator.AreaRayCount = areaRays;
                          geometryCalculator.DiffuseOnsetReflections = diffuseOnset;
                          geometryCalculator.AreaMaxReflections = maxReflections;
                          return geometryCalculator.Calculate(triangles, point, rooms.Count);
                      });
                    // The hash is stored only after Calculate returns. On an exception the
                    // assignment above never happens, so the old cache and hash stay paired.
                    _cachedGeometryHash = geometryHash;
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                    return;
                }
            }

            EffectiveGeometryResult geometry = _cachedGeometry;
            // Guards the per-room indexing below against a result whose area count differs from
            // the current room list.
            if (geometry.EffectiveAreas.Length != rooms.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The cached effective-area count does not match the Room inputs.");
                return;
            }

            double totalAreaUnits2 = 0;
            var weightedAbsorption = new double[bandCount];
            var effectiveAreasM2 = new double[rooms.Count];
            var areaBreakdown = new List<string>(rooms.Count);
            for (int i = 0; i < rooms.Count; i++)
            {
                // Sums stay in model units squared; only the per-room output values are converted
                // to m2.
                double areaUnits2 = geometry.EffectiveAreas[i];
                effectiveAreasM2[i] = areaUnits2 * metersPerUnit * metersPerUnit;
                totalAreaUnits2 += areaUnits2;
                for (int band = 0; band < bandCount; band++)
                    weightedAbsorption[band] += areaUnits2 * rooms[i].Material.Absorption[Math.Min(band, rooms[i].Material.BandCount - 1)];
                areaBreakdown.Add("RO" + (i + 1) + "=" + effectiveAreasM2[i].ToString("n1"));
                // A room with zero area adds nothing to A or S, but the solve continues.
                if (areaUnits2 <= 0)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                      "Room object " + (i + 1) + " received no ray hits; its effective area is 0.");
            }
            if (totalAreaUnits2 <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No effective surface area was reached.");
                return;
            }

            double surfaceM2 = totalAreaUnits2 * metersPerUnit * metersPerUnit;
            // Volume scales with the cube of the length factor; with 0.001 per unit, 1e9 units3
            // becomes 1 m3.
            double volumeM3 = geometry.EffectiveVolume * Math.Pow(metersPerUnit, 3);

            // Warns once more than one ray in twenty escaped, for example more than 500 of 10,000.
            if (geometry.EscapedRays > Math.Max(1, areaRays / 20))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                  geometry.EscapedRays.ToString("n0") + " of " + areaRays.ToString("n0") +
                  " effective-geometry rays escaped through gaps and were " +
                  "excluded from the statistics (" + geometry.UsedRays.ToString("n0") + " rays used). The estimate stays valid but " +
                  "loses precision; close the mesh gaps to recover it.");
            }

            var sabine = new double[bandCount];
            var eyring = new double[bandCount];
            for (int band = 0; band < bandCount; band++)
            {
                // Absorption area A for this band in m2. Eyring receives A/S as the mean
                // coefficient, and the unit factors cancel in that ratio.
                double absorptionAreaM2 = weightedAbsorption[band] * metersPerUnit * metersPerUnit;
                double airAttenuationPerMeter = bands.AirAttenuation[band];
                sabine[band] = ReverberationEstimate.Sabine(volumeM3, absorptionAreaM2, airAttenuationPerMeter, c);
                eyring[band] = ReverberationEstimate.Eyring(volumeM3, surfaceM2, absorptionAreaM2 / surfaceM2, airAttenuationPerMeter, c);
            }

            for (int band = 0; band < bandCount; band++)
                _bandLabels.Add(BandLabel(bands.CenterFrequencies[band]));

            var absorptionBar = new double[bandCount];
            for (int band = 0; band < bandCount; band++)
                absorptionBar[band] = weightedAbsorption[band] / totalAreaUnits2;

            // The table shows rows in insertion order: mean absorption, then Sabine, then Eyring.
            _rows.Add(new BandTableRow { Label = "ᾱ", Values = absorptionBar, Format = "0.00" });
            _rows.Add(new BandTableRow { Label = "Sabine", Values = sabine });
            _rows.Add(new BandTableRow { Label = "Eyring", Values = eyring });

            string info =
              "Effective geometry: " + (cacheHit ? "cached (geometry unchanged)" : "recomputed") +
              " / internal point " + "(" + pt.X.ToString("g4") + ", " + pt.Y.ToString("g4") + ", " + pt.Z.ToString("g4") + ")" + "\n" +
              "Veff = " + volumeM3.ToString("n1") + " m3 / Seff = " + surfaceM2.ToString("n1") +
                " m2 (" + string.Join(", ", areaBreakdown) + " m2)" + "\n" +
              "Diffuse trace: " + areaRays.ToString("n0") + " rays x " + maxReflections + " reflections on " + geometry.TriangleCount.ToString("n0") +
                " triangles, " +
              "burn-in " + diffuseOnset + " / " + geometry.SampledSegments.ToString("n0") + " diffuse segments" + "\n" +
              "Volume: V = Q*L/Lmean on grid " + geometry.GridNx + "x" + geometry.GridNy + "x" + geometry.GridNz + " / " +
                geometry.InteriorCells.ToString("n0") + " interior cells (" + geometry.BoundaryCells.ToString("n0") + " boundary cells excluded)" + "\n" +
              "Area: mean free path l = " + (geometry.MeanFreePath * metersPerUnit).ToString("f3") + " m / S = 4V/l split by hit share" + "\n" +
              "K = 24*ln10/c = " + ReverberationEstimate.Coefficient(c).ToString("f4") + " (c = " + c.ToString("f0") + " m/s) / includes air absorption 4mV" + "\n" +
              "band [Hz]:  " + string.Join(" / ", _bandLabels) + "\n" +
              "a = A/S:    " + string.Join(" / ", Array.ConvertAll(absorptionBar, v => v.ToString("f2"))) + "\n" +
              "m [1/m]:    " + string.Join(" / ", Array.ConvertAll(ToArray(bands.AirAttenuation, bandCount), v => v.ToString("g2"))) + "\n" +
              "T Sabine:   " + string.Join(" / ", Array.ConvertAll(sabine, FmtT)) + " s" + "\n" +
              "T Eyring:   " + string.Join(" / ", Array.ConvertAll(eyring, FmtT)) + " s";

            DA.SetDataList(0, sabine);
            DA.SetDataList(1, eyring);
            DA.SetData(2, info);
            DA.SetDataList(3, absorptionBar);
            DA.SetData(4, volumeM3);
            DA.SetDataList(5, effectiveAreasM2);
            // Tells the user on the canvas whether this solve reused the trace.
            Message = cacheHit ? "Effective geometry cached" : "Effective geometry computed";
        }

        private static string BandLabel(double hz)
        {
            // For example, 500 gives "500", 1000 gives "1k" and 2000 gives "2k".
            return hz >= 1000 ? (hz / 1000.0).ToString("0.#") + "k" : hz.ToString("0");
        }

        private static string FmtT(double v)
        {
            // Non-finite times are shown as "-" in the report instead of Infinity or NaN.
            return (double.IsInfinity(v) || double.IsNaN(v)) ? "-" : v.ToString("f2");
        }

        /// <summary>
        /// Copies the first count entries into an array so Array.ConvertAll can format them; count
        /// is the band count.
        /// </summary>
        private static double[] ToArray(IReadOnlyList<double> values, int count)
        {
            double[] arr = new double[count];
            for (int i = 0; i < count; i++) arr[i] = values[i];
            return arr;
        }
    }
}
