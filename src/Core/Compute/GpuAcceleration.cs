using Orca.Core.Geometry;

namespace Orca.Core.Compute
{
  /// <summary>Process-wide compute device for accelerable numeric kernels.</summary>
  public static class GpuAcceleration
  {
    /// <summary>
    /// Backend Cpu turns off every CUDA path, whatever Enabled says.
    /// </summary>
    public static ComputeBackend Backend { get; set; }
    /// <summary>Master enable flag. When false every kernel runs its CPU path,
    /// even on a CUDA-capable machine.</summary>
    public static bool Enabled { get; set; }


    public static bool IsCudaAvailable
    {
      get { return CudaFft.IsAvailable; }
    }

    public static int LastTraceErrorCode
    {
      get { return CudaFft.LastTraceResidentError; }
    }

    public static int LastFieldSummaryErrorCode
    {
      get { return CudaFft.LastFieldSummaryError; }
    }


    public static string Status
    {
      get
      {
        return IsCudaAvailable
          ? "CUDA ready (grid trace, ray receiving, field deposit, FFT)"
          : "CUDA unavailable; CPU fallback";
      }
    }

    /// <summary>Enabled, requested, available and above problem-size cut-off? All conditions are needed.</summary>
    public static bool WillUseCuda(int sampleCount)
    {
      return ShouldUseCuda(sampleCount);
    }

    internal static bool ShouldUseCuda(int sampleCount)
    {
      // Backend Cpu disables CUDA even when Enabled is true.
      if (!Enabled || Backend == ComputeBackend.Cpu) return false;

      if (!IsCudaAvailable) return false;

      // Jobs under 262144 samples stay on the CPU even when CUDA is enabled and present.
      return sampleCount >= 262144;
    }
  }
}
