using System;
using System.Collections.Generic;
using System.Text;
using Grasshopper.Kernel;
using Orca.Core;
using Orca.Core.Acoustics;
using Orca.Core.Compute;
using Orca.Core.Field;
using Orca.Core.Geometry;
using Orca.Core.Sampling;
using Orca.Core.Scenes;
using Orca.Core.Solver;

namespace Orca.GH.Components
{
    /// <summary>
    /// Orca Solver -- traces rays from the Source through the Room and computes the acoustic
    /// response field. Runs only when Run is pressed; the Settings, Air Absorption and GPU panels
    /// are read from the canvas without wires, and a change to them or to the inputs marks the
    /// result as needing a new Run.
    /// </summary>
    public class Orca_SolverComponent : GH_Component
    {
        private const int DefaultRayCount = 10000;

        /// <summary>
        /// Result of the last Run, kept while the inputs and panels match the signature it was
        /// traced with.
        /// </summary>
        private TraceResult _trace;
        private AcousticField _field;
        private string _info;
        private long _signature;

        /// <summary>The signature without the absorption, which a resident trace is rebound across.</summary>
        private long _traceSignature;

        public Orca_SolverComponent()
            : base("Orca Solver", "OrcaSolver",
                "Traces rays from the Source through the Room and computes the acoustic response field. Connect Room (Orca Room / Orca Audience), Source (Orca Source) and the ray count, then press Run (a new Run is required after connecting). Speed of sound, time steps, reverberation mapping, the Field memory limit and the grid radius come from Orca Settings, the bands and air absorption from Orca Air Absorption and the GPU switch from Orca GPU (all wireless canvas panels). Outputs: Rays (to Orca IR / Binaural / Ambisonics / Ray Anim), Field (to Orca Probe) and Info (c, r_min, recommended ray counts, grid, refinement, memory).",
                "Orca", "03_Solver")
        { }

        public override Guid ComponentGuid => new Guid("e3a7c1d5-8b24-4f96-a0c3-5d1e9b7f2a48");
        protected override System.Drawing.Bitmap Icon => Icons.Solver;
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Room", "RO", "Acoustic elements (output of Orca Room / Orca Audience, multiple allowed).", GH_ParamAccess.list);
            pManager.AddGenericParameter("Source", "SRC", "Source object (output of Orca Source).", GH_ParamAccess.item);
            pManager.AddIntegerParameter("RayCount", "N", "Number of rays launched from the source (see Info for the recommended counts).", GH_ParamAccess.item, DefaultRayCount);
            pManager.AddBooleanParameter("Run", "Run", "Press (button) to trace. A change to the inputs or panels marks the result as needing a new Run.", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Rays", "Rays", "Ray trace result (to Orca IR / Orca Binaural / Orca Ambisonics / Orca Ray Anim).", GH_ParamAccess.item);
            pManager.AddGenericParameter("Field", "Field", "Acoustic response field (to Orca Probe).", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "Info", "Solver info (c, r_min, recommended ray counts, grid, refinement, memory).", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var rawRooms = new List<object>();
            if (!DA.GetDataList(0, rawRooms) || rawRooms.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Connect Room (the output of Orca Room).");
                return;
            }
            List<RoomElement> rooms = GhConvert.UnwrapRooms(rawRooms, out string err);
            if (rooms == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, err); return; }

            object sourceObj = null;
            DA.GetData(1, ref sourceObj);
            var source = GhConvert.Unwrap<Orca_SourceSpec>(sourceObj);
            if (source == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Connect Source (the output of Orca Source).");
                return;
            }

            int rayCount = DefaultRayCount;
            DA.GetData(2, ref rayCount);
            if (rayCount < 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "RayCount must be at least 1.");
                return;
            }
            bool run = false;
            DA.GetData(3, ref run);

            GH_Document document = OnPingDocument();
            var settings = Orca_SettingsComponent.FindIn(document);
            BandDefinition bands = Orca_AirAbsorptionComponent.FindIn(document)?.ToBandDefinition()
                                   ?? BandDefinition.OctaveBands125To4k();
            Orca_GpuComponent.FindIn(document)?.Apply();
            double c = settings?.SpeedOfSound ?? AcousticConstants.SpeedOfSound;
            double dtRays = settings?.TimeStepRays ?? AcousticConstants.DefaultTimeStep;
            double dtField = settings?.TimeStepField ?? AcousticConstants.DefaultTimeStepField;
            bool mapReverb = settings?.MapReverbTime ?? false;
            double maxGb = settings?.MaxFieldMemoryGb ?? 4.0;
            double? gridRadiusM = settings?.ReceiverRadiusM;
            double mpu = GhConvert.MetersPerUnit();

