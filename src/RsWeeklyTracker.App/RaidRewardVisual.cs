/*
 * Bundles a reward's text colour with three dot colours and a dot flag.
 */
using System.Drawing;
using RsWeeklyTracker.Core;

namespace RsWeeklyTracker.App;

/// <summary>
/// Record-struct equality compares all five values, so dot colours still count when HasDot is
/// false.
/// </summary>
internal readonly record struct RaidRewardVisual(Color Text, Color DotTop, Color DotBottom, Color DotEdge, bool HasDot);
