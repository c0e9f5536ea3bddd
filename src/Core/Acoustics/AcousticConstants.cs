namespace Orca.Core.Acoustics
{
    public static class AcousticConstants
    {
        /// <summary>
        /// Value assumes air at 20 deg C.
        /// </summary>
        public const double SpeedOfSound = 343.0;         // [m/s]  20 deg C
        public const double DefaultTimeStep = 0.001;      // [s]    =1 ms
        public const double DefaultTimeStepField = 0.01;  // [s]    =10 ms
        public const double AirDensity = 1.2;             // [kg/m^3]
        /// <summary>
        /// SPL in dB is taken relative to this pressure.
        /// </summary>
        public const double ReferencePressure = 20e-6;    // [Pa]   RMS pressure corresponding to 0 dB SPL
    }
}
