/*
 * Holds one layer for the diagram: a kind, a label that defaults to empty and a wave count that
 * defaults to zero, all fixed by the constructor.
 */
namespace Orca.GH.UI
{
    /// <summary>A material layer with an optional display label.</summary>
    internal sealed class MaterialLayerSpec
    {
        public MaterialLayerKind Kind { get; }
        public string Label { get; }
        public int WaveCount { get; }

        public MaterialLayerSpec(MaterialLayerKind kind, string label = "", int waveCount = 0)
        {
            Kind = kind;
            Label = label;
            WaveCount = waveCount;
        }
    }
}
