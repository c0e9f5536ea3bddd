/*
 * Samples an acoustic metric from an AcousticField at every vertex of an observation mesh, colors
 * the vertices with it, traces contour lines and draws a screen-space color legend. SolveInstance
 * reads the inputs, meshes the geometry with BuildProbeMesh, picks a band with ResolveBand and
 * samples each vertex. It then takes the color range per bound from the Min/Max inputs, the color
 * range panel (FindPanelRange) or an automatic trimmed range (TryGetFieldRange, cached per field,
 * metric and band). BuildContours slices the mesh at NiceStep levels, and the resulting polylines,
 * labels and legend values stay in instance fields that DrawViewportWires and ClippingBox read
 * later. Those lists are cleared only on iteration 0, so contours from every iteration of one
 * solve pile up for the preview.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Orca.Core.Field;
using Orca.GH.UI;
using Rhino.Geometry;

namespace Orca.GH.Components
{
    /// <summary>
    /// Colors an observation surface with an acoustic metric sampled from the field.
    /// The surface (Surface / Brep / Mesh) is converted to a mesh -- Breps are meshed
    /// at the grid cell width, meshes are used as-is -- and each vertex is sampled.
    /// Contour lines are built at round values. The color legend is drawn in the viewport.
    /// The color range comes from the Min/Max inputs on this component, the color range
    /// panel, or is taken automatically from the field values.
    /// </summary>
    public class Orca_ProbeComponent : GH_Component
    {
        /// <summary>
        /// Choice list and display order for the Metric input, also quoted in error text; lookup
        /// itself goes through MetricNames, so "Ts" and "Arrival" resolve through the uppercase
        /// keys "TS" and "ARRIVAL".
        /// </summary>
        private static readonly string[] MetricOrder =
            { "SPL", "C50", "C80", "D50", "Ts", "EDT", "T20", "T30", "Arrival" };

        /// <summary>
        /// Case-insensitive keys let any casing of a MetricOrder entry resolve; SolveInstance trims
        /// the text before the lookup, and any other text is an error.
        /// </summary>
        private static readonly Dictionary<string, FieldMetric> MetricNames =
            new Dictionary<string, FieldMetric>(StringComparer.OrdinalIgnoreCase)
            {
                { "SPL", FieldMetric.Spl },
                { "C50", FieldMetric.C50 },
                { "C80", FieldMetric.C80 },
                { "D50", FieldMetric.D50 },
                { "TS", FieldMetric.Ts },
                { "EDT", FieldMetric.Edt },
                { "T20", FieldMetric.T20 },
                { "T30", FieldMetric.T30 },
                { "ARRIVAL", FieldMetric.ArrivalTime },
            };

        /// <summary>
        /// One color is shared by contour lines, their labels, the legend frame, the title and the
        /// tick marks.
        /// </summary>
        private static readonly Color ContourColor = Color.FromArgb(60, 60, 65);
        private const int ContourLabelHeight = 24;   // viewport pixels
        /// <summary>
        /// Reset only when DA.Iteration is 0 and set once a range has been resolved; DrawLegend
        /// draws nothing while it is false.
        /// </summary>
        private bool _legendValid;                   // set during solve, drawn with the preview
        /// <summary>
        /// With several iterations, each one overwrites the legend bounds, so the legend shows the
        /// range of the last surface that got that far.
        /// </summary>
        private double _legendMin;
        private double _legendMax;

        // field range cache -- main thread only (solve + preview)
        private AcousticField _rangeField;
        /// <summary>
        /// Together with _rangeField (compared by reference) and _rangeBand, this forms the cache
        /// key checked at the start of TryGetFieldRange.
        /// </summary>
        private FieldMetric _rangeMetric;
        private int _rangeBand;
        private double _rangeMin;
        private double _rangeMax;
        /// <summary>
        /// False until the first automatic range is computed; after that, only a change in field,
        /// metric or band forces a recompute.
        /// </summary>
        private bool _rangeValid;

        // contour lines (all distinct isovalues stacked into one list)
        private readonly List<Polyline> _contours = new List<Polyline>();
        /// <summary>
        /// Holds one entry per chain long enough to label, so it can have fewer entries than
        /// _contours.
        /// </summary>
        private readonly List<(Point3d Point, string Text)> _contourLabels =
            new List<(Point3d Point, string Text)>();
                                                    // viewport labels along the contour lines
        private string _legendTitle = "";

        // ------------------------------------------------------------------ setup

        public Orca_ProbeComponent()
            : base("Orca Probe", "OrcaProbe",
                "Colors an observation surface with an acoustic metric sampled instantly from the Field. " +
                "Surfaces/Breps are auto-meshed at the grid cell width (meshes are used as-is). The color " +
                "range is resolved in this order: Min/Max inputs, then the Orca Color Range panel " +
                "(if present on the canvas), then automatic (middle 70% of the grid values plus a margin, " +
                "rounded to nice numbers). A color-bar legend is drawn in the viewport.",
                "Orca", "03_Solver")
        {
        }

        /// <summary>
        /// Grasshopper uses this id to find the component in saved definitions, so changing it
        /// would stop existing files from loading it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("e8f1b3d0-7c25-4a69-b1f8-3d9e0a4c6b05");
        protected override System.Drawing.Bitmap Icon => Icons.Probe;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Field", "Field", "Acoustic response field (output of Orca Solver).", GH_ParamAccess.item);
            pManager.AddGeometryParameter("Surface", "Srf", "Observation surface (Surface/Brep is auto-meshed at the grid cell width; Mesh is used as-is).", GH_ParamAccess.item);
            pManager.AddParameter(new OrcaChoiceParam(
                "Metric", "Metric",
                "Metric: " + string.Join(" / ", MetricOrder) + ". Right-click the pin to pick.", MetricOrder, "SPL"));
            pManager.AddParameter(new OrcaChoiceParam(
                "Frequency", "Freq",
                "Band center frequency [Hz]: 125 / 250 / 500 / 1000 / 2000 / 4000. Right-click the pin to pick.",
                new[] { "125", "250", "500", "1000", "2000", "4000" }, "1000"));
            // Min and Max are optional, so an unconnected bound falls through to the panel or the
            // automatic range.
            pManager.AddNumberParameter("Min", "Min", "Lower bound of the color range (falls back to Orca Color Range, then auto).", GH_ParamAccess.item);
            // The index 4 refers to Min by registration order; SolveInstance reads the inputs by
            // the same indices 0 to 5, so reordering the parameters means changing both.
            pManager[4].Optional = true;
            pManager.AddNumberParameter("Max", "Max", "Upper bound of the color range (falls back to Orca Color Range, then auto).", GH_ParamAccess.item);
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("ColoredMesh", "Mesh", "Observation surface with vertex colors.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Values", "Vals", "Metric value per vertex.", GH_ParamAccess.list);
            pManager.AddTextParameter("Info", "Info", "Legend info (metric, band, range).", GH_ParamAccess.item);
            pManager.AddCurveParameter("Contours", "Cont", "Contour lines at round values (numeric labels are drawn in the viewport).", GH_ParamAccess.list);
        }

        /// <summary>
        /// Picks the band whose center is nearest in log-frequency, so distance is a ratio, not a
        /// difference: 1500 Hz gives |ln(1500/1000)| = 0.41 against |ln(1500/2000)| = 0.29 and so
        /// maps to 2000 Hz.
        /// </summary>
        private int ResolveBand(AcousticField field, string freqText)
        {
            double[] centers = field.Bands.CenterFrequencies;
            string t = (freqText ?? "").Trim();
            // An empty or "all" entry cannot be shown on one surface, so it is replaced by 1000
            // before parsing.
            if (t.Length == 0 || t.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Orca Probe shows a single band; 'all' is not supported. Using 1000 Hz.");
                t = "1000";
            }

            // Parsing uses the invariant culture, so "1000" and "1e3" work, but a decimal comma
            // does not and falls back to 1000 Hz.
            if (!double.TryParse(t, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double fq))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Could not parse the frequency '" + freqText + "'. Using 1000 Hz.");
                fq = 1000.0;
            }

            int best = 0;
            double bestDist = double.PositiveInfinity;
            for (int b = 0; b < centers.Length; b++)
            {
                // The Math.Max keeps the logarithm defined for zero or negative input; such a
                // value ends up at the lowest band, whose center gives the smallest log distance.
                double dist = Math.Abs(Math.Log(Math.Max(fq, 1e-9) / centers[b]));
                if (dist < bestDist) { bestDist = dist; best = b; }
            }
            // Only a remark, no warning: an input within 1 % of a center (1005 against 1000)
            // passes silently, while 1100 against 1000 reports the snap.
            if (Math.Abs(centers[best] - fq) > centers[best] * 0.01)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    string.Format("{0:0.#} Hz is not a band center; using the nearest band {1:0} Hz.", fq, centers[best]));
            return best;
        }

        // ------------------------------------------------------------------ solve

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The lists gather output from every iteration for the preview, so they are emptied
            // only when a new solve starts.
            if (DA.Iteration == 0)
            {
                _contours.Clear();
                _contourLabels.Clear();
                _legendValid = false;
            }

            object fieldObj = null;
            DA.GetData(0, ref fieldObj);
            // A null result means the Field input held nothing usable as an AcousticField, and the
            // iteration stops with an error.
            AcousticField field = GhConvert.Unwrap<AcousticField>(fieldObj);
            if (field == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Connect the Field output of Orca Solver to the Field input.");
                return;
            }

            object geoObj = null;
            if (!DA.GetData(1, ref geoObj))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Connect an observation surface (Surface / Brep / Mesh).");
                return;
            }

            // The grid cell size becomes the maximum edge length for Breps, so vertex spacing
            // follows the field resolution.
            Mesh mesh = BuildProbeMesh(geoObj, field.Grid.CellSize, out string meshError);
            if (mesh == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, meshError ?? "Failed to mesh the observation surface.");
                return;
            }
            // Only a warning: large meshes are still sampled in full.
            if (mesh.Vertices.Count > 200000)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    string.Format("The observation surface has {0:n0} vertices. Use a smaller surface if the display gets slow.", mesh.Vertices.Count));

            // These defaults remain when the choice inputs supply nothing.
            string metricText = "SPL";
            string freqText = "1000";
            DA.GetData(2, ref metricText);
            DA.GetData(3, ref freqText);

            double inputValue = 0.0;
            double? inputMin = null;
            double? inputMax = null;
            // Nullable bounds let an unset input stay distinct from an explicit 0 in the fallback
            // chain below.
            if (DA.GetData(4, ref inputValue)) inputMin = inputValue;
            inputValue = 0.0;
            if (DA.GetData(5, ref inputValue)) inputMax = inputValue;

            if (!MetricNames.TryGetValue(metricText.Trim(), out FieldMetric metric))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Unknown metric '" + metricText + "'. Valid: " + string.Join(" / ", MetricOrder));
                return;
            }

            // These four metrics are usable only when the field was computed with MapReverbTime
            // on; without it the iteration stops before any sampling.
            if ((metric == FieldMetric.T20 || metric == FieldMetric.T30 || metric == FieldMetric.Edt || metric == FieldMetric.Ts)
                && !field.MapReverbTime)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    metricText.ToUpperInvariant() + " needs reverberation-time mapping, which is off. Turn on 'MapReverbTime' in the Orca Settings panel and press Run.");
                return;
            }

            int band = ResolveBand(field, freqText);
            Point3d[] pts = mesh.Vertices.ToPoint3dArray();
            double[] values = new double[pts.Length];
            double surfMin = double.PositiveInfinity;
            double surfMax = double.NegativeInfinity;
            int validCount = 0;
            // NaN samples stay in the Values output at their vertex index but are left out of the
            // valid count and the surface min/max.
            for (int i = 0; i < pts.Length; i++)
            {
                double v = field.SampleMetric(metric, band, GhConvert.ToVec3(pts[i]));
                values[i] = v;
                if (double.IsNaN(v)) continue;
                validCount++;
                if (v < surfMin) surfMin = v;
                if (v > surfMax) surfMax = v;
            }
            // If every vertex is NaN there is nothing to color or contour, so no outputs are set.
            if (validCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "No valid values. The surface may lie outside the grid, or no energy reached the field.");
                return;
            }

            // Each bound falls back on its own: with only Min connected and no panel entry, lo
            // comes from the input and hi from the automatic field range.
            var (panelMin, panelMax) = FindPanelRange(metric);
            double? lo = inputMin ?? panelMin;
            double? hi = inputMax ?? panelMax;
            string minSource = inputMin.HasValue ? "input" : panelMin.HasValue ? "panel" : "auto";
            string maxSource = inputMax.HasValue ? "input" : panelMax.HasValue ? "panel" : "auto";
            // The automatic range is computed only when at least one bound is still missing, which
            // avoids scanning every cell.
            if (!lo.HasValue || !hi.HasValue)
            {
                if (!TryGetFieldRange(field, metric, band, out double autoMin, out double autoMax))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The field contains no valid values.");
                    return;
                }
                if (!lo.HasValue) lo = autoMin;
                if (!hi.HasValue) hi = autoMax;
            }

            double rangeMin = lo.Value;
            double rangeMax = hi.Value;
            // Keeps the normalizing division below from dividing by zero or flipping: Min 60 and
            // Max 60 become 60 to 60.000000001.
            if (rangeMax <= rangeMin) rangeMax = rangeMin + 1e-9;

            _legendMin = rangeMin;
            _legendMax = rangeMax;
            _legendTitle = string.Format("{0} @ {1:f0} Hz", metricText.ToUpperInvariant(), field.Bands.CenterFrequencies[band]);
            _legendValid = true;

            var colors = new Color[pts.Length];
            for (int i = 0; i < pts.Length; i++)
                colors[i] = ColorMaps.Jet(double.IsNaN(values[i]) ? double.NaN : (values[i] - rangeMin) / (rangeMax - rangeMin));

            // Colors go on a copy because a Mesh input is returned as-is from BuildProbeMesh, and
            // coloring it directly would change the upstream object.
            Mesh colored = mesh.DuplicateMesh();
            colored.VertexColors.SetColors(colors);

            // Aims for about eight contour intervals: a range of 40 gives 40/8 = 5, which is
            // already a nice value, so the step is 5.
            double step = NiceStep(rangeMax - rangeMin, 8);
            // Marks where this iteration's chains start in the shared list, so GetRange below
            // returns only them.
            int firstContour = _contours.Count;
            BuildContours(mesh, pts, values, rangeMin, rangeMax, step, field.Grid.CellSize);
            // The list collects every surface's contours for the preview; each surface outputs
            // only its own.
            var contours = _contours.GetRange(firstContour, _contours.Count - firstContour);

            // Reports where each bound came from (input, panel or auto) next to the surface's own
            // value span, so a clipped color range shows up in the text.
            string info =
                string.Format("{0} @ {1:f0} Hz\n", metricText.ToUpperInvariant(), field.Bands.CenterFrequencies[band]) +
                string.Format("Range {0:g6} ({1}) to {2:g6} ({3})\n", rangeMin, minSource, rangeMax, maxSource) +
                string.Format("Values on surface {0:f2} to {1:f2}\n", surfMin, surfMax) +
                string.Format("Valid vertices {0}/{1} / contours: {2} at step {3:g3}", validCount, pts.Length, contours.Count, step);

            DA.SetData(0, colored);
            DA.SetDataList(1, values);
            DA.SetData(2, info);
            // The stored Polylines are wrapped as PolylineCurves because the output is a curve
            // parameter.
            DA.SetDataList(3, contours.ConvertAll(p => new PolylineCurve(p)));
        }

        /// <summary>
        /// Levels start at the first multiple of step at or above rangeMin and stop at rangeMax,
        /// with a tiny tolerance so an exact top level still counts: rangeMin 62, rangeMax 100 and
        /// step 5 give 65, 70, ... 100.
        /// </summary>
        private void BuildContours(Mesh mesh, Point3d[] pts, double[] values,
            double rangeMin, double rangeMax, double step, double cellSize)
        {
            if (step <= 0) return;
            // round to step -> make values readable
            string labelFormat = step >= 1.0 ? "0" : step >= 0.1 ? "0.0" : step >= 0.01 ? "0.00" : "0.000";
            // Welding tolerance for joining segment ends, scaled to the cell size: a 0.5 cell
            // gives 5e-7.
            double tol = Math.Max(cellSize, 1e-9) * 1e-6;
            // Chains shorter than four cells get no label, which keeps small loops from being
            // crowded with text.
            double minLabelLength = 4.0 * cellSize;

            for (double level = Math.Ceiling(rangeMin / step) * step; level <= rangeMax + step * 1e-9; level += step)
            {
                var segs = new List<(Point3d, Point3d)>();
                foreach (MeshFace f in mesh.Faces)
                {
                    ContourTriangle(pts[f.A], values[f.A], pts[f.B], values[f.B], pts[f.C], values[f.C], level, segs);
                    // A quad is split along its A-C diagonal into triangles A-B-C and A-C-D, so
                    // the contour follows linear interpolation on each half.
                    if (f.IsQuad)
                        ContourTriangle(pts[f.A], values[f.A], pts[f.C], values[f.C], pts[f.D], values[f.D], level, segs);
                }

                // A level that crosses no triangle adds no chains and no labels.
                if (segs.Count == 0) continue;
                string text = level.ToString(labelFormat);
                foreach (Polyline ch in AssembleChains(segs, tol))
                {
                    _contours.Add(ch);
                    if (ch.Length >= minLabelLength)
                        _contourLabels.Add((PointAtHalfLength(ch), text));
                }
            }
        }

        // where the isovalue crosses a triangle of the mesh -- adds one contour segment
        private static void ContourTriangle(Point3d pa, double va, Point3d pb, double vb, Point3d pc, double vc,
            double level, List<(Point3d, Point3d)> segments)
        {
            // Any NaN corner makes interpolation meaningless, so contours stop at the edge of the
            // valid region.
            if (double.IsNaN(va) || double.IsNaN(vb) || double.IsNaN(vc)) return;
            Point3d p0 = default, p1 = default;
            int found = 0;
            void Edge(Point3d q1, double w1, Point3d q2, double w2)
            {
                if ((w1 - level) * (w2 - level) >= 0.0) return; // no crossing (or level endpoint)
                // Linear interpolation along the edge: values 60 and 70 with level 65 give tt =
                // 0.5, the edge midpoint.
                double tt = (level - w1) / (w2 - w1);
                Point3d p = q1 + (q2 - q1) * tt;
                if (found == 0) p0 = p; else if (found == 1) p1 = p;
                found++;
            }
            Edge(pa, va, pb, vb);
            Edge(pb, vb, pc, vc);
            Edge(pc, vc, pa, va);
            // A proper crossing hits exactly two edges; a vertex lying exactly on the level can
            // give only one, which adds nothing, and near-zero-length segments are dropped too.
            if (found == 2 && p0.DistanceToSquared(p1) > 1e-24) segments.Add((p0, p1));
        }

        /// <summary>
        /// Joins loose segments into polylines by matching end points that fall in the same
        /// tol-sized cell, so points that differ only by rounding noise are treated as one.
        /// </summary>
        private static List<Polyline> AssembleChains(List<(Point3d A, Point3d B)> segments, double tol)
        {
            (long, long, long) Key(Point3d p) => ((long)Math.Round(p.X / tol), (long)Math.Round(p.Y / tol), (long)Math.Round(p.Z / tol));
            // Maps each snapped end point to the indices of the segments touching it; inside a
            // mesh that is usually two.
            var map = new Dictionary<(long, long, long), List<int>>(segments.Count * 2);
            void Add(Point3d p, int i)
            {
                var k = Key(p);
                if (!map.TryGetValue(k, out var l)) map[k] = l = new List<int>(2);
                l.Add(i);
            }
            // Each segment is registered under both ends, so a chain can be extended from
            // whichever end it meets.
            for (int i = 0; i < segments.Count; i++) { Add(segments[i].A, i); Add(segments[i].B, i); }
            var used = new bool[segments.Count];

            // Extend the chain at one end: take an unused segment that shares the end point
            // and append its other point, until no such segment is left.
            void Grow(LinkedList<Point3d> c, bool atEnd)
            {
                while (true)
                {
                    Point3d end = atEnd ? c.Last.Value : c.First.Value;
                    if (!map.TryGetValue(Key(end), out var l)) return;
                    int next = -1;
                    foreach (int i in l) if (!used[i]) { next = i; break; }
                    if (next < 0) return;
                    used[next] = true;
                    var (Q, R) = segments[next];
                    // The segment may be stored in either direction, so the endpoint matching the
                    // chain end is found by key and the other one is appended.
                    Point3d other = Key(Q) == Key(end) ? R : Q;
                    if (atEnd) c.AddLast(other); else c.AddFirst(other);
                }
            }

            var outList = new List<Polyline>();
            // Each still-unused segment starts a new chain, which grows forward and then backward;
            // a closed loop stops once every one of its segments is used.
            for (int si = 0; si < segments.Count; si++)
            {
                if (used[si]) continue;
                used[si] = true;
                var chain = new LinkedList<Point3d>();
                chain.AddLast(segments[si].A); chain.AddLast(segments[si].B);
                Grow(chain, true);
                Grow(chain, false);
                var chainPolyline = new Polyline(chain);
                if (chainPolyline.Count >= 2) outList.Add(chainPolyline);
            }
            return outList;
        }

        // center of the chain (for text placement)
        private static Point3d PointAtHalfLength(Polyline pl)
        {
            // Walks the segments adding up lengths and interpolates inside the one that passes
            // half the total: lengths 3 and 5 give half 4, i.e. 0.2 of the way along the second
            // segment.
            double half = pl.Length * 0.5, acc = 0.0;
            for (int i = 1; i < pl.Count; i++)
            {
                double d = pl[i - 1].DistanceTo(pl[i]);
                if (acc + d >= half && d > 0.0)
                    return pl[i - 1] + (pl[i] - pl[i - 1]) * ((half - acc) / d);
                acc += d;
            }
            // Reached only if no segment of nonzero length crosses the half mark, e.g. a chain of
            // coincident points; the middle vertex is used then.
            return pl[pl.Count / 2];
        }


        //------------------------------------------------------------------
        // nice rounding step (1 / 2 / 5 x 10^n) for about 'target' divisions of the range
        //------------------------------------------------------------------
        private static double NiceStep(double range, int target)
        {
            // Scales the raw step by its power of ten and snaps the leading digit to 1, 2, 5 or
            // 10: range 37 with target 8 gives 4.625, which becomes 5; range 0.9 with target 10
            // gives 0.09, which becomes 0.1.
            if (range <= 0) return 1.0;
            double raw = range / target;
            double p = Math.Pow(10.0, Math.Floor(Math.Log10(raw)));
            double n = raw / p;
            return (n < 1.5 ? 1.0 : n < 3.0 ? 2.0 : n < 7.0 ? 5.0 : 10.0) * p;
        }

        // ----------------------------------------------------------------- legend

        public override bool IsPreviewCapable => true;

        /// <summary>
        /// Widens the preview box with the contours, since the viewport could otherwise clip them;
        /// the legend is screen-space and needs no box.
        /// </summary>
        public override BoundingBox ClippingBox
        {
            get
            {
                BoundingBox bb = base.ClippingBox;
                foreach (Polyline pl in _contours) bb.Union(pl.BoundingBox);
                return bb;
            }
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            // Base previews still draw first, but a hidden or locked component shows no contours,
            // labels or legend.
            if (Hidden || Locked) return;
            foreach (Polyline pl in _contours)
                args.Display.DrawPolyline(pl, ContourColor, 1);
            foreach (var lab in _contourLabels)
                args.Display.Draw2dText(lab.Text, ContourColor, lab.Point, true, ContourLabelHeight);
            DrawLegend(args);
        }

        /// <summary>
        /// Lays out the color bar in pixels at the right edge, leaving 62 px for tick labels: in an
        /// 800x600 viewport the bar is min(270, 320) = 270 px high, its left edge is at x = 720 and
        /// its top at y = 165.
        /// </summary>
        private void DrawLegend(IGH_PreviewArgs args)
        {
            if (!_legendValid) return;
            var vp = args.Viewport.Size;
            // Below 160 px in either direction the legend is skipped.
            if (vp.Width < 160 || vp.Height < 160) return;

            float barH = Math.Min(vp.Height * 0.45f, 320f);
            float barLeft = vp.Width - 62f - 18f;   // left edge of the 18 px wide bar
            float top = (vp.Height - barH) * 0.5f;
            // One horizontal line per pixel row fills the bar; the minimum of 2 keeps the steps -
            // 1 divisor above zero.
            int steps = Math.Max(2, (int)barH);
            for (int i = 0; i < steps; i++)
            {
                // top = max, bottom = min
                double c = 1.0 - i / (double)(steps - 1);
                float y = top + i;
                args.Display.Draw2dLine(new PointF(barLeft, y), new PointF(barLeft + 18f, y), ColorMaps.Jet(c), 1.5f);
            }

            var frame = ContourColor;
            args.Display.Draw2dLine(new PointF(barLeft, top), new PointF(barLeft + 18f, top), frame, 1f);
            args.Display.Draw2dLine(new PointF(barLeft, top + barH), new PointF(barLeft + 18f, top + barH), frame, 1f);
            args.Display.Draw2dLine(new PointF(barLeft, top), new PointF(barLeft, top + barH), frame, 1f);
            args.Display.Draw2dLine(new PointF(barLeft + 18f, top), new PointF(barLeft + 18f, top + barH), frame, 1f);

            // Spans of 10 or more are labeled as integers, smaller spans with up to two decimals.
            string fmt = Math.Abs(_legendMax - _legendMin) >= 10 ? "0" : "0.##";
            args.Display.Draw2dText(_legendTitle, frame,
                new Rhino.Geometry.Point2d(barLeft + 9.0, top - 26.0), true, 14);
            DrawTick(args, barLeft + 18f, top, _legendMax.ToString(fmt));
            DrawTick(args, barLeft + 18f, top + barH * 0.5f, ((_legendMin + _legendMax) * 0.5).ToString(fmt));
            DrawTick(args, barLeft + 18f, top + barH, _legendMin.ToString(fmt));
        }

        /// <summary>
        /// Draws a 4 px tick at the bar's right edge and puts the text 8 px further right and 7 px
        /// higher, which roughly centers 14 px text on the tick.
        /// </summary>
        private static void DrawTick(IGH_PreviewArgs args, float xRight, float y, string text)
        {
            args.Display.Draw2dLine(new PointF(xRight, y), new PointF(xRight + 4f, y), ContourColor, 1f);
            args.Display.Draw2dText(text, ContourColor, new Rhino.Geometry.Point2d(xRight + 8.0, y - 7.0), false, 14);
        }

        // ------------------------------------------------------------ color range
        // resolve the range for the metrics in this order: inputs -> the panel -> automatically.
        private (double? Min, double? Max) FindPanelRange(FieldMetric metric)
        {
            // With no Color Range component in the document both bounds are null and SolveInstance
            // goes on to the automatic range.
            var panel = Orca_ColorRangeComponent.FindIn(OnPingDocument());
            if (panel == null) return (null, null);
            // A metric without an entry in the panel also gives (null, null); each bound that
            // comes back can be null on its own.
            return panel.Ranges.TryGetValue(metric, out var range) ? range : (null, null);
        }

        // round steps for automatic range
        private static double RoundStep(FieldMetric metric)
        {
            switch (metric)
            {
                case FieldMetric.Spl:
                case FieldMetric.C50:
                case FieldMetric.C80:
                    return 5.0;
                case FieldMetric.D50:
                    return 0.1;
                case FieldMetric.ArrivalTime:
                    return 0.001;
                default:
                    return 0.1;
            }
        }

        /// <summary>
        /// Builds a robust automatic range: sort the finite cell values, drop 15 % at each end,
        /// widen by 1.5/7 of the remaining spread on each side and round outward to a nice step.
        /// Example: lo 70, hi 90 gives margin 4.29, i.e. 65.71 to 94.29, with step NiceStep(28.57,
        /// 10) = 2, rounded to 64 to 96.
        /// </summary>
        private bool TryGetFieldRange(AcousticField field, FieldMetric metric, int band, out double min, out double max)
        {
            if (_rangeValid && ReferenceEquals(_rangeField, field) && _rangeMetric == metric && _rangeBand == band)
            {
                min = _rangeMin;
                max = _rangeMax;
                return true;
            }

            min = max = 0.0;
            var values = new List<double>(field.CellCount);
            for (int i = 0; i < field.CellCount; i++)
            {
                double v = field.GetMetric(metric, band, i);
                if (!double.IsNaN(v) && !double.IsInfinity(v)) values.Add(v);
            }
            // With no finite value in the whole field there is no range to report, and the caller
            // stops with an error.
            if (values.Count == 0) return false;

            values.Sort();
            int cut = (int)(values.Count * 0.15);
            if (values.Count - 2 * cut < 1) cut = 0; // approximately for small fields
            double lo = values[cut];
            double hi = values[values.Count - 1 - cut];
            double spread = hi - lo;
            double margin = spread / 7.0 * 1.5; // approximate margin
            min = lo - margin;
            max = hi + margin;

            double step = (spread > 0 ? NiceStep(max - min, 10) : RoundStep(metric));
            min = Math.Floor(min / step) * step;
            max = Math.Ceiling(max / step) * step;
            // Needed when all trimmed values are equal and already a multiple of the step: SPL all
            // at 80 would give 80 to 80, which becomes 80 to 85.
            if (max <= min) max = min + step;

            // The cache is stored only after a successful computation, so a failed attempt is
            // retried on the next solve.
            _rangeField = field; _rangeMetric = metric; _rangeBand = band;
            _rangeMin = min; _rangeMax = max; _rangeValid = true;
            return true;
        }

        // ------------------------------------------------------------------ mesh

        private static Mesh BuildProbeMesh(object geoObj, double cellSize, out string error)
        {
            error = null;
            object val = geoObj;
            // Grasshopper wrappers are unwrapped to the underlying Rhino geometry before the type
            // switch.
            if (val is IGH_Goo goo) val = goo.ScriptVariable();

            Brep brep = null;
            switch (val)
            {
                // A mesh without vertices does not match here and falls through to the default
                // error.
                case Mesh m when m.Vertices.Count > 0:
                    return m; // meshes are used as-is
                case Brep b:
                    brep = b;
                    break;
                case Surface s:
                    brep = Brep.CreateFromSurface(s);
                    break;
                // A Plane gets its own message, since it would otherwise meet the generic default
                // error.
                case Plane _:
                    error = "A Plane is infinite and cannot be an observation surface. Connect a finite Surface (e.g. Plane Surface) or a Mesh.";
                    return null;
                default:
                    error = "Connect a Surface / Brep / Mesh as the observation surface.";
                    return null;
            }

            // Reached when Brep.CreateFromSurface could not convert the surface.
            if (brep == null) { error = "Failed to convert the Surface to a Brep."; return null; }

            // the mesh is just a carrier for the colors, the metric is taken on each vertex.
            var mp = new MeshingParameters
            {
                MaximumEdgeLength = cellSize,
                MinimumEdgeLength = 0.0,
                RefineGrid = true,
                JaggedSeams = false,
                SimplePlanes = false,
            };

            // MaximumEdgeLength set to the cell size puts vertices about one cell apart, and
            // RefineGrid refines the mesh further.
            Mesh[] parts = Mesh.CreateFromBrep(brep, mp);
            if (parts == null || parts.Length == 0) { error = "Failed to mesh the observation surface."; return null; }

            var joined = new Mesh();
            // A multi-face Brep meshes into several parts; appending them gives one mesh, so
            // vertex indices line up with the Values output.
            foreach (Mesh p in parts) joined.Append(p);
            // The error stays null here, so the caller shows its generic meshing message.
            if (joined.Vertices.Count <= 0) return null;
            return joined;
        }
    }
}
