/*
 * Shows progress dialogs for long-running component work and keeps their numbering consistent
 * across a chain of downstream components in one document solution. BeginSequence walks the wires
 * from a root component, counts the windows each participant will open and subscribes to the
 * document's SolutionEnd. Run then opens a modal window of its own, numbered when the owner is in
 * the sequence, or sends an aggregated owner to one shared modeless window whose bar spans every
 * item. Sequence state lives in static fields guarded by SequenceGate, and windows are shown and
 * updated outside that lock. OnSolutionEnd closes the shared window and resets the state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;

namespace Orca.GH.UI
{
    internal static class ProgressRunner
    {
        /// <summary>
        /// Guards the sequence state below; methods whose names end in Locked, and
        /// DetachSolutionEnd, expect the caller to already hold it.
        /// </summary>
        private static readonly object SequenceGate = new object();
        /// <summary>
        /// Components of the current sequence by InstanceGuid; only these get numbered window
        /// titles.
        /// </summary>
        private static readonly HashSet<Guid> SequenceParticipants = new HashSet<Guid>();
        private static readonly HashSet<Guid> AggregatedParticipants = new HashSet<Guid>();
        /// <summary>
        /// Keys from AggregatedKey for items already counted, so each item advances the shared bar
        /// once.
        /// </summary>
        private static readonly HashSet<string> AggregatedCompleted = new HashSet<string>();
        /// <summary>
        /// Item count registered per aggregated component; it only grows, and each increase is
        /// added to _aggregatedTotal.
        /// </summary>
        private static readonly Dictionary<Guid, int> AggregatedItemCounts = new Dictionary<Guid, int>();
        private static GH_Document _sequenceDocument;
        private static int _sequenceTotal;
        /// <summary>
        /// Windows opened so far in the sequence, used as the running number in titles.
        /// </summary>
        private static int _openedWindows;
        private static int _aggregatedTotal;
        private static int _aggregatedCompleted;
        private static string _aggregatedTitle = "Orca - Progress";
        private static string _aggregatedItemName = "Item";
        private static ProgressWindow _aggregatedWindow;
        private static Form _aggregatedOwner;
        private static bool _aggregatedOwnerWasEnabled;

        /// <summary>
        /// Closes any shared window left from an earlier sequence, resets every counter and
        /// recounts the windows the sequence is expected to open. All aggregated participants share
        /// one window, so together they add one to _sequenceTotal, while their items add to
        /// _aggregatedTotal. Example: a plain participant with ProgressWindowCount 2 and two
        /// aggregated ones with 3 and 4 items give _sequenceTotal 3 and _aggregatedTotal 7.
        /// </summary>
        public static void BeginSequence(GH_Component root)
        {
            CloseAggregatedWindow();
            var document = root.OnPingDocument();
            var participants = FindDownstreamParticipants(root);
            lock (SequenceGate)
            {
                // Unhooking the old document first keeps OnSolutionEnd from being attached twice.
                DetachSolutionEnd();
                SequenceParticipants.Clear();
                AggregatedParticipants.Clear();
                AggregatedCompleted.Clear();
                AggregatedItemCounts.Clear();
                _openedWindows = 0;
                _sequenceTotal = 0;
                _aggregatedTotal = 0;
                _aggregatedCompleted = 0;
                bool countedAggregatedWindow = false;
                foreach (var participant in participants)
                {
                    SequenceParticipants.Add(participant.InstanceGuid);
                    int windowCount = participant is IProgressSequenceParticipant sequence
                        ? Math.Max(1, sequence.ProgressWindowCount) : 1;
                    if (participant is IAggregatedProgressParticipant aggregated)
                    {
                        AggregatedParticipants.Add(participant.InstanceGuid);
                        // An aggregated participant claims at least as many items as it has
                        // windows.
                        int itemCount = Math.Max(windowCount, aggregated.AggregatedProgressItemCount);
                        AggregatedItemCounts[participant.InstanceGuid] = itemCount;
                        _aggregatedTotal += itemCount;
                        // With several aggregated participants, the last one's title and item name
                        // are the ones shown.
                        _aggregatedTitle = aggregated.AggregatedProgressTitle;
                        _aggregatedItemName = aggregated.AggregatedProgressItemName;
                        if (!countedAggregatedWindow)
                        {
                            _sequenceTotal++;
                            countedAggregatedWindow = true;
                        }
                    }
                    else
                    {
                        _sequenceTotal += windowCount;
                    }
                }
                _sequenceDocument = document;
                if (_sequenceDocument != null)
                {
                    _sequenceDocument.SolutionEnd += OnSolutionEnd;
                }
            }
        }

        /// <summary>
        /// Opens the shared window ahead of the work and shows the first item at 0% when a sequence
        /// with aggregated items is active; otherwise it returns without doing anything. DoEvents
        /// lets the new window paint before the caller carries on.
        /// </summary>
        public static void PrepareAggregatedProgress(string phase)
        {
            ProgressWindow window;
            bool showWindow;
            lock (SequenceGate)
            {
                if (_aggregatedTotal < 1 || _sequenceDocument == null)
                    return;
                window = EnsureAggregatedWindowLocked(false, out showWindow);
            }
            ShowAggregatedWindow(window, showWindow);
            window.UpdateStatus(FormatAggregatedPhase(phase, 1, _aggregatedTotal), 0.0);
            Application.DoEvents();
        }

        /// <summary>
        /// Runs work on a thread-pool task and shows its progress until it finishes, then returns
        /// its result or rethrows its exception. The callback handed to work stores the latest
        /// phase and fraction and throws OperationCanceledException once cancellation is requested,
        /// so every progress report is a cancellation checkpoint. Aggregated owners go to
        /// RunAggregated; other owners get their own modal window.
        /// </summary>
        public static T Run<T>(GH_Component owner, string title,
                               Func<Action<string, double>, T> work,
                               bool cancellable = false,
                               int aggregateItemIndex = 0,
                               int aggregateItemCount = 1)
        {
            // Registering first lets an aggregated owner join, or start, a sequence before the
            // check below.
            ConfigureAggregatedItems(owner, aggregateItemCount);
            if (IsAggregated(owner))
                return RunAggregated(owner, work, cancellable, aggregateItemIndex);
            string phase = "Preparing...";
            double fraction = 0.0;
            var gate = new object();
            // Adds a (current/total) suffix only when the owner belongs to the active sequence,
            // and advances the window counter when it does.
            title = NumberedTitle(owner, title);
            using (var window = new ProgressWindow(title, cancellable))
            {
                var task = System.Threading.Tasks.Task.Run(() => work((p, f) =>
                {
                    if (window.CancelRequested)
                        throw new OperationCanceledException("Run was canceled.");
                    // Phase and fraction are written and read under one lock, so the timer never
                    // pairs one report's phase with another's fraction.
                    lock (gate) { phase = p; fraction = f; }
                }));

                var tick = new System.Windows.Forms.Timer { Interval = 60 }; // ~16 fps repaint
                using (tick)
                {
                    tick.Tick += (s, e) =>
                    {
                        string p; double f;
                        lock (gate) { p = phase; f = fraction; }
                        window.UpdateStatus(p, f);
                        // Closing the window ends the ShowDialog call below, which is how this
                        // thread learns that the work is done.
                        if (task.IsCompleted) window.Close();
                    };
                    tick.Start();

                    // Modal over the document editor when it is visible.
                    var editor = Instances.DocumentEditor;
                    if (editor != null && editor.Visible) window.ShowDialog(editor);
                    else window.ShowDialog();
                }

                if (!task.IsCompleted)
                {
                    // The window was closed before the work finished: request cancellation
                    // and give the worker a short time to reach its next checkpoint.
                    window.RequestCancel();
                    if (!task.Wait(TimeSpan.FromSeconds(3)))
                    {
                        ObserveWhenDone(task);
                        throw new OperationCanceledException("Run was canceled (progress dialog closed).");
                    }
                }
                // Rethrow the inner exception rather than the AggregateException wrapper.
                try { return task.Result; }
                catch (AggregateException ae)
                {
                    var flat = ae.Flatten();
                    if (flat.InnerException != null) throw flat.InnerException;
                    throw;
                }
            }
        }

        /// <summary>
        /// Counts one aggregated item as finished without running any work, then moves the shared
        /// bar. Repeated calls for the same owner and index count once, because the key set rejects
        /// duplicates. Example: with 7 items and 2 done, a new step shows 3/7 at 43%.
        /// </summary>
        public static void CompleteAggregatedStep(GH_Component owner, string phase,
            int aggregateItemIndex = 0, int aggregateItemCount = 1)
        {
            ConfigureAggregatedItems(owner, aggregateItemCount);
            ProgressWindow window;
            int completed;
            int total;
            lock (SequenceGate)
            {
                if (!IsAggregatedLocked(owner) || !AggregatedCompleted.Add(AggregatedKey(owner, aggregateItemIndex)))
                    return;
                // Clamping keeps the count at or below the total, so the label cannot read 8/7.
                _aggregatedCompleted = Math.Min(_aggregatedTotal, _aggregatedCompleted + 1);
                completed = _aggregatedCompleted;
                total = _aggregatedTotal;
                window = _aggregatedWindow;
            }
            // The count still advances even when there is no open shared window to draw in.
            if (window == null || window.IsDisposed)
                return;
            window.UpdateStatus(FormatAggregatedPhase(phase, completed, total),
                total > 0 ? (double)completed / total : 1.0);
            Application.DoEvents();
        }

        /// <summary>
        /// Runs one aggregated item against the shared modeless window and pumps messages with
        /// DoEvents while the worker runs. The bar shows overall progress: items already completed
        /// plus this item's fraction, divided by the total. Example: with 2 of 5 done and a report
        /// of 0.5, the label reads item 3/5 and the bar is at (2 + 0.5) / 5 = 50%.
        /// </summary>
        private static T RunAggregated<T>(GH_Component owner, Func<Action<string, double>, T> work,
                                          bool cancellable, int aggregateItemIndex)
        {
            int baseItems;
            int itemIndex;
            int total;
            ProgressWindow window;
            bool showWindow;
            lock (SequenceGate)
            {
                baseItems = _aggregatedCompleted;
                // The item number is the one after those completed, capped at the total so an
                // overcount still reads 5/5.
                itemIndex = Math.Min(baseItems + 1, Math.Max(1, _aggregatedTotal));
                total = Math.Max(1, _aggregatedTotal);
                window = EnsureAggregatedWindowLocked(cancellable, out showWindow);
            }
            ShowAggregatedWindow(window, showWindow);

            string phase = "Preparing...";
            double fraction = 0.0;
            var gate = new object();
            var task = System.Threading.Tasks.Task.Run(() => work((p, f) =>
            {
                if (window.CancelRequested)
                    throw new OperationCanceledException("Run was canceled.");
                lock (gate) { phase = p; fraction = f; }
            }));
            using (var waitHandle = ((IAsyncResult)task).AsyncWaitHandle)
            {
                while (!task.IsCompleted)
                {
                    string currentPhase;
                    double currentFraction;
                    lock (gate) { currentPhase = phase; currentFraction = fraction; }
                    // Out-of-range reports are clamped so one item cannot push the bar into the
                    // next item's share.
                    currentFraction = Math.Max(0.0, Math.Min(1.0, currentFraction));
                    window.UpdateStatus(FormatAggregatedPhase(currentPhase, itemIndex, total),
                                        (baseItems + currentFraction) / total);
                    Application.DoEvents();
                    if (!task.IsCompleted)
                        waitHandle.WaitOne(50);
                }
            }
            try
            {
                // TaskResult rethrows a failure before the final full-item update, so a failed
                // item is not drawn as done.
                T result = TaskResult(task);
                window.UpdateStatus(FormatAggregatedPhase(phase, itemIndex, total),
                                    (baseItems + 1.0) / total);
                Application.DoEvents();
                return result;
            }
            finally
            {
                // The item is counted even when the work threw, so later items keep their
                // numbering; the key check prevents a double count with CompleteAggregatedStep.
                lock (SequenceGate)
                {
                    if (AggregatedCompleted.Add(AggregatedKey(owner, aggregateItemIndex)))
                        _aggregatedCompleted = Math.Min(_aggregatedTotal, _aggregatedCompleted + 1);
                }
            }
        }

        /// <summary>
        /// Unwraps the AggregateException that Task.Result throws, so callers see the worker's own
        /// exception, such as OperationCanceledException.
        /// </summary>
        private static T TaskResult<T>(System.Threading.Tasks.Task<T> task)
        {
            try { return task.Result; }
            catch (AggregateException ae)
            {
                var flat = ae.Flatten();
                if (flat.InnerException != null) throw flat.InnerException;
                throw;
            }
        }

        /// <summary>
        /// Registers an aggregated owner and its item count with the active sequence. When no
        /// sequence is active and more than one item is requested, it starts one for the owner's
        /// document; single-item runs outside a sequence stay standalone. Owners that are not
        /// aggregated, or that belong to another document, are ignored.
        /// </summary>
        private static void ConfigureAggregatedItems(GH_Component owner, int requestedCount)
        {
            if (!(owner is IAggregatedProgressParticipant aggregated))
                return;
            // Uses the larger of the caller's count and the component's own count, and at least 1.
            requestedCount = Math.Max(1, Math.Max(requestedCount, aggregated.AggregatedProgressItemCount));
            var document = owner.OnPingDocument();
            if (document == null)
                return;
            lock (SequenceGate)
            {
                if (_sequenceDocument == null)
                {
                    if (requestedCount <= 1)
                        return;
                    SequenceParticipants.Clear();
                    AggregatedParticipants.Clear();
                    AggregatedCompleted.Clear();
                    AggregatedItemCounts.Clear();
                    _openedWindows = 0;
                    _sequenceTotal = 0;
                    _aggregatedTotal = 0;
                    _aggregatedCompleted = 0;
                    _sequenceDocument = document;
                    _sequenceDocument.SolutionEnd += OnSolutionEnd;
                }
                if (!ReferenceEquals(_sequenceDocument, document))
                    return;
                if (!AggregatedParticipants.Contains(owner.InstanceGuid))
                {
                    bool firstAggregatedWindow = AggregatedParticipants.Count == 0;
                    AggregatedParticipants.Add(owner.InstanceGuid);
                    SequenceParticipants.Add(owner.InstanceGuid);
                    // All aggregated components share one window, so only the first one adds to
                    // the window total.
                    if (firstAggregatedWindow)
                        _sequenceTotal++;
                }
                int existingCount = AggregatedItemCounts.TryGetValue(owner.InstanceGuid, out int found) ? found : 0;
                // Counts only grow: an owner registered with 3 items that now asks for 5 adds 2 to
                // the total, while a request for 2 changes nothing.
                if (requestedCount > existingCount)
                {
                    AggregatedItemCounts[owner.InstanceGuid] = requestedCount;
                    _aggregatedTotal += requestedCount - existingCount;
                }
                _aggregatedTitle = aggregated.AggregatedProgressTitle;
                _aggregatedItemName = aggregated.AggregatedProgressItemName;
            }
        }

        /// <summary>
        /// Joins the owner's GUID, written as 32 hex digits with no dashes, with the item index, so
        /// index 2 ends in ":2". Negative indexes map to 0.
        /// </summary>
        private static string AggregatedKey(GH_Component owner, int itemIndex)
        {
            return owner.InstanceGuid.ToString("N") + ":" + Math.Max(0, itemIndex);
        }

        /// <summary>
        /// Returns the shared window, creating it when none exists or the old one was disposed;
        /// creating it advances the window counter. The title gives the item total and the window's
        /// place in the sequence, for example "Orca - Progress (7 Items) (2/3)" with the default
        /// names, and pluralises by appending "s". showWindow tells the caller that the window is
        /// new and still needs ShowAggregatedWindow.
        /// </summary>
        private static ProgressWindow EnsureAggregatedWindowLocked(bool cancellable, out bool showWindow)
        {
            showWindow = _aggregatedWindow == null || _aggregatedWindow.IsDisposed;
            if (showWindow)
            {
                int namedTotal = Math.Max(1, _aggregatedTotal);
                int currentWindow = Math.Min(++_openedWindows, Math.Max(1, _sequenceTotal));
                string items = namedTotal == 1 ? _aggregatedItemName : _aggregatedItemName + "s";
                _aggregatedWindow = new ProgressWindow($"{_aggregatedTitle} ({namedTotal} {items}) " +
                                                       $"({currentWindow}/{Math.Max(1, _sequenceTotal)})", cancellable);
            }
            return _aggregatedWindow;
        }

        /// <summary>
        /// Shows a new shared window. Over a visible document editor, the window is owned by the
        /// editor and the editor is disabled, which blocks input the way a modal dialog would while
        /// messages are pumped. The editor's earlier Enabled state is saved so
        /// CloseAggregatedWindow can restore it.
        /// </summary>
        private static void ShowAggregatedWindow(ProgressWindow window, bool showWindow)
        {
            if (!showWindow)
                return;
            var owner = Instances.DocumentEditor;
            if (owner != null && owner.Visible)
            {
                window.Show(owner);
                lock (SequenceGate)
                {
                    _aggregatedOwner = owner;
                    _aggregatedOwnerWasEnabled = owner.Enabled;
                }
                owner.Enabled = false;
            }
            else
            {
                window.Show();
            }
        }

        private static bool IsAggregated(GH_Component owner)
        {
            lock (SequenceGate)
                return IsAggregatedLocked(owner);
        }

        /// <summary>
        /// True only for an owner registered as aggregated in the active sequence, in the same
        /// document, while at least one item is expected.
        /// </summary>
        private static bool IsAggregatedLocked(GH_Component owner)
        {
            return _aggregatedTotal > 0 && _sequenceDocument != null &&
                ReferenceEquals(owner.OnPingDocument(), _sequenceDocument) &&
                AggregatedParticipants.Contains(owner.InstanceGuid);
        }

        /// <summary>
        /// Puts the item counter after any backend tag, so ProgressWindow still finds the tag at
        /// the start and strips it. Example: "[GPU] Meshing" for item 2 of 5 named Item becomes
        /// "[GPU] Item 2/5: Meshing". The substring offsets 6 and 15 are the tag lengths, including
        /// the trailing space.
        /// </summary>
        private static string FormatAggregatedPhase(string phase, int itemIndex, int total)
        {
            string prefix = $"{_aggregatedItemName} {itemIndex}/{total}: ";
            if (phase.StartsWith("[GPU] ", StringComparison.Ordinal))
                return "[GPU] " + prefix + phase.Substring(6);
            if (phase.StartsWith("[CPU fallback] ", StringComparison.Ordinal))
                return "[CPU fallback] " + prefix + phase.Substring(15);
            if (phase.StartsWith("[CPU] ", StringComparison.Ordinal))
                return "[CPU] " + prefix + phase.Substring(6);
            return prefix + phase;
        }

        // Observes the exception of a worker that is left running after its window closed,
        // so a later fault does not go unobserved.
        private static void ObserveWhenDone(System.Threading.Tasks.Task task)
        {
            task.ContinueWith(t => { var _ = t.Exception; },
                System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Numbers a standalone window when its owner is in the active sequence. The number is
        /// capped at the total, so extra windows read (3/3) instead of (4/3).
        /// </summary>
        private static string NumberedTitle(GH_Component owner, string title)
        {
            lock (SequenceGate)
            {
                if (_sequenceDocument == null || !ReferenceEquals(owner.OnPingDocument(), _sequenceDocument) ||
                    !SequenceParticipants.Contains(owner.InstanceGuid))
                {
                    return title;
                }
                int current = Math.Min(++_openedWindows, _sequenceTotal);
                return $"{title} ({current}/{_sequenceTotal})";
            }
        }

        /// <summary>
        /// Walks breadth-first from root's outputs along every wire and collects root plus each
        /// downstream IProgressSequenceParticipant. The walk passes through components that are not
        /// participants, so participants behind them are still found, and it also follows
        /// standalone parameters. The two visited sets stop cycles and repeat visits.
        /// </summary>
        private static List<GH_Component> FindDownstreamParticipants(GH_Component root)
        {
            var participants = new List<GH_Component> { root };
            var visitedComponents = new HashSet<Guid> { root.InstanceGuid };
            var visitedObjects = new HashSet<Guid>();
            var queue = new Queue<IGH_Param>();
            foreach (var output in root.Params.Output)
                queue.Enqueue(output);
            while (queue.Count > 0)
            {
                var param = queue.Dequeue();
                if (!visitedObjects.Add(param.InstanceGuid))
                    continue;
                foreach (var recipient in param.Recipients)
                {
                    // Recipients are parameters; their top-level object is either the component
                    // that owns them or the parameter itself.
                    var owner = recipient.Attributes?.GetTopLevel.DocObject;
                    if (owner is GH_Component component)
                    {
                        if (!visitedComponents.Add(component.InstanceGuid))
                            continue;
                        if (component is IProgressSequenceParticipant)
                            participants.Add(component);
                        foreach (var output in component.Params.Output)
                            queue.Enqueue(output);
                    }
                    else if (owner is IGH_Param downstreamParam)
                    {
                        queue.Enqueue(downstreamParam);
                    }
                }
            }
            return participants;
        }

        /// <summary>
        /// Ends the sequence when the document finishes solving: closes the shared window, restores
        /// the editor, clears all state and unsubscribes.
        /// </summary>
        private static void OnSolutionEnd(object sender, GH_SolutionEventArgs e)
        {
            CloseAggregatedWindow();
            lock (SequenceGate)
            {
                DetachSolutionEnd();
                SequenceParticipants.Clear();
                AggregatedParticipants.Clear();
                AggregatedCompleted.Clear();
                AggregatedItemCounts.Clear();
                _openedWindows = 0;
                _sequenceTotal = 0;
                _aggregatedTotal = 0;
                _aggregatedCompleted = 0;
            }
        }

        /// <summary>
        /// Takes the window and editor out of the shared state and clears it under the lock, then
        /// touches the controls outside the lock.
        /// </summary>
        private static void CloseAggregatedWindow()
        {
            ProgressWindow window;
            Form owner;
            bool ownerWasEnabled;
            lock (SequenceGate)
            {
                window = _aggregatedWindow;
                owner = _aggregatedOwner;
                ownerWasEnabled = _aggregatedOwnerWasEnabled;
                _aggregatedWindow = null;
                _aggregatedOwner = null;
                _aggregatedOwnerWasEnabled = false;
            }
            if (owner != null && !owner.IsDisposed)
                owner.Enabled = ownerWasEnabled;
            if (window != null && !window.IsDisposed)
            {
                window.Close();
                window.Dispose();
            }
        }

        /// <summary>
        /// Unsubscribes from the stored document and forgets it; callers already hold SequenceGate.
        /// </summary>
        private static void DetachSolutionEnd()
        {
            if (_sequenceDocument != null)
                _sequenceDocument.SolutionEnd -= OnSolutionEnd;
            _sequenceDocument = null;
        }
    }

    /// <summary>Progress dialog: phase label + determinate bar (1000 'clicks').</summary>
    internal sealed class ProgressWindow : Form
    {
        private const int BarMax = 1000;
        private readonly string _baseTitle;
        private readonly Label _label;
        private readonly Label _percentLabel;
        private readonly Label _backendLabel;
        private readonly ProgressBar _bar;
        /// <summary>
        /// Marked volatile because the worker thread reads it through CancelRequested while the UI
        /// thread sets it.
        /// </summary>
        private volatile bool _cancelRequested;

        public bool CancelRequested { get { return _cancelRequested; } }

        public void RequestCancel() { _cancelRequested = true; }

        public ProgressWindow(string title, bool cancellable = false)
        {
            _baseTitle = title;
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false; // no close button
            ShowInTaskbar = false;
            // Cancellable windows are 32 pixels taller to fit the Cancel button below the bar.
            ClientSize = new Size(720, cancellable ? 96 : 64);

            _label = new Label
            {
                AutoSize = false, AutoEllipsis = true,
                Bounds = new Rectangle(12, 8, 496, 20),
                Text = "Preparing..."
            };
            _percentLabel = new Label
            {
                AutoSize = false, Bounds = new Rectangle(516, 8, 52, 20),
                Font = new Font(Font.FontFamily, 8f, FontStyle.Bold),
                Text = "0%",
                TextAlign = ContentAlignment.MiddleRight
            };
            _backendLabel = new Label
            {
                AutoSize = false, Bounds = new Rectangle(576, 6, 132, 22),
                Font = new Font(Font.FontFamily, 7.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Visible = false
            };
            _bar = new ProgressBar
            {
                Bounds = new Rectangle(12, 32, 696, 20),
                Minimum = 0, Maximum = BarMax, Style = ProgressBarStyle.Continuous
            };
            Controls.Add(_label);
            Controls.Add(_percentLabel);
            Controls.Add(_backendLabel);
            Controls.Add(_bar);

            if (cancellable)
            {
                var cancel = new Button { Bounds = new Rectangle(620, 60, 88, 26), Text = "Cancel" };
                // Cancel only sets the flag, and ProgressRunner's worker stops at its next
                // progress report; the button is disabled so it cannot be pressed twice.
                cancel.Click += (s, e) => { _cancelRequested = true; cancel.Enabled = false; cancel.Text = "Canceling..."; };
                Controls.Add(cancel);
            }
        }

        /// <summary>
        /// Clamps fraction to 0..1, then shows the phase without its backend tag, the rounded
        /// percentage and the bar on a 0..1000 scale; for example, 0.4567 reads 46% with the bar at
        /// 456. Refresh repaints at once, because the caller may keep the UI thread busy.
        /// </summary>
        public void UpdateStatus(string phase, double fraction)
        {
            if (fraction < 0) fraction = 0;
            if (fraction > 1) fraction = 1;
            _label.Text = UpdateBackend(phase ?? string.Empty);
            _percentLabel.Text = $"{fraction * 100:f0}%";
            _bar.Value = (int)(fraction * BarMax);
            Refresh();
        }

        /// <summary>
        /// Recognises a leading [GPU], [CPU fallback] or [CPU] tag, shows a coloured badge and
        /// title suffix for it, and returns the phase without the tag. Phases with no tag hide the
        /// badge and restore the plain title.
        /// </summary>
        private string UpdateBackend(string phase)
        {
            if (phase.StartsWith("[GPU] ", StringComparison.Ordinal))
            {
                SetBackend("GPU / CUDA", Color.FromArgb(35, 112, 119), Color.White, " [GPU]");
                return phase.Substring(6);
            }
            if (phase.StartsWith("[CPU fallback] ", StringComparison.Ordinal))
            {
                SetBackend("CPU FALLBACK", Color.FromArgb(218, 145, 45), Color.White, " [CPU fallback]");
                return phase.Substring(15);
            }
            if (phase.StartsWith("[CPU] ", StringComparison.Ordinal))
            {
                SetBackend("CPU", Color.FromArgb(105, 111, 120), Color.White, " [CPU]");
                return phase.Substring(6);
            }
            _backendLabel.Visible = false;
            Text = _baseTitle;
            return phase;
        }

        private void SetBackend(string label, Color background, Color foreground, string titleSuffix)
        {
            _backendLabel.Text = label;
            _backendLabel.BackColor = background;
            _backendLabel.ForeColor = foreground;
            _backendLabel.Visible = true;
            Text = _baseTitle + titleSuffix;
        }
    }
}
