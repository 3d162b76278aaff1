/*
 * Describes one timeline item; the optional display title and accessible details override Title
 * and Details only when they hold non-whitespace text.
 */
namespace RuneGains.App.Services;

public sealed record RecentTimelineEntry(
    DateTimeOffset OccurredAt,
    string Title,
    string Details,
    long ExperienceGained,
    bool IsMajor,
    string CategoryLabel = "Activity",
    string? CategoryIconPath = null,
    string? DisplayTitle = null,
    string? AccessibleDetails = null)
{
    public string EffectiveTitle => string.IsNullOrWhiteSpace(DisplayTitle) ? Title : DisplayTitle;

    public string EffectiveDetails => string.IsNullOrWhiteSpace(AccessibleDetails) ? Details : AccessibleDetails;

    /// <summary>
    /// True only when the icon path holds non-whitespace text.
    /// </summary>
    public bool HasCategoryIcon => !string.IsNullOrWhiteSpace(CategoryIconPath);
}