            // Everything the result depends on; a Run is needed whenever it changes.
            var (geometryHash, absorptionHash) = GhHash.HashRooms(rooms);
            long traceSignature = geometryHash;
            foreach (double v in new[] { source.Position.X, source.Position.Y, source.Position.Z,
                         source.PowerDb ?? 0.0, c, dtRays, dtField, maxGb, gridRadiusM ?? 0.0, mpu,
                         mapReverb ? 1.0 : 0.0 })
                traceSignature = GhHash.Add(traceSignature, v);
            traceSignature = GhHash.Add(traceSignature, rayCount);
            traceSignature = GhHash.Add(traceSignature, bands.AirAttenuation);
            traceSignature = GhHash.Add(traceSignature, bands.CenterFrequencies);
            if (source.Directivity != null)
            {
                var axis = source.Directivity.Axis;
                traceSignature = GhHash.Add(GhHash.Add(GhHash.Add(GhHash.Add(traceSignature,
                    (int)source.Directivity.Pattern), axis.X), axis.Y), axis.Z);
            }
            long signature = GhHash.Combine(traceSignature, absorptionHash);

            if (!run)
            {
                if (_trace != null && signature == _signature)
                {
                    SetOutputs(DA);
                    return;
                }
                Message = _trace != null ? "Run required" : "";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    _trace != null
                        ? "The inputs or settings changed since the last Run. Press Run to trace again."
                        : "Press Run to trace the rays.");
                return;
            }

