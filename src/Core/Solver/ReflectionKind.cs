namespace Orca.Core.Solver
{
    /// <summary>0=specular, 1=diffuse, 2=transmission.</summary>
    public enum ReflectionKind { Specular = 0, Diffuse = 1, Transmission = 2 }
}
