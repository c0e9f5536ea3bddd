namespace Orca.Core.Scenes
{
    /// <summary>Directional pattern of a source. Monopole is omnidirectional; Dipole applies a figure-eight; Cardioid applies a heart-shaped pattern.</summary>
    public enum DirectivityPattern { Monopole, Dipole, Cardioid }

    /// <summary>Acceleration structure over the mesh triangles used for ray intersection.</summary>
    public enum AccelKind { UniformGrid, Bvh }
}
