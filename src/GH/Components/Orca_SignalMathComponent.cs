/*
 * Applies one of four arithmetic operations to signal A and to B, where B is either a plain number
 * or a second signal, and picks the path by whether B converts to a number. The chosen operation
 * lives in _op: it is set from the context menu, saved and restored through Write and Read, and
 * shown on the component by UpdateMessage. With a number, + and - go through Shift, while x and /
 * use Signal's own operators. With a second signal, + and - use Signal's operators, while x and /
 * go through Elementwise, which zero-pads the shorter signal. Any exception from the operation
 * becomes an error message, and nothing is output.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Orca.Core.Signal;

namespace Orca.GH.Components
{
    /// <summary>Signal &lt;op&gt; Signal modulator (+ - x /).</summary>
    public class Orca_SignalMathComponent : GH_Component
    {
        /// <summary>
        /// Starts as Add. Write saves it as its integer value under "Op", so the order of the enum
        /// members decides what a saved file loads back as.
        /// </summary>
        private Op _op = Op.Add;

        public Orca_SignalMathComponent()
            : base("Orca Signal Math", "OrcaSigMath",
                "Signal arithmetic (pick + - x / from the right-click menu). + - are element-wise on two signals "
                + "(zero-padded when lengths differ); x / use a real scalar by default. Feed a signal to B to make x / element-wise, "
                + "or a number to B to treat + - as a constant offset.",
                "Orca", "05_Signal")
        { }

        public override Guid ComponentGuid => new Guid("b7e2c5a8-9d14-4f30-8a06-5c1e3b7d2f24");
        protected override Bitmap Icon => Icons.SignalMath;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("A", "SigA", "Signal A (Signal / IR / WAV path).", GH_ParamAccess.item);
            pManager.AddGenericParameter("B", "SigB", "Signal B, or a number (scalar for x /, constant for + -).", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Signal", "Signal", "Result of the operation.", GH_ParamAccess.item);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);
            AddOp(menu, "Addition A + B", Op.Add);
            AddOp(menu, "Subtraction A - B", Op.Subtract);
            AddOp(menu, "Multiplication A x B", Op.Multiply);
            AddOp(menu, "Division A / B", Op.Divide);
        }

        private void AddOp(ToolStripDropDown menu, string label, Op op)
        {
            // Choosing an item sets the operation, refreshes the label and expires the solution so
            // the output is recomputed. The last argument puts the check mark on the item for the
            // current operation.
            Menu_AppendItem(menu, label, (s, e) => { _op = op; UpdateMessage(); ExpireSolution(true); }, true, _op == op);
        }

        private void UpdateMessage()
        {
            // The null fallback is reached only when _op holds an integer outside the four
            // members, which can happen after Read casts a stored value.
            Message = _op == Op.Add ? "A + B" : _op == Op.Subtract ? "A - B" : _op == Op.Multiply ? "A x B" : _op == Op.Divide ? "A / B" : null;
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetInt32("Op", (int)_op);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            int o = 0;
            // When the key is absent, _op keeps its current value, which is Add on a new instance.
            if (reader.TryGetInt32("Op", ref o))
            {
                _op = (Op)o;
            }
            // Refreshing here shows the restored operation on the component before the first solve
            // runs.
            UpdateMessage();
            return base.Read(reader);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            UpdateMessage();
            object rawA = null, rawB = null;
            DA.GetData(0, ref rawA);
            Signal a = GhConvert.ToSignal(rawA, out string errA);
            if (a == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "A: " + errA);
                return;
            }
            // B is checked only after A converts, so an A error is reported first and hides a
            // missing B.
            if (!DA.GetData(1, ref rawB) || rawB == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Connect B.");
                return;
            }

            Signal result;
            try
            {
                // The scalar test runs before any signal conversion, so a number on B never
                // reaches ToSignal. For example, B = 2 with Multiply gives a * 2.
                if (TryGetScalar(rawB, out double scalar))
                {
                    switch (_op)
                    {
                        case Op.Add: result = Shift(a, scalar); break;
                        // Subtraction is a shift by the negated constant, so A - 3 becomes
                        // Shift(a, -3).
                        case Op.Subtract: result = Shift(a, -scalar); break;
                        case Op.Multiply: result = a * scalar; break;
                        case Op.Divide: result = a / scalar; break;
                        default: result = a; break;
                    }
                }
                else
                {
                    Signal b = GhConvert.ToSignal(rawB, out string errB);
                    if (b == null)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "B: " + errB);
                        return;
                    }
                    switch (_op)
                    {
                        case Op.Add: result = a + b; break;
                        case Op.Subtract: result = a - b; break;
                        case Op.Multiply: result = Elementwise(a, b, (x, y) => x * y); break;
                        // A divisor sample of 0 gives 0 instead of infinity. This includes the
                        // zero-padded tail when B is shorter: a = [1,2,3] and b = [2] give [0.5,
                        // 0, 0].
                        case Op.Divide: result = Elementwise(a, b, (x, y) => y != 0.0 ? x / y : 0.0); break;
                        default: result = a; break;
                    }
                }
            }
            catch (Exception ex)
            {
                // This also reports the sample-rate mismatch that Elementwise throws.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }
            DA.SetData(0, result);
        }

        private static bool TryGetScalar(object obj, out double value)
        {
            // The value is unwrapped first so that a number inside a GH_ObjectWrapper still counts
            // as a scalar.
            object v = obj is GH_ObjectWrapper w ? w.Value : obj;
            // Strings and Signals are rejected even when the conversion succeeds, so a text input
            // or a signal always takes the signal path.
            return GH_Convert.ToDouble(v, out value, GH_Conversion.Primary) && !(v is string) && !(v is Signal);
        }

        private static Signal Shift(Signal a, double c)
        {
            var o = new float[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                // The sum is formed in double and narrowed to float. The output keeps A's length
                // and sample rate.
                o[i] = (float)(a.Samples[i] + c);
            }
            return new Signal(o, a.SampleRate, null);
        }

        private static Signal Elementwise(Signal a, Signal b, Func<double, double, double> op)
        {
            // Only Elementwise checks rates here; the + and - operators of Signal apply their own
            // rules.
            if (a.SampleRate != b.SampleRate)
            {
                throw new InvalidOperationException(string.Format(
                    "Sample rates do not match ({0} Hz vs {1} Hz).", a.SampleRate, b.SampleRate));
            }
            // The output has the longer length. With lengths 4 and 6, the result has 6 samples,
            // and A's last two are read as 0.
            int n = Math.Max(a.Length, b.Length);
            var o = new float[n];
            for (int i = 0; i < n; i++)
            {
                double va = i < a.Length ? a.Samples[i] : 0.0;
                double vb = i < b.Length ? b.Samples[i] : 0.0;
                o[i] = (float)op(va, vb);
            }
            return new Signal(o, a.SampleRate, null);
        }

        /// <summary>
        /// Write stores these as their integer values 0 to 3.
        /// </summary>
        private enum Op { Add, Subtract, Multiply, Divide }
    }
}
