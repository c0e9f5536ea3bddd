// TEMP placeholder
using System;
using Grasshopper.Kernel;

namespace Orca.GH.Components
{
    public class Orca_SolverComponent : GH_Component
    {
        public Orca_SolverComponent()
            : base("Orca Solver", "OrcaSolver", "Ray tracing solver.", "Orca", "03_Solver")
        { }

        public override Guid ComponentGuid => new Guid("0c9d3e5a-7b21-4f86-a3d4-5e6f7a8b9c01");

        protected override void RegisterInputParams(GH_InputParamManager pManager) { }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager) { }

        protected override void SolveInstance(IGH_DataAccess DA) { }
    }
}
