/*
 * Animates ray-trace paths in the Rhino viewport, either as moving dots at the wavefront or as
 * short trailing line segments. SolveInstance reads the trace, style, Tmax and optional Time,
 * converts the times to seconds and only marks the cache dirty. EnsureCache builds the cache on
 * Play, on a seek or on a timer tick; in still mode, a one-shot SolutionEnd handler builds it
 * instead. The cache holds the thinned polylines, the per-segment band energies and the air
 * attenuation. A WinForms timer advances _currentT and requests redraws, and DrawViewportWires
 * interpolates every cached polyline at _currentT.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;
using Orca.Core.Solver;
using Orca.Core.Scenes;
using GH_IWriter = GH_IO.Serialization.GH_IWriter;
using GH_IReader = GH_IO.Serialization.GH_IReader;
using DrawColor = System.Drawing.Color;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace Orca.GH.Components
{
    /// <summary>
    /// 音線を再生描画するコンポーネント。<see cref="TraceResult"/> を
    /// 受け取り、ビューポートにワイヤ描画でアニメーション再生する。
    /// 再生/停止/リセットはコンポーネント上の Play / Stop / Reset ボタンで行う。
    /// </summary>
    public class Orca_RayAnimationComponent : GH_Component, UI.IPlayerOwner
    {
        /// <summary>
        /// Pts and Times both have n+2 entries: the origin, n hits and the end point. Refl has n+1
        /// entries, one per segment, each holding the per-band energy at the start of that segment.
        /// </summary>
        private sealed class RayPolyline
        {
            public Point3d[] Pts = Array.Empty<Point3d>();
            public double[] Times = Array.Empty<double>();
            public double[][] Refl = Array.Empty<double[]>();   // refl[k][band]
        }

        /// <summary>
        /// Used both as the timer interval and as the real-time step in OnTick, so changing it
        /// changes the frame rate but not the playback rate.
        /// </summary>
        private const int TimerIntervalMs = 33;   // ≈30 fps

        /// <summary>
        /// Cached, thinned rays rebuilt by BuildCache; while empty, nothing is drawn.
        /// </summary>
        private readonly List<RayPolyline> _rays = new List<RayPolyline>();
        private RayStyle _style = new RayStyle();
        private TraceResult? _trace;
        private BoundingBox _clip = BoundingBox.Empty;
        /// <summary>
        /// End of playback in seconds; after a successful solve it is at least 1e-6.
        /// </summary>
        private double _maxT;
        /// <summary>
        /// Playback position in seconds, kept within [0, _maxT].
        /// </summary>
        private double _currentT;
        private bool _playing;
        /// <summary>
        /// True when the Time input has data; Play, Stop, Reset and seeks are then ignored.
        /// </summary>
        private bool _static;

        // 再生制御
        private WinFormsTimer? _timer;

        // ビュー描画キャッシュ (解が変わったときに再構築)
        private bool _cacheDirty;
        /// <summary>
        /// Document whose SolutionEnd event is subscribed, kept so the handler can be detached
        /// again.
        /// </summary>
        private GH_Document? _deferredCacheDocument;
        /// <summary>
        /// Per-band attenuation rate: the per-unit coefficient times the speed of sound, so ColorAt
        /// can apply exp(-a·t) with t in seconds.
        /// </summary>
        private double[] _airPerSec = Array.Empty<double>();
        private int _bandCount;
        /// <summary>
        /// Compared with the Tmax input on the next solve to tell an untouched auto value from a
        /// user value; saved by Write and restored by Read.
        /// </summary>
        private double _autoTms;   // Tmax が自動計算で返した値 [ms] (0 = 自動ではない)

        public Orca_RayAnimationComponent()
            : base("Orca Ray Anim", "OrcaRayAnim",
                   "Animates the rays in the viewport. Connect Rays (the Rays output of Orca Solver) and control playback with the Play / Stop / Reset buttons and the seek bar on the component. " +
                   "T is the max draw time [ms] (defaults to the maximum time in the trace), t is a time [ms] (shows a still frame when given), and Param is the display style (Orca Ray Style; defaults when omitted).",
                   "Orca", "03_Solver")
        { }

        public override Guid ComponentGuid =>
            new Guid("e3a9c7b5-6f28-4a15-9c31-2b8f4d6e5c70");

        protected override System.Drawing.Bitmap Icon => Icons.RayAnim;

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        // --- UI が参照するプロパティ -------------------------------------

        /// <summary>現在の再生時刻 [秒]。</summary>
        public double CurrentTime => _currentT;

        /// <summary>再生終了時刻 [秒]。</summary>
        public double MaxTime => _maxT;

        /// <summary>再生中か。</summary>
        public bool IsPlaying => _playing;

        /// <summary>固定時刻（静止画）モードか。</summary>
        public bool IsStatic => _static;

        /// <summary>アタッチ属性を専用属性クラスに差し替え、
        /// コンポーネント上に再生コントロールを描く。</summary>
        public override void CreateAttributes()
        {
            m_attributes = new UI.RayPlayerAttributes(this);
        }

        // --- コンポーネント I/O ------------------------------------------

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // SolveInstance reads the inputs by index 0 to 3, so this registration order must not
            // change.
            pManager.AddGenericParameter(
                "Rays", "Rays",
                "Ray trace result (the Rays output of Orca Solver).",
                GH_ParamAccess.item);
            // The default of 0 selects auto mode on the first solve.
            pManager.AddNumberParameter(
                "MaxTime", "Tmax",
                "Max draw time [ms]. 0 or less = auto (the latest arrival time in the trace). While auto, the adopted value is written back as the input default.",
                GH_ParamAccess.item, 0);
            int iTime = pManager.AddNumberParameter(
                "Time", "Time",
                "Time [ms]. When given, shows a still frame at that time instead of animating (playback when omitted).",
                GH_ParamAccess.item);
            // Optional, so leaving Time empty makes DA.GetData return false, which selects
            // playback.
            pManager[iTime].Optional = true;
            int iParam = pManager.AddGenericParameter(
                "Param", "Param",
                "Display style (output of Orca Ray Style; defaults to point / power / jet when omitted).",
                GH_ParamAccess.item);
            pManager[iParam].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Info", "Info", "Display info.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            object? rayObj = null;
            DA.GetData(0, ref rayObj);
            var res = GhConvert.Unwrap<TraceResult>(rayObj);
            // Anything that does not unwrap to a TraceResult clears the trace and the cache and
            // stops the timer, so DrawViewportWires draws nothing.
            if (res is null)
            {
                _trace = null;
                _rays.Clear();
                _cacheDirty = false;
                StopTimer();
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Rays is empty. Connect the Rays output of Orca Solver and click Run.");
                return;
            }

            // --- 表示スタイル (Param 入力) ---------------------------
            object? styleObj = null;
            DA.GetData(3, ref styleObj);
            var style = GhConvert.Unwrap<RayStyle>(styleObj);
            if (styleObj is not null && style is null)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Connect the output of Orca Ray Style to Param (showing with the default style).");
            _style = style?.Clone() ?? new RayStyle();

            // --- 時刻 T・t の解決 -----------------------------------
            // MaxTime が 0 以下、または前回自動で書き戻した値のままなら、
            // トレースの最大時刻から求めて input の既定値へ書き戻す。
            double tMs = 0;
            DA.GetData(1, ref tMs);
            // Example: Tmax is left at 0, so auto writes 125 into the input default. On the next
            // solve the input reads 125, which equals _autoTms with no wire, so it stays auto and
            // follows a new trace. Typing any other value makes it manual.
            bool autoTmax = tMs <= 0 ||
                (_autoTms > 0 && Params.Input[1].SourceCount == 0 && tMs == _autoTms);
            if (autoTmax)
            {
                // Seconds are rounded up to whole milliseconds, e.g. MaxEndTime 0.1234 s gives 124
                // ms.
                tMs = Math.Ceiling(res.MaxEndTime * 1000.0);
                // SetNumberDefault returns 0 when the input is wired, which disables the
                // auto-match test on the next solve.
                _autoTms = SetNumberDefault(1, tMs);
            }
            // 自動時は採用した値をニックネームに表示する。
            SetInputNickname(1, autoTmax ? $"Tmax {tMs:0}ms" : "Tmax");

            _trace = res;
            // The cache is only invalidated here; building it is deferred so that solving stays
            // cheap.
            _cacheDirty = true;
            _rays.Clear();
            _clip = BoundingBox.Empty;

            // Converts ms to seconds with a small positive floor, e.g. Tmax 200 ms gives 0.2 s.
            _maxT = Math.Max(1e-6, tMs / 1000.0);

            double tQueryMs = 0;
            _static = DA.GetData(2, ref tQueryMs);
            if (_static)
            {
                StopTimer();
                // Clamped into the playback range, e.g. Time 500 ms with Tmax 200 ms shows t = 0.2
                // s.
                _currentT = Math.Max(0.0, Math.Min(_maxT, tQueryMs / 1000.0));
            }
            else
            {
                // Playback keeps its position across re-solves, clamped into the new range.
                if (_currentT > _maxT) _currentT = _maxT;
                if (_currentT < 0) _currentT = 0;
            }
            // Still frames build the cache once the whole solution has ended; playback defers
            // building until Play, a seek or the next playing frame calls EnsureCache.
            ScheduleStaticCacheAfterSolution(_static);

            // Message (コンポーネント上に表示) と Info 出力をステータスで共有する。
            Message = _static
                ? $"Still t={_currentT * 1000.0:0} ms"
                : "Ready (deferred)";
            DA.SetData(0,
                $"Rays: drawing up to {Math.Min(res.RayCount, _style.MaxRays):n0} of {res.RayCount:n0} (deferred until display)\n" +
                (_static
                    ? $"Mode: still frame at t = {tQueryMs:0} ms\n"
                    : $"Mode: playback (speed x{_style.PlaybackSpeed:g3})\n") +
                $"Max draw time T: {tMs:0} ms" +
                (autoTmax ? " (auto = trace max)" : "") +
                $" / trace max {res.MaxEndTime * 1000.0:0} ms\n" +
                $"Style: {_style}");

            // Requests a viewport redraw so that the new state is shown.
            ExpirePreview(true);
        }

        // --- 再生制御コントロール (API) ---------------------------------

        /// <summary>再生を開始・再開する（コンポーネントの Play ボタンから呼ばれる）。</summary>
        public void Play()
        {
            // Ignored in still mode or without a trace.
            if (_static || _trace is null || _maxT <= 0) return;
            EnsureCache();
            if (_currentT >= _maxT) _currentT = 0;   // 末尾から再開するとき
            _playing = true;
            // The timer is created lazily on the first Play.
            EnsureTimer().Start();
            RedrawAll();
        }

        /// <summary>再生を一時停止する（コンポーネントの Stop ボタンから呼ばれる）。</summary>
        public void StopPlayback()
        {
            if (_static) return;
            _playing = false;
            _timer?.Stop();
            RedrawAll();
        }

        /// <summary>再生を停止し、時刻を先頭に戻す（コンポーネントの Reset ボタンから呼ばれる）。</summary>
        public void ResetPlayback()
        {
            if (_static) return;
            _playing = false;
            _timer?.Stop();
            _currentT = 0;
            RedrawAll();
        }

        /// <summary>指定の再生位置（0〜1）に移動する（コンポーネントのシークバーから呼ばれる）。</summary>
        public void SeekFraction(double fraction)
        {
            if (_static || _maxT <= 0) return;
            EnsureCache();
            // The fraction is clamped to [0, 1] and scaled, e.g. 0.5 with _maxT = 0.2 s gives 0.1
            // s.
            _currentT = Math.Max(0.0, Math.Min(1.0, fraction)) * _maxT;
            RedrawAll();
        }

        // --- 再生処理 ---------------------------------------------------

        private WinFormsTimer EnsureTimer()
        {
            // 33 ms 固定間隔で OnTick を呼び、経過時刻を進める。
            if (_timer is null)
            {
                _timer = new WinFormsTimer { Interval = TimerIntervalMs };
                _timer.Tick += OnTick;
            }
            return _timer;
        }

        private void OnTick(object? sender, EventArgs e)
        {
            // 再生速度 = _style.PlaybackSpeed 倍 (実時間 33 ms の進み × 速度)。
            double dt = (TimerIntervalMs / 1000.0) * Math.Max(1e-4, _style.PlaybackSpeed);
            // A re-solve during playback leaves the cache stale; the next frame rebuilds it.
            EnsureCache();
            _currentT += dt;
            // Reaching the end clamps the position and stops the timer; the next Play restarts
            // from 0 because _currentT >= _maxT.
            if (_currentT >= _maxT)
            {
                _currentT = _maxT;
                _playing = false;
                _timer?.Stop();
            }
            RedrawAll();
        }

        /// <summary>Grasshopper とビューポートの両方の再描画を要求する。</summary>
        private void RedrawAll()
        {
            // The canvas redraw refreshes the playback controls, and the Rhino redraw refreshes
            // the rays.
            Grasshopper.Instances.ActiveCanvas?.Invalidate();
            Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        private void StopTimer()
        {
            _playing = false;
            _timer?.Stop();
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Detaches any pending SolutionEnd handler so that a removed component is not called
            // back.
            ScheduleStaticCacheAfterSolution(false);
            if (_timer is not null)
            {
                _timer.Stop();
                // Unhooks and disposes the timer so that no more ticks reach this instance.
                _timer.Tick -= OnTick;
                _timer.Dispose();
                _timer = null;
            }
            base.RemovedFromDocument(document);
        }

        // --- ビューポートワイヤ描画 ------------------------------------

        /// <summary>プレビューを描画するコンポーネントとして扱う。</summary>
        public override bool IsPreviewCapable => true;

        /// <summary>描画する音線の全点を含む箱。</summary>
        public override BoundingBox ClippingBox =>
            _clip.IsValid ? _clip : base.ClippingBox;

        /// <summary>ビューポートにレイビジュアライゼーションをワイヤ描画する。</summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            if (Hidden || Locked || _trace is null) return;
            if (_rays.Count == 0) return;

            double t = _currentT;
            if (t <= 0) return;   // t = 0 では何も描かない。

            RayStyle style = _style;
            // At least 1, so the order coloring in ColorAt never divides by zero.
            double maxOrder = Math.Max(1, style.MaxOrder);
            var mono = System.Drawing.Color.FromArgb(45, 110, 200);
            // Rounded to whole pixels, at least 1, and used as both the dot size and the line
            // width.
            int size = Math.Max(1, (int)Math.Round(style.Size));

            foreach (RayPolyline ray in _rays)
            {
                double[] times = ray.Times;
                Point3d[] pts = ray.Pts;
                double endTime = times[times.Length - 1];

                if (style.Style == RayDrawStyle.Point)
                {
                    // 点: 波面の位置。終端時刻を過ぎた線は描かない。
                    if (t > endTime) continue;
                    // Example: with times [0, 0.01, 0.03] and t = 0.02, FindSegment gives 1 and
                    // Frac gives 0.5, so the dot sits midway between pts[1] and pts[2].
                    int k = FindSegment(times, t);
                    Point3d q = Lerp(pts[k], pts[k + 1], Frac(times[k], times[k + 1], t));
                    args.Display.DrawPoint(q, PointStyle.RoundSimple, size,
                        ColorAt(ray, k, t, style, maxOrder, mono));
                }
                else
                {
                    // 線: 時刻 t から TailSeconds だけ遡った区間を描く
                    // (終端時刻で打ち切る)。
                    double a = Math.Max(times[0], t - style.TailSeconds);
                    double b = Math.Min(t, endTime);
                    if (b <= a) continue;

                    // Walks forward from the segment containing a and draws each segment's overlap
                    // with [a, b]. Each piece is coloured at the time of its clipped end.
                    int seg = FindSegment(times, a);
                    while (seg < times.Length - 1)
                    {
                        double s0 = times[seg], s1 = times[seg + 1];
                        if (s0 >= b) break;
                        // FindSegment can return a segment that ends exactly at a, which
                        // contributes nothing, so it is skipped.
                        if (s1 <= a) { seg++; continue; }

                        double ta = Math.Max(s0, a);
                        double tb = Math.Min(s1, b);
                        Point3d p = Lerp(pts[seg], pts[seg + 1], Frac(s0, s1, ta));
                        Point3d q = Lerp(pts[seg], pts[seg + 1], Frac(s0, s1, tb));
                        args.Display.DrawLine(p, q,
                            ColorAt(ray, seg, tb, style, maxOrder, mono), size);
                        seg++;
                    }
                }
            }
        }

        /// <summary>区間 seg・時刻 t における色。
        /// パワー表示では区間開始時点の反射帯域値を使う。</summary>
        private DrawColor ColorAt(RayPolyline ray, int seg, double t,
                                   RayStyle style, double maxOrder, DrawColor mono)
        {
            switch (style.ColorBy)
            {
                case RayColorMode.Order:
                    // seg counts the hits before the segment, transmissions included. Example:
                    // maxOrder 10 and seg 3 map to 0.3; anything beyond maxOrder saturates at 1.
                    return style.Map(Math.Min(1.0, seg / maxOrder));
                case RayColorMode.Mono:
                    return mono;
                default:
                {
                    // 空気減衰と反射減衰を掛けた帯域平均エネルギ。
                    double[] refl = ray.Refl[seg];
                    double sum = 0.0;
                    for (int i = 0; i < _bandCount; i++)
                        sum += Math.Exp(-_airPerSec[i] * t) * refl[i];
                    // The floor of 1e-300 keeps Log10 finite when the energy is zero, and
                    // Math.Max(1, …) avoids dividing by zero when there are no bands.
                    double dB = 10.0 * Math.Log10(Math.Max(sum, 1e-300) / Math.Max(1, _bandCount));
                    // 0 dB → 1、-dBRange → 0 への線形マッピング。
                    double u = 1.0 + dB / style.PowerRangeDb;
                    if (u < 0) u = 0;
                    if (u > 1) u = 1;
                    return style.Map(u);
                }
            }
        }

        /// <summary>描画本数の上限まで間引いた経路のポリライン・時刻・
        /// 帯域ごとの反射エネルギ、空気減衰係数とクリッピング箱をキャッシュする。</summary>
        private void BuildCache()
        {
            _rays.Clear();
            _clip = BoundingBox.Empty;
            if (_trace is null) return;

            SoundScene scene = _trace.Scene;
            _bandCount = _trace.Bands.Count;
            _airPerSec = new double[_bandCount];
            for (int i = 0; i < _bandCount; i++)
                _airPerSec[i] = _trace.AirAttenuationPerUnit[i] * _trace.SpeedOfSoundUnits;

            Directivity? sd = _trace.SourceDirectivity;
            // Without a directivity, or with a monopole, every path starts with weight 1.
            bool weighDir = sd is not null && sd.Pattern != DirectivityPattern.Monopole;

            RayPath[] paths = _trace.Paths;

            // 総経路数に対する上限で間引く。
            int total = paths.Length;
            // Never more than the number of paths. With no paths, limit is 0 and SelectIndices
            // returns an empty array, leaving the cache empty.
            int limit = Math.Min(Math.Max(1, _style.MaxRays), total);

            // 採用する経路の添え字を求め、その経路だけをポリラインへ焼く。
            int[] indices = SelectIndices(total, limit, seed: total);
            var clip = BoundingBox.Empty;
            foreach (int pi in indices)
            {
                RayPath path = paths[pi];
                int n = path.Hits.Count;
                var pts = new Point3d[n + 2];
                var times = new double[n + 2];
                pts[0] = GhConvert.ToPoint3d(path.Origin);
                times[0] = 0.0;
                for (int k = 0; k < n; k++)
                {
                    pts[k + 1] = GhConvert.ToPoint3d(path.Hits[k].Position);
                    times[k + 1] = path.Hits[k].Time;
                }
                pts[n + 1] = GhConvert.ToPoint3d(path.EndPoint);
                // The end time is clamped to the last hit time so that the final segment never
                // runs backwards in time.
                times[n + 1] = Math.Max(path.EndTime, times[n]);   // 時刻は単調増加。

                // 初期放射方向の指向性重みを各帯域の初期値とする。
                double dirW = weighDir ? sd!.EnergyWeight(path.InitialDirection) : 1.0;

                // 反射ごとに (1−α) を帯域ごとに掛けた値を区間ごとに記録する
                // (透過は減衰させない)。
                var refl = new double[n + 1][];
                var acc = new double[_bandCount];
                for (int i = 0; i < _bandCount; i++) acc[i] = dirW;
                // refl[0] is the energy before any hit. The clones are needed because acc keeps
                // changing as hits are applied.
                refl[0] = (double[])acc.Clone();
                for (int k = 0; k < n; k++)
                {
                    HitRecord hit = path.Hits[k];
                    if (hit.Kind != ReflectionKind.Transmission)
                    {
                        double[] abs = scene.MaterialOf(hit.TriangleIndex).Absorption;
                        // Example: absorption 0.2 at two reflections leaves 0.8 × 0.8 = 0.64 of
                        // the initial weight.
                        for (int i = 0; i < _bandCount; i++) acc[i] *= 1.0 - abs[i];
                    }
                    refl[k + 1] = (double[])acc.Clone();
                }

                foreach (var pt in pts) clip.Union(pt);
                _rays.Add(new RayPolyline { Pts = pts, Times = times, Refl = refl });
            }
            _clip = clip;
            // Clearing the flag stops EnsureCache from rebuilding the cache until the next solve.
            _cacheDirty = false;
        }

        /// <summary>キャッシュが古いときだけ再構築する。</summary>
        private void EnsureCache()
        {
            if (_cacheDirty) BuildCache();
        }

        private void ScheduleStaticCacheAfterSolution(bool schedule)
        {
            // Any earlier subscription is detached first, so at most one handler is attached at a
            // time.
            if (_deferredCacheDocument is not null)
            {
                _deferredCacheDocument.SolutionEnd -= OnDeferredCacheSolutionEnd;
                _deferredCacheDocument = null;
            }

            if (!schedule) return;

            GH_Document? doc = OnPingDocument();
            // With no owning document nothing is scheduled; the cache then waits for EnsureCache.
            if (doc is null) return;

            _deferredCacheDocument = doc;
            doc.SolutionEnd += OnDeferredCacheSolutionEnd;
        }

        private void OnDeferredCacheSolutionEnd(object? sender, GH_SolutionEventArgs e)
        {
            // The handler detaches itself, so it runs once per scheduling.
            ScheduleStaticCacheAfterSolution(false);
            if (!_static || _trace is null || !_cacheDirty) return;  // 再生時は Play がキャッシュを構築する。
            BuildCache();
            // Expires the preview so that the newly built rays are drawn.
            ExpirePreview(true);
            RedrawAll();
        }

        /// <summary>インデックス 0..n-1 から無作為に最大 <paramref name="k"/> 件を
        /// 選ぶ (Vitter アルゴリズム R)。</summary>
        private static int[] SelectIndices(int n, int k, int seed)
        {
            // When no thinning is needed, every index is returned in order.
            if (k >= n)
            {
                var all = new int[n];
                for (int i = 0; i < n; i++) all[i] = i;
                return all;
            }
            var result = new int[k];
            var rng = new Random(seed);
            // Reservoir sampling keeps the first k indices, then each later index i replaces a
            // random slot with probability k/(i+1). Every index ends up with probability k/n, and
            // the result is not sorted.
            for (int i = 0; i < n; i++)
            {
                if (i < k)
                {
                    result[i] = i;
                }
                else
                {
                    int j = rng.Next(i + 1);
                    if (j < k) result[j] = i;
                }
            }
            return result;
        }

        // --- 補間の純計算 -----------------------------------------------

        /// <summary>時刻 t を含む線分の添え字 (終端以降は終端線分)。</summary>
        private static int FindSegment(double[] times, double t)
        {
            // Needs at least two times; the result lies in [0, times.Length - 2] so that k + 1 is
            // always valid.
            int last = times.Length - 2;
            if (t <= times[0]) return 0;
            if (t >= times[times.Length - 1]) return last;
            int lo = 0, hi = times.Length - 1;
            while (lo < hi)
            {
                // Finds the last index whose time is <= t; rounding mid up keeps the loop from
                // stalling when lo + 1 == hi. Example: times [0, 0.01, 0.03] with t = 0.01 gives
                // 1.
                int mid = (lo + hi + 1) >> 1;
                if (times[mid] <= t) lo = mid;
                else hi = mid - 1;
            }
            return Math.Min(lo, last);
        }

        /// <summary>
        /// A zero-length segment gives 0, which avoids dividing by zero.
        /// </summary>
        private static double Frac(double a, double b, double t) =>
            b > a ? (t - a) / (b - a) : 0.0;

        private static Point3d Lerp(Point3d a, Point3d b, double u) =>
            new Point3d(a.X + (b.X - a.X) * u,
                        a.Y + (b.Y - a.Y) * u,
                        a.Z + (b.Z - a.Z) * u);

        /// <summary>無接続の数値 Param の既定値を書き換える (値が変わるときだけ)。
        /// 書き込んだ値を返し、接続されている・数値 Param でない場合は 0 を返す。</summary>
        private double SetNumberDefault(int index, double value)
        {
            var param = Params.Input[index] as Param_Number;
            if (param is null) return 0.0;
            if (param.SourceCount > 0) return 0.0;   // 入力で置き換わる Param には書かない

            GH_Number? first = param.PersistentData.FirstItem(false);
            // Persistent data is rewritten only when the value differs.
            if (first is null || first.Value != value)
            {
                param.PersistentData.Clear();
                param.PersistentData.Append(new GH_Number(value));
            }
            return value;
        }

        /// <summary>input Param の表示ニックネームを切り替える (変化時はレイアウトを
        /// 無効化して再描画させる)。</summary>
        private void SetInputNickname(int index, string nickname)
        {
            IGH_Param param = Params.Input[index];
            if (param.NickName == nickname) return;
            param.NickName = nickname;
            param.Attributes?.ExpireLayout();
        }

        // --- 永続化 ---------------------------------------------------------
        // 自動計算した Tmax の既定値を保存する。

        public override bool Write(GH_IWriter writer)
        {
            // Only the auto value is stored; the playback state itself is not saved.
            writer.SetDouble("AutoTms", _autoTms);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            // Resetting first means a file without the key is read as "not auto".
            _autoTms = 0.0;
            reader.TryGetDouble("AutoTms", ref _autoTms);
            return base.Read(reader);
        }
    }
}
