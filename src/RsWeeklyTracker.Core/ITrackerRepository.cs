/*
 * Declares the storage contract: load, save, and archive a state with a reason.
 */
namespace RsWeeklyTracker.Core;

public interface ITrackerRepository
{
    /// <summary>
    /// Returns null when nothing is stored yet, so the caller starts a new state.
    /// </summary>
    TrackerState? Load();
    void Save(TrackerState state);
    void Archive(TrackerState state, string reason);
}
