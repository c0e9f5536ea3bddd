using System;
using System.Collections.Generic;
using Orca.Core.Acoustics;
using Orca.Core.Geometry;
using Orca.Core.Scenes;

namespace Orca.Core.Solver
{
    /// <summary>
    /// One ray crossing of the receiver sphere.
    /// </summary>
    public readonly struct ReceiverArrival
    {
        /// <summary>Arrival time of the crossing</summary>
        public readonly double Time;
        /// <summary>Direction of arrival</summary>
        public readonly Vec3 Direction;
        public readonly int ReflectionOrder;
        public readonly int RayIndex;
        /// <summary>Chord length inside the sphere</summary>
        public readonly double Chord;
        /// <summary>Energy per band</summary>
        public readonly float[] BandEnergies;

        /// <summary>
        /// Multiplier for this arrival's contribution; +1 unless the caller supplies another sign.
        /// </summary>
        public readonly float SourceSign;

        public ReceiverArrival(double time, Vec3 direction, int reflectionOrder, int rayIndex, double chord, float[] bandEnergies, float sourceSign = +1f)
        {

            Time = time; Direction = direction; ReflectionOrder = reflectionOrder;
            RayIndex = rayIndex; Chord = chord; BandEnergies = bandEnergies; SourceSign = sourceSign;
        }
    }

    /// <summary>
    /// The result of one receiver: the arrivals plus everything that fixes their physical scale
    /// and timebase.
    /// </summary>
    public sealed class ReceiverResponse
    {
        /// <summary>Sphere centre in model units</summary>
        public Vec3 Center { get; }
        /// <summary>Sphere radius in model units</summary>
        public double Radius { get; }
        public IReadOnlyList<ReceiverArrival> Arrivals { get; }
        public Orca.Core.Acoustics.BandDefinition Bands { get; }
        /// <summary>The speed of sound in model units per second</summary>
        public double SpeedOfSoundUnits { get; }
        /// <summary>metres per model unit</summary>
        public double MetersPerUnit { get; }
        /// <summary>
        /// Rays launched for this result, needed to normalise per-ray energies into a response.
        /// </summary>
        public int RayCount { get; }
        /// <summary>Source position; may be null.</summary>
        public Vec3? SourcePosition { get; set; }
        /// <summary>Receiver directivity; may be null.</summary>
        public Directivity ReceiverDirectivity { get; set; }
        /// <summary>Source directivity; may be null.</summary>
        public Directivity SourceDirectivity { get; set; }

        /// <summary>Render sample rate in Hz.</summary>
        public int SampleRate { get; set; } = 44100;

        public ReceiverResponse(Vec3 center, double radius, IReadOnlyList<ReceiverArrival> arrivals, BandDefinition bands,
            double speedOfSoundUnits, double metersPerUnit, int rayCount)
        {
            Center = center; Radius = radius;
            // Arrivals must be present, even if empty; the other arguments are stored unchecked.
            Arrivals = arrivals ?? throw new ArgumentNullException("arrivals");
            Bands = bands; SpeedOfSoundUnits = speedOfSoundUnits; MetersPerUnit = metersPerUnit; RayCount = rayCount;
        }

        public override string ToString()
        {
            return string.Format("ReceiverResponse ({0} arrivals, r={1:g3})", Arrivals.Count, Radius);
        }
    }
}
