/*
 * Labels an adventure log category with an optional icon and title; Default is a minor "Activity"
 * category with neither.
 */
namespace RuneGains.App.Services;

public sealed record AdventureLogCategory(
    string Label,
    string? IconPath,
    string? DisplayTitle,
    bool IsMajor)
{
    public static AdventureLogCategory Default { get; } = new(
        Label: "Activity",
        IconPath: null,
        DisplayTitle: null,
        IsMajor: false);
}
