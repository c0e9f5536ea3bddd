/*
 * Plain data carriers for the Grasshopper layer: display settings for the ray animation, a room
 * surface that pairs a mesh with its material and optional name and audience data, and source and
 * receiver specs. Each type's ToString builds a one-line summary from its current fields.
 */
using System;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Orca.Core.Scenes;
using Rhino.Geometry;

namespace Orca.GH
{
    /// <summary>
    /// The ray animation's display settings.
    /// </summary>
    internal sealed class RayStyle
    {
        public RayDrawStyle Style = RayDrawStyle.Tail;
        public RayColorMode ColorBy = RayColorMode.Order;
        public double Size = 3.0;            // pen thickness
        public double TailSeconds = 0.0005;  // fading-tail length [s]
        public string ColorMap = "jet";
        public int MaxOrder = 8;             // highest bounce order listed
        public double PowerRangeDb = 60;     // power-mode dynamic range below the peak [dB]
        public double PlaybackSpeed = 0.005;
        public int MaxRays = 2000;           // max rays drawn at once

        /// <summary>The ColorMap mapped to its palette ("gray", otherwise jet), so a
        /// bad/null colour-map name can't crash the drawing.</summary>
        public System.Drawing.Color Map(double t)
            => string.Equals(ColorMap, "gray", StringComparison.OrdinalIgnoreCase)
                ? ColorMaps.Gray(t) : ColorMaps.Jet(t);

        /// <summary>
        /// A shallow copy, so changing the clone's numeric or string settings leaves the original
        /// untouched.
        /// </summary>
        public RayStyle Clone() => (RayStyle)MemberwiseClone();

        /// <summary>
        /// TailSeconds is shown in milliseconds, e.g. 0.0005 s prints as "tail 0.5ms".
        /// </summary>
        public override string ToString()
            => $"RayStyle({Style}, size {Size:g3}, tail {TailSeconds * 1000:g3}ms, {ColorBy}/{ColorMap}, "
             + $"speed x{PlaybackSpeed:g3}, max {MaxRays} rays)";
    }

    public sealed class RoomElement
    {
        public Mesh Mesh { get; }
        public Material Material { get; }
        /// <summary>Instance name; null when blank.</summary>
        public string Name { get; }
        /// <summary>Audience attributes.</summary>
        public AudienceInfo Audience { get; }

        public RoomElement(Mesh mesh, Material material, string name = null, AudienceInfo audience = null)
        {
            Mesh = mesh;
            Material = material;
            // Whitespace-only names are stored as null, so callers have only one "no name" case to
            // check.
            Name = string.IsNullOrWhiteSpace(name) ? null : name;
            Audience = audience;
        }

        public override string ToString()
            => $"RoomElement ({Mesh.Faces.Count} faces, ᾱ={Average(Material.Absorption):f2})";

        /// <summary>
        /// With an empty array this computes 0/0, which in double arithmetic gives NaN, so the
        /// summary prints "NaN" rather than throwing.
        /// </summary>
        static double Average(double[] v)
        {
            double sum = 0;
            foreach (var a in v) sum += a;
            return sum / v.Length;
        }
    }

    internal sealed class Orca_SourceSpec
    {
        public Point3d Position;
        public Orca.Core.Scenes.Directivity Directivity;   // null if omnidirectional
        public double?  PowerDb;
        public override string ToString()
            => $"Source(({Position.X:g3}, {Position.Y:g3}, {Position.Z:g3}), "
             + $"{Directivity?.Pattern.ToString() ?? "Omni"}"
             + (PowerDb.HasValue ? $", {PowerDb.Value:g3}dB" : "")
             + ")";
    }

    internal sealed class Orca_ReceiverSpec
    {
        public Point3d Center;
        public double  RadiusMeters;  // 0 = auto
        public Orca.Core.Scenes.Directivity[] Directivities;
        /// <summary>
        /// Any radius that is not positive prints as "auto", which matches the field note that 0
        /// means automatic.
        /// </summary>
        public override string ToString()
            => $"Receiver(({Center.X:g3}, {Center.Y:g3}, {Center.Z:g3}), "
             + $"r=" + (RadiusMeters > 0 ? $"{RadiusMeters:g3}m" : "auto") + ", " + DirectivityNote() + ")";
        /// <summary>
        /// A null or empty array reads "Omni". A single entry reads as its pattern, or "Omni" if
        /// that entry is null. Longer arrays report only their count, e.g. 6 entries give "6-band
        /// directivity".
        /// </summary>
        string DirectivityNote() => Directivities == null || Directivities.Length == 0
            ? "Omni"
            : Directivities.Length == 1
                ? (Directivities[0]?.Pattern.ToString() ?? "Omni")
                : $"{Directivities.Length}-band directivity";
    }
}
