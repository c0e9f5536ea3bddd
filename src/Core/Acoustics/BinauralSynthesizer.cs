namespace Orca.Core.Acoustics;

using System;
using Orca.Core.Geometry;
using Orca.Core.Solver;

/// <summary>
/// Synthesises a two-channel impulse response carrying the head-shadow effect, using a cardioid
/// directivity pattern for each ear.
/// </summary>
/// <remarks>
/// <para>
/// Each arrival carries a direction, and each ear weights it by a cardioid:
/// </para>
/// <code>
/// A(θ) = ½ · (1 + cos θ)
/// </code>
/// <para>
/// Here <c>θ</c> is the angle between the direction the sound comes from and the ear axis
/// <c>k̂</c>.  Sound coming from the ear's side gives <c>cos θ = +1</c> and <c>A = 1</c>; sound
/// coming from the opposite side gives <c>cos θ = −1</c> and <c>A = 0</c>.  The band energies of
/// each arrival are scaled by <c>A²</c>, and both channels are then synthesised with
/// <see cref="IrSynthesizer"/>.
/// </para>
/// </remarks>
public sealed class BinauralSynthesizer {
    /// <summary>
    /// Synthesises the impulse response as heard at a receiver.
    /// </summary>
    /// <param name="response">Directional arrival response of the receiver.</param>
    /// <param name="forward">
    /// Facing direction of the listener; it need not be unit length.  A zero vector falls back to
    /// the +X axis.
    /// </param>
    /// <returns>The left and right channels of the impulse response.</returns>
    public StereoImpulseResponse Synthesize(ReceiverResponse response, Vec3 forward) {
        if (response is null)
            throw new ArgumentNullException(nameof(response));

        // The 1e-12 threshold on squared length treats vectors shorter than about 1e-6 as zero, so
        // normalising never divides by a vanishing length.
        var hasForward = forward.LengthSquared > 1e-12;
        var normalisedForward = hasForward ? forward.Normalized() : new Vec3(1.0, 0.0, 0.0);

        //  Right-ear axis: the forward vector crossed with the up vector (f × up), which is
        //  horizontal and perpendicular to the facing direction.
        var up = new Vec3(0.0, 0.0, 1.0);
        var right = Vec3.Cross(normalisedForward, up);
        if (right.LengthSquared < 1e-12) {
            //  Facing straight up or down: the cross product vanishes, so fall back on the Y axis.
            var reference = new Vec3(0.0, 1.0, 0.0);
            right = Vec3.Cross(normalisedForward, reference);
        }
        // Normalising here keeps the cardioid dot product a true cosine in [−1, 1]; the cross
        // product of two non-parallel unit vectors is generally shorter than unit length.
        right = right.Normalized();
        // The left ear is the exact opposite of the right, so an arrival's two cardioid weights
        // always sum to 1 in amplitude.
        var left = -right;

        // One synthesiser serves both ears, so both channels share sample rate, filter length and
        // window and stay the same length and aligned in time.
        var impulseResponseBuilder = new IrSynthesizer {
            SampleRate = SampleRate,
            FilterHalfLength = FilterHalfLength,
            KaiserBeta = KaiserBeta
        };

        var leftEarImpulseResponse = impulseResponseBuilder.Synthesize(ScaleByCardioid(response, left));
        var rightEarImpulseResponse = impulseResponseBuilder.Synthesize(ScaleByCardioid(response, right));

        return new StereoImpulseResponse(leftEarImpulseResponse.Samples, rightEarImpulseResponse.Samples, SampleRate);
    }

    /// <summary>
    /// Produces a copy of the arrival list with each arrival's energy scaled by the cardioid
    /// directivity of the given ear.
    /// </summary>
    /// <param name="response">Receiver response to modify.</param>
    /// <param name="earAxis">Unit vector identifying the ear under consideration.</param>
    /// <returns>A new response with the scaled band energies.</returns>
    private static ReceiverResponse ScaleByCardioid(ReceiverResponse response, Vec3 earAxis) {
        var directAttenuatedArrivals = new System.Collections.Generic.List<ReceiverArrival>(response.Arrivals.Count);

        foreach (var arrival in response.Arrivals) {
            //  The direction in question is the one from which the sound comes, the opposite of the
            //  arrival's travel direction, hence the negation.
            var arrivalDirection = -arrival.Direction;

            //  cos(θ) between the arrival and the ear, in [−1, 1].
            var cos = Vec3.Dot(arrivalDirection, earAxis);

            //  A = ½(1 + cos θ).  At cos θ = 1 the ear receives the full signal; at cos θ = −1 none.
            var amplitude = 0.5 * (1.0 + cos);
            // Energy scales with the square of amplitude, so an arrival at 90° to the ear (cos θ =
            // 0, A = 0.5) keeps a quarter of its band energy.
            var energyScale = amplitude * amplitude;

            var bandEnergies = new float[arrival.BandEnergies.Length];
            for (var j = 0; j < bandEnergies.Length; j++)
                bandEnergies[j] = (float)(arrival.BandEnergies[j] * energyScale);

            // The direction is kept unnegated so the copy still carries the travel direction, like
            // the input; only the band energies change.
            directAttenuatedArrivals.Add(new ReceiverArrival(
                arrival.Time,
                arrival.Direction,
                arrival.ReflectionOrder,
                arrival.RayIndex,
                arrival.Chord,
                bandEnergies,
                arrival.SourceSign));
        }

        // Centre, radius, bands, speed of sound and ray count are carried over, so the synthesiser
        // sees the same receiver with only the energies reweighted.
        return new ReceiverResponse(
            response.Center,
            response.Radius,
            directAttenuatedArrivals,
            response.Bands,
            response.SpeedOfSoundUnits,
            response.MetersPerUnit,
            response.RayCount);
    }

    /// <summary>
    /// Sample rate of the output, in Hertz.
    /// </summary>
    public int SampleRate { get; set; } = 44100;

    /// <summary>
    /// Half the length of each per-arrival filter, in samples.
    /// </summary>
    public int FilterHalfLength { get; set; } = 1024;

    /// <summary>
    /// Kaiser window shape parameter.
    /// </summary>
    public double KaiserBeta { get; set; } = 9.0;
}
