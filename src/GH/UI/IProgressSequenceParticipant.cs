/*
 * A participant reports only how many progress windows it accounts for.
 */
namespace Orca.GH.UI
{
    public interface IProgressSequenceParticipant
    {
        int ProgressWindowCount { get; }
    }
}