            // Starts the numbered progress sequence that the downstream IR and Convolution
            // windows join.
            UI.ProgressRunner.BeginSequence(this);
            var info = new StringBuilder();
            try
            {
                Vec3 sourcePosition = GhConvert.ToVec3(source.Position);
                var units = new UnitScale(mpu);
                double cUnits = units.SpeedOfSoundInUnits(c);
                var airUnits = new double[bands.Count];
                for (int b = 0; b < bands.Count; b++) airUnits[b] = units.AirAttenuationInUnits(bands.AirAttenuation[b]);

                SoundScene scene = GhConvert.BuildSolverScene(rooms, 0.0, out SceneMeshRefinement refinement);
                FieldSolverStats stats = null;
                TraceResult trace = null;
                AcousticField field = null;
                ReverberationPrediction prediction = null;
                string fieldError = null;
                // Backend Cpu keeps every trace off the GPU, as it keeps the receivers and the deposit.
                bool gpuAllowed = GpuAcceleration.Backend != ComputeBackend.Cpu;
                bool gpuFellBack = false;
                var tracer = new RayTracer
                {
                    SpeedOfSound = cUnits,
                    AirAttenuation = airUnits,
                    SuppressGpuTrace = !gpuAllowed,
                    GpuFallback = () => gpuFellBack = true,
                };
                UI.ProgressRunner.Run<object>(this, "Orca - Ray Tracing", report =>
                {
                    report("Tracing rays", 0.0);
                    tracer.Progress = f => report("Tracing rays", 0.6 * f);
                    // Only the absorption changed: the resident trace is bound to the new scene, whose
                    // absorption the receivers and the deposit apply.
                    if (_trace?.ResidentTrace != null && traceSignature == _traceSignature && signature != _signature)
                        trace = _trace.ReboundToScene(scene);
                    else
                    {
                        // The resident traces first (on the device, or native for large grid scenes),
                        // then the managed tracer.
                        Vec3[] directions = FibonacciSphere.Directions(rayCount);
                        IResidentTrace resident = (gpuAllowed ? GpuRayTracer.TryTraceResident(tracer, scene, sourcePosition, directions) : null)
                            ?? (IResidentTrace)CpuNativeRayTracer.TryTrace(tracer, scene, sourcePosition, directions);
                        trace = resident != null
                            ? new TraceResult(scene, sourcePosition, resident, bands, cUnits, mpu, airUnits)
                            : new TraceResult(scene, sourcePosition, tracer.Trace(scene, sourcePosition, directions), bands, cUnits, mpu, airUnits);
                    }

                    report("Effective geometry", 0.6);
                    var geometry = new EffectiveGeometryCalculator().Calculate(scene.Triangles, sourcePosition, rooms.Count);
                    prediction = ReverberationEstimate.PredictFromEffectiveGeometry(
                        geometry.EffectiveVolume, geometry.EffectiveAreas, scene.Materials, bands, mpu, c);

                    // A refused Field (over the memory cap) still leaves the Rays usable.
                    report("Field", 0.7);
                    try
                    {
                        field = FieldSolver.Solve(scene, sourcePosition, trace.ResidentTrace == null ? trace.Paths : null,
                            trace.ResidentTrace, bands, cUnits, airUnits, mpu,
                            source.PowerDb ?? 0.0, mapReverb, gridRadiusM.HasValue ? gridRadiusM.Value / mpu : 0.0,
                            maxGb, out stats, f => report("Field", 0.7 + 0.3 * f));
                    }
                    catch (InvalidOperationException ex) { fieldError = ex.Message; }
                    return null;
                });
                // The shared receiving window opens now, so it shows from the end of the trace on.
                UI.ProgressRunner.PrepareAggregatedProgress("Preparing...");

                trace.SourceDirectivity = source.Directivity;
                var names = new string[rooms.Count];
                var audience = new AudienceInfo[rooms.Count];
                for (int i = 0; i < rooms.Count; i++)
                {
                    // Rooms without a Rhino layer have no name; IR's Room keys number from 1.
                    names[i] = rooms[i].Name ?? "RO" + (i + 1);
                    audience[i] = rooms[i].Audience;
                }
                trace.ElementNames = names;
                trace.ElementAudience = audience;
                trace.EffectiveAreasM2 = prediction.EffectiveAreasM2;
                trace.EffectiveVolumeM3 = prediction.EffectiveVolumeM3;
                trace.SabineReverberationTime = prediction.SabineSeconds;
                trace.EyringReverberationTime = prediction.EyringSeconds;
                double volume = prediction.EffectiveVolumeM3;
                double rMinM = RayStatistics.MinReceiverRadius(volume, rayCount, c, dtRays);
                trace.MinReceiverRadius = rMinM / mpu;
                if (fieldError != null) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, fieldError);
                if (gpuFellBack)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"The GPU trace failed (code {GpuAcceleration.LastTraceErrorCode}); the rays were traced on the CPU.");
                if (field != null && trace.ResidentTrace is GpuResidentTrace && gpuAllowed && GpuAcceleration.Enabled && !stats.CompressUsedGpu)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"The GPU field summary failed (code {GpuAcceleration.LastFieldSummaryErrorCode}); the Field was compressed on the CPU.");

                double receiverM = settings?.ReceiverRadiusM ?? 0.30;
                double cellM = field != null ? field.Grid.CellSize * mpu : 0.0;
                info.AppendLine($"c = {c:f1} m/s / {rayCount:n0} rays / {trace.HitCount:n0} hits / escaped {trace.EscapedRays:n0} / capped {trace.CappedRays:n0}");
                info.AppendLine($"r_min = {rMinM:f3} m (dt = {dtRays:g3} s)");
                info.AppendLine($"Recommended rays: {RayStatistics.RecommendedRayCountForRadius(volume, receiverM, c, dtRays):n0} for a {receiverM:g3} m receiver (dt = {dtRays:g3} s)" +
                                (field != null ? $", {RayStatistics.RecommendedRayCount(volume, cellM, c, dtField):n0} for the grid (dt = {dtField:g3} s)" : ""));
                info.AppendLine($"Veff = {volume:n1} m3 / T Sabine = {string.Join(" / ", Array.ConvertAll(prediction.SabineSeconds, v => v.ToString("f2")))} s");
                if (tracer.LastTraceUsedGpu)
                    info.AppendLine($"GPU trace: upload {tracer.LastGpuUploadMilliseconds:f1} / compute {tracer.LastGpuComputeMilliseconds:f1} / download {tracer.LastGpuDownloadMilliseconds:f1} / native {tracer.LastGpuNativeMilliseconds:f1} / materialize {tracer.LastGpuMaterializeMilliseconds:f1} ms" +
                                    $" (first pass {tracer.LastGpuFirstPassMilliseconds:f1}, prepare {tracer.LastGpuPrepareMilliseconds:f1}, compact {tracer.LastGpuCompactMilliseconds:f1}, overflow {tracer.LastGpuOverflowMilliseconds:f1} ms)" +
                                    $"; {tracer.LastGpuVisitedCells:n0} cells visited, {tracer.LastGpuEmptyJumps:n0} empty jumps, {tracer.LastGpuTriangleTests:n0} triangle tests" +
                                    $"; {tracer.LastGpuFixedCapacity} hits per ray fixed, {tracer.LastGpuOverflowRays:n0} rays over, at most {tracer.LastGpuMaxHitCount}{(tracer.LastGpuUsedFullSecondPass ? ", full second pass" : "")}");
                info.AppendLine($"Refinement: {refinement.OriginalTriangleCount:n0} -> {refinement.RefinedTriangleCount:n0} triangles (target {refinement.TargetLength * mpu:g3} m)");
                info.Append(field == null ? "Field: " + fieldError
                    : $"Grid: {field.Grid.Nx} x {field.Grid.Ny} x {field.Grid.Nz} cells of {cellM:g3} m (radius {cellM * Math.Sqrt(3.0) / 2.0:g3} m)" +
                      (stats.ReverbMapped ? ", reverberation mapped" : "") +
                      (stats.DepositUsedGpu ? (stats.CompressUsedGpu ? ", deposited and compressed on the GPU" : ", deposited on the GPU") : "") +
                      $"; memory {stats.HistogramGb:g3} GB of {maxGb:g3} GB, {stats.DepositMilliseconds + stats.CompressMilliseconds:n0} ms");

                _trace = trace;
                _field = field;
                _info = info.ToString();
                _signature = signature;
                _traceSignature = traceSignature;
            }
            catch (Exception ex)
            {
                _trace = null;
                _field = null;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }
            SetOutputs(DA);
        }

        private void SetOutputs(IGH_DataAccess DA)
        {
            DA.SetData(0, _trace);
            DA.SetData(1, _field);
            DA.SetData(2, _info);
            Message = $"{_trace.RayCount:n0} rays";
        }
    }
}
