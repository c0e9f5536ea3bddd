/*
 * Holds SolvedExample, the fixture also used by ReportTests, and the tests of the signal chain:
 * binaural and Ambisonics IRs, auralization, convolution, FFT, signal math, stereo joining, and
 * WAV import, export and info. SolvedExample solves the example once with 3000 rays. Binaural and
 * SecondIr are created on first read and then reused. Solved adds a component at column 5, lets
 * the test set its inputs, solves and asserts there are no errors. Test WAVs are written at 48 kHz
 * into the fixture folder, which Dispose deletes after removing every object from the document.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Orca.Core.Acoustics;
using Orca.Core.Geometry;
using Orca.Core.Signal;
using Orca.Core.Solver;
using Orca.GH.Components;
using OrcaExample;
using Rhino.Geometry;
using Xunit;

namespace Orca.Tests
{
    /// <summary>
    /// The example document solved once with few rays, writing into a fresh temp folder. Components
    /// a test adds go to column 5, off the rendered canvas.
    /// </summary>
    public sealed class SolvedExample : IDisposable
    {
        /// <summary>
        /// The example's receiver, reused by the binaural, Ambisonics and info checks.
        /// </summary>
        public static readonly Point3d ReceiverAt = new Point3d(7.0, 5.5, 1.2);
        public string Folder { get; } = Canvas.NewFolder();
        public ExampleDocument Doc { get; }
        /// <summary>
        /// Null until Binaural or SecondIr is first read.
        /// </summary>
        Orca_BinauralComponent _binaural;
        Orca_IRComponent _secondIr;

        public SolvedExample()
        {
            Doc = ExampleDocument.Build(Folder);
            ExampleDocument.Set(Doc.Solver, 2, new GH_Integer(3000));
            Doc.PressRun();
        }

        /// <summary>Orca Binaural at the example's receiver, facing +X.</summary>
        public Orca_BinauralComponent Binaural => _binaural ?? (_binaural = Solved(new Orca_BinauralComponent(), 0, c =>
        {
            // Solver output 0 feeds input 0 and the receiver point goes to input 1, and this
            // happens once per fixture.
            ExampleDocument.Wire(Doc.Solver, 0, c, 0);
            ExampleDocument.Set(c, 1, new GH_Point(ReceiverAt));
        }));

        /// <summary>A second Orca IR, at another receiver.</summary>
        public Orca_IRComponent SecondIr => _secondIr ?? (_secondIr = Solved(new Orca_IRComponent(), 1, c =>
        {
            ExampleDocument.Wire(Doc.Solver, 0, c, 0);
            // A receiver other than the example's, so its index table differs from the first one.
            ExampleDocument.Set(c, 1, new GH_Point(new Point3d(3.0, 6.0, 1.5)));
        }));

        /// <summary>Adds the component, lets the test set its inputs, and solves the document.</summary>
        public T Solved<T>(T component, int row, Action<T> inputs) where T : GH_Component
        {
            // Column 5 is off the rendered canvas, and the row keeps the components of one test
            // class apart.
            Doc.Add(component, 5, row);
            inputs(component);
            // The whole document is solved, so the new component sees current upstream outputs.
            Doc.Document.NewSolution(false);
            // A component that errors fails the test here, before any of its outputs is read.
            Assert.Empty(component.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            return component;
        }

        public string WriteWav(string name, float[] samples, SignalMetadata metadata = null)
        {
            string path = Path.Combine(Folder, name);
            // Every helper WAV is written at 48 kHz, the same rate as the solved IRs.
            WavFile.Write(path, samples, 48000, metadata);
            return path;
        }

        /// <summary>Removing the components lets them delete their preview WAVs.</summary>
        public void Dispose()
        {
            // ToList copies the objects first so removal does not change the collection being
            // enumerated.
            foreach (var obj in Doc.Document.Objects.ToList()) Doc.Document.RemoveObject(obj, false);
            Directory.Delete(Folder, true);
        }
    }

    [Collection("Document")]
    public class SignalTests : IClassFixture<SolvedExample>
    {
        readonly SolvedExample _x;
        public SignalTests(SolvedExample x) { _x = x; }

        /// <summary>
        /// The IR component's output 0, read fresh on every access.
        /// </summary>
        ImpulseResponse Ir => Canvas.Out<ImpulseResponse>(_x.Doc.Ir, 0);

        /// <summary>
        /// Passes when actual lies within tolerance of expected, bounds included.
        /// </summary>
        static void Near(double expected, double actual, double tolerance) => Assert.InRange(actual, expected - tolerance, expected + tolerance);

        [Fact]
        public void BinauralIrIsLouderInTheEarFacingTheSource()
        {
            var bin = _x.Binaural;
            // Output 0 is the stereo IR, and outputs 1 and 2 carry the left and right ears as mono
            // IRs.
            var stereo = Canvas.Out<StereoImpulseResponse>(bin, 0);
            var left = Canvas.Out<ImpulseResponse>(bin, 1);
            var right = Canvas.Out<ImpulseResponse>(bin, 2);
            // The fs of Orca Settings (48 kHz), as for the IR; the ear IRs share the stereo samples.
            Assert.Equal(48000, stereo.SampleRate);
            Assert.Same(stereo.Left, left.Samples);
            Assert.Same(stereo.Right, right.Samples);
            Assert.Equal(("BinauralIR_L", "BinauralIR_R"), (left.Metadata.Name, right.Metadata.Name));
            // Facing +X from (7, 5.5), the source at (2.5, 2) is behind on the right (-Y).
            Assert.True(right.Peak() > 1.2 * left.Peak(), $"L {left.Peak()} / R {right.Peak()}");

            // A direct arrival of inverted source polarity (a dipole's back lobe) stays inverted in both ears.
            var inverted = new ReceiverArrival(0.01, new Vec3(1, 0, 0), 0, 0, 1.0, new float[] { 1, 1, 1, 1, 1, 1 }, -1f);
            var ears = new BinauralSynthesizer().Synthesize(new ReceiverResponse(new Vec3(0, 0, 0), 0.5,
                new[] { inverted }, BandDefinition.OctaveBands125To4k(), 343, 1, 1), new Vec3(1, 0, 0));
            // Inverted here means the negative peak outweighs the positive one in each ear.
            Assert.True(ears.Left.Min() < -ears.Left.Max() && ears.Right.Min() < -ears.Right.Max());
        }

        [Fact]
        public void AmbisonicsChannelsPointToTheSourceAndTheAmbiXWavHoldsThem()
        {
            // Inputs 3 and 4 give the folder and the file name foa, and input 5 is set true. The
            // written path is checked below.
            var foa = _x.Solved(new Orca_AmbisonicsComponent(), 2, c =>
            {
                ExampleDocument.Wire(_x.Doc.Solver, 0, c, 0);
                ExampleDocument.Set(c, 1, new GH_Point(SolvedExample.ReceiverAt));
                ExampleDocument.Set(c, 3, new GH_String(_x.Folder));
                ExampleDocument.Set(c, 4, new GH_String("foa"));
                ExampleDocument.Set(c, 5, new GH_Boolean(true));
            });
            // Outputs 0 to 3 are taken as W, Y, Z, X in ACN order, as the ratios below assume.
            var ch = Enumerable.Range(0, 4).Select(i => Canvas.Out<ImpulseResponse>(foa, i).Samples).ToArray();
            // At the direct sound (the W peak) X/Y/Z over W are the direction cosines towards the source.
            int k = Array.IndexOf(ch[0], ch[0].Max());
            var toSource = (new Vec3(2.5, 2.0, 1.5) - new Vec3(7.0, 5.5, 1.2)).Normalized();
            Near(toSource.Y, ch[1][k] / ch[0][k], 0.05);
            Near(toSource.Z, ch[2][k] / ch[0][k], 0.05);
            Near(toSource.X, ch[3][k] / ch[0][k], 0.05);

            string path = Canvas.Out<string>(foa, 4);
            Assert.Equal(Path.Combine(_x.Folder, "foa.wav"), path);
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                // In a canonical WAV header, offset 20 holds the format tag, then the channel
                // count and the sample rate. Format 3 is IEEE float, here with 4 channels at 48
                // kHz.
                reader.BaseStream.Position = 20;
                Assert.Equal((3, 4, 48000), ((int)reader.ReadInt16(), (int)reader.ReadInt16(), reader.ReadInt32()));
            }
            // The project's reader mixes the four ACN channels down to their mean.
            var (mono, _, meta) = WavFile.ReadWithMetadata(path);
            Assert.Equal(ch[0].Length, mono.Length);
            // Worked example: channel values 0.4, 0.1, 0.0 and 0.3 at k give a mono sample of 0.8
            // / 4 = 0.2.
            Near((ch[0][k] + ch[1][k] + ch[2][k] + ch[3][k]) / 4, mono[k], 1e-5);
            Assert.Equal("AmbiX(ACN/SN3D)", meta.Properties["Convention"]);
        }

        [Fact]
        public void AuralizeWritesTheDryWavConvolvedWithTheIrNormalised()
        {
            // A single 0.5 impulse at index 5, so the output is the IR shifted by 5 samples and
            // scaled.
            var dry = new float[100];
            dry[5] = 0.5f;
            string dryPath = _x.WriteWav("dry.wav", dry);
            string outPath = Path.Combine(_x.Folder, "aur", "auralized.wav");
            // Play = True: under Mono without a sound device SoundPlayer plays nothing and throws nothing.
            var aur = _x.Solved(new Orca_AuralizeComponent(), 3, c =>
            {
                ExampleDocument.Wire(_x.Doc.Ir, 0, c, 0);
                ExampleDocument.Set(c, 1, new GH_String(dryPath));
                ExampleDocument.Set(c, 2, new GH_Boolean(true));
                ExampleDocument.Set(c, 3, new GH_String(outPath));
            });
            Assert.Equal(outPath, Canvas.Out<object>(aur, 0));
            var (samples, fs) = WavFile.Read(outPath);
            var ir = Ir;
            // Full linear convolution yields 100 + L - 1 samples, at 48 kHz.
            Assert.Equal((dry.Length + ir.Samples.Length - 1, 48000), (samples.Length, fs));
            // The output peaks at 0.95, and the dry amplitude of 0.5 cancels in the normalisation,
            // so the gain is 0.95 over the IR peak.
            float gain = 0.95f / ir.Peak();
            // Every seventh sample is compared, within 1e-4.
            for (int i = 0; i < ir.Samples.Length; i += 7) Near(gain * ir.Samples[i], samples[i + 5], 1e-4);
        }

        [Fact]
        public void ConvolutionOfAMonoWavWithTheBinauralIrKeepsBothEars()
        {
            // A click of 1 at index 10, and the value read back from the WAV sets the expected
            // scale.
            var click = new float[100];
            click[10] = 1f;
            string clickPath = _x.WriteWav("click.wav", click);
            var stereo = Canvas.Out<StereoImpulseResponse>(_x.Binaural, 0);
            var conv = _x.Solved(new Orca_ConvolutionComponent(), 4, c =>
            {
                ExampleDocument.Set(c, 0, new GH_String(clickPath));
                ExampleDocument.Wire(_x.Binaural, 0, c, 1);
            });
            var result = Canvas.Out<StereoSignal>(conv, 0);
            // The click is read back from the file so the scale matches what the convolution
            // received after writing.
            float a = WavFile.Read(clickPath).samples[10];
            Assert.Equal(click.Length + stereo.Left.Length - 1, result.Length);
            for (int i = 0; i < stereo.Left.Length; i += 7)
            {
                // Each ear's IR must appear shifted by 10 samples.
                Near(a * stereo.Left[i], result.Left.Samples[i + 10], 1e-4);
                Near(a * stereo.Right[i], result.Right.Samples[i + 10], 1e-4);
            }
        }

        [Fact]
        public void FftOfASineWavPeaksAtItsFrequencyAndPlotsTheSpectrum()
        {
            // 0.1 s of a 1 kHz sine at amplitude 0.5, sampled at 48 kHz.
            var sine = Enumerable.Range(0, 4800).Select(i => (float)(0.5 * Math.Sin(2 * Math.PI * 1000 * i / 48000.0))).ToArray();
            string path = _x.WriteWav("sine.wav", sine);
            // Added directly at column 1, not through Solved, so it lies on the rendered canvas
            // and appears in the PNG.
            var fft = _x.Doc.Add(new Orca_FFTComponent(), 1, 2);
            ExampleDocument.Set(fft, 0, new GH_String(path));
            _x.Doc.Document.NewSolution(false);
            var freq = Canvas.Outs<double>(fft, 0);
            var mag = Canvas.Outs<double>(fft, 1);
            // 4800 samples pad to 8192: 4097 bins from 0 Hz to Nyquist.
            Assert.Equal(4097, freq.Count);
            Assert.Equal(24000.0, freq.Last());
            // The peak bin must lie within one bin width, 48000 / 8192 ≈ 5.86 Hz, of 1000 Hz.
            Near(1000, freq[mag.IndexOf(mag.Max())], 48000.0 / 8192);

            string png = Path.Combine(_x.Folder, "fft.png");
            _x.Doc.RenderCanvas(png);
            // The component's bounds, rounded to whole pixels, limit the scan to its own area of
            // the PNG.
            var box = Rectangle.Round(fft.Attributes.Bounds);
            int blue = 0, white = 0;
            using (var bitmap = new Bitmap(png))
                for (int y = box.Top; y < box.Bottom; y++)
                    for (int x = box.Left; x < box.Right; x++)
                    {
                        var c = bitmap.GetPixel(x, y);
                        // blue counts strongly blue pixels, taken as the curve, and white counts
                        // pixels brighter than 0.95.
                        if (c.B > 150 && c.B > c.R + 80) blue++;
                        if (c.GetBrightness() > 0.95f) white++;
                    }
            // More than 50 blue pixels means the curve was drawn.
            Assert.True(blue > 50, "spectrum curve pixels: " + blue);
            // The plot panel is light, so the dark grey labels and the light grid show.
            Assert.True(white > box.Width * box.Height / 3, "light panel pixels: " + white);
        }

        [Fact]
        public void SignalMathAppliesTheMenuOperationWithAScalar()
        {
            // Four samples, with a scalar B of 2 set on input 1.
            string path = _x.WriteWav("math.wav", new[] { 0.1f, -0.2f, 0.3f, 0.4f });
            // The reference is read back from the file so any rounding on write cannot break the
            // exact comparison.
            var a = WavFile.Read(path).samples;
            var math = _x.Solved(new Orca_SignalMathComponent(), 5, c =>
            {
                ExampleDocument.Set(c, 0, new GH_String(path));
                ExampleDocument.Set(c, 1, new GH_Number(2.0));
            });
            // Each menu label must set the shown message and apply its operation to every sample.
            foreach (var (label, message, op) in new (string, string, Func<double, double>)[]
            {
                ("Subtraction", "A - B", v => v - 2), ("Multiplication", "A x B", v => v * 2),
                ("Division", "A / B", v => v / 2), ("Addition", "A + B", v => v + 2),
            })
            {
                Canvas.ClickMenu(math, label);
                Assert.Equal(message, math.Message);
                var result = Canvas.Out<Signal>(math, 0);
                // Worked example for subtraction: 0.1 - 2 gives -1.9, compared after the same
                // float conversion.
                Assert.Equal(a.Select(v => (float)op(v)), result.Samples);
            }
        }

        [Fact]
        public void StereoSignalJoinsAWavAndTheIrAsLeftAndRight()
        {
            // 1000 sine samples for the left channel.
            string path = _x.WriteWav("left.wav", Enumerable.Range(0, 1000).Select(i => (float)Math.Sin(i * 0.1)).ToArray());
            var st = _x.Solved(new Orca_StereoSignalComponent(), 6, c =>
            {
                ExampleDocument.Set(c, 0, new GH_String(path));
                ExampleDocument.Wire(_x.Doc.Ir, 0, c, 1);
            });
            var stereo = Canvas.Out<StereoSignal>(st, 0);
            // Left is the WAV unchanged and right is the IR.
            Assert.Equal(WavFile.Read(path).samples, stereo.Left.Samples);
            Assert.Equal(Ir.Samples, stereo.Right.Samples);
            Assert.Equal(Ir.Samples.Length, stereo.Length);
            // The description at output 1 groups thousands, so the left count reads 1,000.
            Assert.StartsWith($"Stereo / L 1,000 + R {Ir.Samples.Length:n0} samples", Canvas.Out<string>(st, 1));
        }

        [Fact]
        public void SignalInReadsAWavWithItsEmbeddedMetadata()
        {
            // Name, kind, positions, radius and two custom properties, all embedded in the WAV.
            var meta = new SignalMetadata("Clap", SignalKind.Recording)
            {
                SourcePosition = new Vec3(1, 2, 3), ReceiverPosition = new Vec3(4, 5, 6), ReceiverRadius = 0.25,
            }.Set("Hall", "Main").Set("Folder", @"C:\new\rooms");
            var samples = new[] { 0.5f, -0.25f, 0.125f };
            string path = _x.WriteWav("clap.wav", samples, meta);
            var sigIn = _x.Solved(new Orca_SignalImportComponent(), 7, c => ExampleDocument.Set(c, 0, new GH_String(path)));
            // Choosing Kind: Sweep in the menu overrides the stored Recording kind.
            Canvas.ClickMenu(sigIn, "Kind: Sweep");
            var sig = Canvas.Out<Signal>(sigIn, 0);
            Assert.Equal(WavFile.Read(path).samples, sig.Samples);
            // The menu's kind replaces the stored one; everything else comes from the file.
            Assert.Equal(("Clap", SignalKind.Sweep, "Sweep"), (sig.Metadata.Name, sig.Metadata.Kind, sigIn.Message));
            Assert.Equal((new Vec3(1, 2, 3), new Vec3(4, 5, 6), 0.25),
                (sig.Metadata.SourcePosition.Value, sig.Metadata.ReceiverPosition.Value, sig.Metadata.ReceiverRadius.Value));
            // Signal In adds a SourceFile property holding the path it read.
            Assert.Equal(("Main", path), (sig.Metadata.Properties["Hall"], sig.Metadata.Properties["SourceFile"]));
            // The backslashes in the Folder value must come back unchanged.
            Assert.Equal(@"C:\new\rooms", sig.Metadata.Properties["Folder"]);
        }

        [Fact]
        public void SignalOutNamesTheWavFromTheTemplateTokens()
        {
            string folder = Path.Combine(_x.Folder, "out");
            var sigOut = _x.Solved(new Orca_SignalExportComponent(), 8, c =>
            {
                ExampleDocument.Wire(_x.Doc.Ir, 0, c, 0);
                ExampleDocument.Set(c, 1, new GH_String(folder));
                // Each # token becomes a metadata value, and #RECPOS gives x_y_z. #missing has no
                // value and becomes empty, which leaves the trailing underscore.
                ExampleDocument.Set(c, 2, new GH_String("#KIND_#NAME_#FS_#DUR_at#RECPOS_#RayCount_#missing"));
                ExampleDocument.Set(c, 3, new GH_Boolean(true));
                ExampleDocument.Set(c, 4, new GH_Boolean(true));
            });
            var ir = Ir;
            // Worked example: a duration of 0.8473 s becomes Math.Round(847.3) = 847, written as
            // 847ms.
            string expected = Path.Combine(folder, $"ImpulseResponse_IR_48000_{Math.Round(ir.Duration * 1000)}ms_at7_5.5_1.2_3000_.wav");
            Assert.Equal(new[] { expected }, Canvas.Outs<string>(sigOut, 0));
            var written = Signal.FromWav(expected);
            Assert.Equal((ir.Samples.Length, "IR", SignalKind.ImpulseResponse), (written.Length, written.Metadata.Name, written.Metadata.Kind));
            // The written file is normalised to a peak of 0.95.
            Near(0.95, written.Peak(), 1e-4);
        }

        [Fact]
        public void SignalInfoListsTheBinauralIrMetadata()
        {
            // Outputs 0 to 8 are name, kind, source, receiver, facing direction, radius, rate,
            // duration and property lines.
            var info = _x.Solved(new Orca_SignalInfoComponent(), 9, c => ExampleDocument.Wire(_x.Binaural, 0, c, 0));
            var stereo = Canvas.Out<StereoImpulseResponse>(_x.Binaural, 0);
            Assert.Equal(("BinauralIR", "BinauralImpulseResponse"), (Canvas.Out<string>(info, 0), Canvas.Out<string>(info, 1)));
            Assert.Equal(new Point3d(2.5, 2.0, 1.5), Canvas.Out<object>(info, 2));
            Assert.Equal(SolvedExample.ReceiverAt, Canvas.Out<object>(info, 3));
            Assert.Equal(new Vector3d(1, 0, 0), Canvas.Out<object>(info, 4));
            Assert.Equal(stereo.Metadata.ReceiverRadius.Value, Canvas.Out<double>(info, 5));
            Assert.Equal((48000, stereo.Duration), (Canvas.Out<int>(info, 6), Canvas.Out<double>(info, 7)));
            // The Solver's ray count travels in the properties as a key = value line.
            Assert.Contains("RayCount = 3000", Canvas.Outs<string>(info, 8));
        }
    }
}
