/*
 * Declares the storage contract: load, save, and archive a state with a reason.
 */
namespace RsWeeklyTracker.Core;

public interface ITrackerRepository
{
    TrackerState Load();
    void Save(TrackerState state);
    void Archive(TrackerState state, string reason);
}
