/*
 * Labels a tracked snapshot as either a baseline or an automatic reset.
 */
namespace RuneGains.App.Services;

public enum TrackedSnapshotKind
{
    Baseline,
    AutomaticReset
}
