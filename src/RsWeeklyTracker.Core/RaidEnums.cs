/*
 * Defines raid reservation timing stages and reward tiers, each starting at None.
 */
namespace RsWeeklyTracker.Core;

public enum RaidReservationTiming { None, Scheduled, Within15Minutes, Within3Minutes, Passed }

public enum RaidRewardTier { None, Bronze, Silver, Gold, Platinum }
