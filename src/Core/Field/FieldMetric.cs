/*
 * Metrics a field can report; each has a fixed integer code.
 */
namespace Orca.Core.Field
{
    /// <summary>
    /// Field metrics.
    /// </summary>
    public enum FieldMetric
    {
        Spl = 0, C50 = 1, C80 = 2, D50 = 3, Ts = 4, Edt = 5, T20 = 6, T30 = 7, ArrivalTime = 8
    }
}
