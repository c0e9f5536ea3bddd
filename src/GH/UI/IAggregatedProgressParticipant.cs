/*
 * A participant supplies a title, an item name and an item count for aggregated progress.
 */
namespace Orca.GH.UI
{
    public interface IAggregatedProgressParticipant
    {
        string AggregatedProgressTitle { get; }
        string AggregatedProgressItemName { get; }
        int AggregatedProgressItemCount { get; }
    }
}
