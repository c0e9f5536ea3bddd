using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Orca.GH.Components;
using OrcaExample;
using Xunit;

namespace Orca.Tests
{
    /// <summary>The example document solved with few rays, with a Signal Player on the IR output.</summary>
    public sealed class PlaybackFixture : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "orca_playback_" + Guid.NewGuid().ToString("N"));
        public ExampleDocument Doc { get; }
        public Orca_SignalPlayerComponent Player { get; }

        public PlaybackFixture()
        {
            Directory.CreateDirectory(Folder);
            Doc = ExampleDocument.Build(Folder);
            ExampleDocument.Set(Doc.Solver, 2, new GH_Integer(3000));
            Doc.PressRun();
            Player = Doc.Add(new Orca_SignalPlayerComponent(), 3, 2);
            ExampleDocument.Wire(Doc.Ir, 0, Player, 0);
            Doc.Document.NewSolution(false);
        }

        public void Dispose()
        {
            Player.RemovedFromDocument(Doc.Document);
            Doc.Ir.RemovedFromDocument(Doc.Document);
            Directory.Delete(Folder, true);
        }
    }

    [Collection("Document")]
    public class PlaybackTests : IClassFixture<PlaybackFixture>
    {
        readonly PlaybackFixture _f;

        public PlaybackTests(PlaybackFixture fixture) { _f = fixture; }

        static RectangleF LaidOut(IGH_DocumentObject obj)
        {
            obj.Attributes.ExpireLayout();
            obj.Attributes.PerformLayout();
            return obj.Attributes.Bounds;
        }

        static GH_ObjectResponse Click(IGH_DocumentObject obj, float x, float y)
        {
            var e = new GH_CanvasMouseEvent(new MouseEventArgs(MouseButtons.Left, 1, (int)Math.Round(x), (int)Math.Round(y), 0));
            return obj.Attributes.RespondToMouseDown(null, e);
        }

        string Info => _f.Player.Params.Output[0].VolatileData.AllData(true).Single().ToString();

        static string Time(double seconds) => string.Format("0:{0:00.00}", seconds);

        [Fact]
        public void PlayStopSeekAndResetOnTheControlsMoveThePositionAndState()
        {
            var player = _f.Player;
            Assert.True(player.HasSignal);
            Assert.InRange(player.MaxTime, 0.5, 10.0);
            Assert.Contains("/ mono /", Info);
            Assert.Contains("State: Ready / 0:00.00 of " + Time(player.MaxTime), Info);

            // Under the body: the Play | Stop | Reset row, 37 px above the bottom at its middle,
            // then the time text and the seek bar 8 px above the bottom.
            RectangleF b = LaidOut(player);
            float row = b.Bottom - 37f;
            Assert.Equal(GH_ObjectResponse.Handled, Click(player, b.X + b.Width / 6f, row));
            Assert.True(player.IsPlaying);
            Assert.Contains("State: Playing", Info);

            Thread.Sleep(150);
            Assert.Equal(GH_ObjectResponse.Handled, Click(player, b.X + b.Width / 2f, row));
            Assert.False(player.IsPlaying);
            double stopped = player.CurrentTime;
            Assert.InRange(stopped, 0.14, 1.0);
            Assert.Contains("State: Stopped / " + Time(stopped), Info);

            Assert.Equal(GH_ObjectResponse.Handled, Click(player, b.X + b.Width / 2f, b.Bottom - 8f));
            Assert.InRange(player.CurrentTime, player.MaxTime * 0.5 - 0.02, player.MaxTime * 0.5 + 0.02);

            Assert.Equal(GH_ObjectResponse.Handled, Click(player, b.X + b.Width * 5f / 6f, row));
            Assert.Equal(0.0, player.CurrentTime);
            Assert.Contains("State: Ready", Info);
            Assert.Empty(player.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void IrPlayButtonReachesThePlayerWithoutAWarning()
        {
            var ir = _f.Doc.Ir;
            // The play button is centred at the bottom, 14 px above the component's lower edge.
            RectangleF b = LaidOut(ir);
            Assert.Equal(GH_ObjectResponse.Handled, Click(ir, b.X + b.Width / 2f, b.Bottom - 14f));
            Assert.Empty(ir.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            Assert.Empty(ir.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        }
    }
}
