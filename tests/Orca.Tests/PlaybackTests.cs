/*
 * Drives a Signal Player and the IR component through simulated canvas clicks, then checks the
 * player's state, position and info text. PlaybackFixture builds and solves the example document
 * once for the class. It then adds a player wired to the IR's first output and solves again, so
 * the player holds a signal before any test runs. All tests share that one player, so play, stop,
 * seek and reset run in sequence inside a single test, and each click sets the state the next
 * assertion reads. Dispose takes the player and the IR out of the document before it deletes the
 * temp folder.
 */
using System;
using System.IO;
using System.Threading;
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
        /// <summary>
        /// Each fixture gets a fresh folder from Canvas.NewFolder, and Dispose deletes it with
        /// everything in it.
        /// </summary>
        public string Folder { get; } = Canvas.NewFolder();
        public ExampleDocument Doc { get; }
        public Orca_SignalPlayerComponent Player { get; }

        public PlaybackFixture()
        {
            Doc = ExampleDocument.Build(Folder);
            // Input 2 of the Solver is the ray count, and 3000 rays keeps the solve short.
            ExampleDocument.Set(Doc.Solver, 2, new GH_Integer(3000));
            // The document is solved before the player exists, so the player joins an IR that
            // already has its output.
            Doc.PressRun();
            Player = Doc.Add(new Orca_SignalPlayerComponent(), 3, 2);
            // The player sits at column 3, row 2, and takes IR output 0 on its input 0.
            ExampleDocument.Wire(Doc.Ir, 0, Player, 0);
            // Solving again carries the IR along the new wire into the player before any test
            // reads it.
            Doc.Document.NewSolution(false);
        }

        /// <summary>
        /// Detaches the player and then the IR from the document, and only afterwards deletes the
        /// folder holding the example's files.
        /// </summary>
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

        /// <summary>
        /// Read fresh on every access, so each assertion sees the text for the state at that
        /// moment.
        /// </summary>
        string Info => Canvas.Text(_f.Player, 0);

        /// <summary>
        /// Formats seconds the way the player shows them, with the minutes fixed at 0. For example,
        /// Time(1.5) gives "0:01.50".
        /// </summary>
        static string Time(double seconds) => string.Format("0:{0:00.00}", seconds);

        [Fact]
        public void PlayStopSeekAndResetOnTheControlsMoveThePositionAndState()
        {
            var player = _f.Player;
            // A player fed from the solved IR starts Ready at zero, and MaxTime bounds the IR
            // length to between 0.5 and 10 s.
            Assert.True(player.HasSignal);
            Assert.InRange(player.MaxTime, 0.5, 10.0);
            Assert.Contains("/ mono /", Info);
            Assert.Contains("State: Ready / 0:00.00 of " + Time(player.MaxTime), Info);

            // Under the body: the Play | Stop | Reset row, 37 px above the bottom at its middle,
            // then the time text and the seek bar 8 px above the bottom.
            Assert.Equal(GH_ObjectResponse.Handled, Canvas.Click(player, 1 / 6f, 37));
            // The first of three equal buttons, centred at 1/6 of the width, is Play.
            Assert.True(player.IsPlaying);
            Assert.Contains("State: Playing", Info);

            // 150 ms of playback moves the position past the 0.14 s lower bound checked after
            // Stop, and the 1 s upper bound leaves room for a slow host.
            Thread.Sleep(150);
            // The middle button, at half the width, is Stop, and it keeps the position instead of
            // rewinding.
            Assert.Equal(GH_ObjectResponse.Handled, Canvas.Click(player, 0.5f, 37));
            Assert.False(player.IsPlaying);
            double stopped = player.CurrentTime;
            Assert.InRange(stopped, 0.14, 1.0);
            Assert.Contains("State: Stopped / " + Time(stopped), Info);

            // Clicking the seek bar at half the width jumps to half of MaxTime, within 20 ms, and
            // the player stays stopped.
            Assert.Equal(GH_ObjectResponse.Handled, Canvas.Click(player, 0.5f, 8));
            Assert.InRange(player.CurrentTime, player.MaxTime * 0.5 - 0.02, player.MaxTime * 0.5 + 0.02);
            Assert.Contains("State: Stopped / " + Time(player.CurrentTime), Info);

            // The right-hand button, at 5/6 of the width, is Reset, which returns the position to
            // exactly zero and the state to Ready.
            Assert.Equal(GH_ObjectResponse.Handled, Canvas.Click(player, 5 / 6f, 37));
            Assert.Equal(0.0, player.CurrentTime);
            Assert.Contains("State: Ready", Info);
            // None of these clicks may leave a warning on the player.
            Assert.Empty(player.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void IrPlayButtonReachesThePlayerWithoutAWarning()
        {
            var ir = _f.Doc.Ir;
            // The play button is centred at the bottom, 14 px above the component's lower edge.
            Assert.Equal(GH_ObjectResponse.Handled, Canvas.Click(ir, 0.5f, 14));
            // A click that reaches the player must leave the IR with neither warnings nor errors.
            Assert.Empty(ir.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            Assert.Empty(ir.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        }
    }
}
