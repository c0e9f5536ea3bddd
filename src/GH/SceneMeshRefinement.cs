/*
 * Read-only summary of one scene refinement: the triangle counts before and after, the target edge
 * length used, and the division count for each room element.
 */
namespace Orca.GH
{
    internal sealed class SceneMeshRefinement
    {
        public SceneMeshRefinement(int originalTriangleCount, int refinedTriangleCount,
            double targetLength, int[] divisionsByElement)
        {
            OriginalTriangleCount = originalTriangleCount;
            RefinedTriangleCount = refinedTriangleCount;
            TargetLength = targetLength;
            DivisionsByElement = divisionsByElement;
        }

        public int OriginalTriangleCount { get; }
        public int RefinedTriangleCount { get; }
        /// <summary>
        /// A value of zero or less means BuildSolverScene skipped refinement and every division is
        /// 1.
        /// </summary>
        public double TargetLength { get; }

        /// <summary>Divisions per element, indexed by element id.</summary>
        public int[] DivisionsByElement { get; }
    }
}
