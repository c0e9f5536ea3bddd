using System;
using Grasshopper.Kernel;
using Grasshopper;
using System.Drawing;

namespace Orca.GH
{
    /// <summary>
    /// Grasshopper assembly registration: announces the assembly (name, icon,
    /// description, authorship).
    /// </summary>
    public class OrcaInfo : GH_AssemblyInfo
    {
        /// <summary>Assembly name shown in the Grasshopper plugin info dialog.</summary>
        public override string Name => "Orca";
        /// <summary>24x24 assembly icon shown next to the plugin name.</summary>
        public override Bitmap Icon => Icons.Assembly24;
        /// <summary>Assembly description shown in the plugin info dialog.</summary>
        public override string Description => "Orca - Optimized Ray-tracing for Comprehensive Acoustics. Geometric-acoustics (ray-tracing) simulation: sound-field visualization, room-acoustics metrics and auralization.";
        /// <summary>Fixed GUID for the assembly.</summary>
        public override Guid Id => new Guid("3c2e7c51-8a4d-4f0e-9b7a-d1c5a0e64b10");
        /// <summary>Plugin author name.</summary>
        public override string AuthorName => "tormera";
        /// <summary>Author contact e-mail.</summary>
        public override string AuthorContact => "tormera@mail.example";
    }

    /// <summary>
    /// Priority hook that runs when the plugin loads: registers the icon and
    /// symbol of the "Orca" tab category.
    /// </summary>
    public class OrcaPriority : GH_AssemblyPriority
    {
        /// <summary>
        /// Runs once as the assembly loads, before components are created, so the tab icon and
        /// symbol exist when the "Orca" category first appears.
        /// </summary>
        public override GH_LoadingInstruction PriorityLoad()
        {
            // The category is keyed by name; the 16-px icon shows next to the
            // category name in the tab bar.
            Instances.ComponentServer.AddCategoryIcon("Orca", Icons.Category16);
            // The 'O' symbol is keyed by the same "Orca" name as the icon; renaming the category
            // means changing both strings together.
            Instances.ComponentServer.AddCategorySymbolName("Orca", 'O');
            // Proceed lets loading carry on; any other instruction would stop the assembly's
            // components from loading.
            return GH_LoadingInstruction.Proceed;
        }
    }
}
