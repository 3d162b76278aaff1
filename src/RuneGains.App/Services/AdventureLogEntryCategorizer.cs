namespace RuneGains.App.Services;

/// <summary>
/// Turns an Adventurer's Log item into a timeline entry: an item that names a skill is filed under
/// that skill with its icon, everything else under the default activity category.
/// </summary>
public static class AdventureLogEntryCategorizer
{
    public static RecentTimelineEntry CreateEntry(
        DateTimeOffset occurredAt,
        string title,
        string details,
        long experienceGained,
        bool isMajor)
    {
        var category = Categorize(title, details, isMajor);
        return new RecentTimelineEntry(
            occurredAt,
            title,
            details,
            experienceGained,
            isMajor,
            category.Label,
            category.IconPath,
            category.DisplayTitle);
    }

    private static AdventureLogCategory Categorize(string title, string details, bool isMajor)
    {
        var skillName = SkillIconCatalog.FindSkillName(title) ?? SkillIconCatalog.FindSkillName(details);
        if (skillName is null)
        {
            return AdventureLogCategory.Default with { IsMajor = isMajor };
        }

        return new AdventureLogCategory(skillName, SkillIconCatalog.GetIconPath(skillName), null, isMajor);
    }
}
