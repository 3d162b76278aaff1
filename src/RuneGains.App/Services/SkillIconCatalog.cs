/*
 * Keeps a fixed table of skill names and their icon paths under the app's static content folder,
 * and everything else here is derived from that table's keys. SkillNames puts an extra "Overall"
 * entry in front of the sorted keys. "Overall" has no icon, so GetIconPath returns null for it.
 * GetSlug and FindSkillNameBySlug convert between display names and lowercase, hyphenated slugs,
 * and FindSkillName picks a skill name out of free text.
 */
namespace RuneGains.App.Services;

/// <summary>
/// Maps skill names to their Runescape-Wiki skill icon paths, served as static web assets.
/// </summary>
public static class SkillIconCatalog
{
    /// <summary>
    /// Every icon path is built from this relative root when the type is initialized, so changing
    /// it moves all the icons at once.
    /// </summary>
    private const string IconRoot = "./_content/RuneGains.App/skills";
    private const string OverallSkillName = "Overall";

    /// <summary>
    /// The OrdinalIgnoreCase comparer makes lookups ignore case, so "attack" finds the Attack
    /// entry. A key added here also shows up in SkillNames and becomes matchable by FindSkillName.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> IconPaths =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Agility"] = $"{IconRoot}/21px-Agility-icon.png",
            ["Archaeology"] = $"{IconRoot}/21px-Archaeology-icon.png",
            ["Attack"] = $"{IconRoot}/21px-Attack-icon.png",
            ["Constitution"] = $"{IconRoot}/21px-Constitution-icon.png",
            ["Construction"] = $"{IconRoot}/21px-Construction-icon.png",
            ["Cooking"] = $"{IconRoot}/21px-Cooking-icon.png",
            ["Crafting"] = $"{IconRoot}/21px-Crafting-icon.png",
            ["Defence"] = $"{IconRoot}/21px-Defence-icon.png",
            ["Divination"] = $"{IconRoot}/21px-Divination-icon.png",
            ["Dungeoneering"] = $"{IconRoot}/21px-Dungeoneering-icon.png",
            ["Farming"] = $"{IconRoot}/21px-Farming-icon.png",
            ["Firemaking"] = $"{IconRoot}/21px-Firemaking-icon.png",
            ["Fishing"] = $"{IconRoot}/21px-Fishing-icon.png",
            ["Fletching"] = $"{IconRoot}/21px-Fletching-icon.png",
            ["Herblore"] = $"{IconRoot}/21px-Herblore-icon.png",
            ["Hunter"] = $"{IconRoot}/21px-Hunter-icon.png",
            ["Invention"] = $"{IconRoot}/21px-Invention-icon.png",
            ["Magic"] = $"{IconRoot}/21px-Magic-icon.png",
            ["Mining"] = $"{IconRoot}/21px-Mining-icon.png",
            ["Necromancy"] = $"{IconRoot}/21px-Necromancy-icon.png",
            ["Prayer"] = $"{IconRoot}/21px-Prayer-icon.png",
            ["Ranged"] = $"{IconRoot}/21px-Ranged-icon.png",
            ["Runecrafting"] = $"{IconRoot}/21px-Runecrafting-icon.png",
            ["Slayer"] = $"{IconRoot}/21px-Slayer-icon.png",
            ["Smithing"] = $"{IconRoot}/21px-Smithing-icon.png",
            ["Strength"] = $"{IconRoot}/21px-Strength-icon.png",
            ["Summoning"] = $"{IconRoot}/21px-Summoning-icon.png",
            ["Thieving"] = $"{IconRoot}/21px-Thieving-icon.png",
            ["Woodcutting"] = $"{IconRoot}/21px-Woodcutting-icon.png"
        };

    // Sidebar order: the Overall row first, then the skills alphabetically.
    public static IReadOnlyList<string> SkillNames { get; } = new System.Collections.ObjectModel.ReadOnlyCollection<string>(new List<string> { OverallSkillName }
        .Concat(IconPaths.Keys.OrderBy(skillName => skillName, StringComparer.OrdinalIgnoreCase))
        .ToList());

    /// <summary>
    /// Returns null for any name that is not a key, including "Overall", even though that name
    /// appears in SkillNames.
    /// </summary>
    public static string? GetIconPath(string skillName)
    {
        if (!IconPaths.TryGetValue(skillName, out var iconPath))
        {
            return null;
        }

        return iconPath;
    }

    // Page slug form of a skill name, e.g. "Strength" -> "strength".
    public static string GetSlug(string skillName)
    {
        // Null, empty or whitespace-only names throw here instead of producing an empty slug.
        ArgumentException.ThrowIfNullOrWhiteSpace(skillName);

        // Trimming comes first so that " Attack " becomes "attack". Spaces inside the name become
        // hyphens, so "Two Words" becomes "two-words".
        return skillName.Trim().ToLowerInvariant().Replace(' ', '-');
    }

    // Resolves a page slug back to its catalogue name. Case-insensitive.
    public static string? FindSkillNameBySlug(string? skillSlug)
    {
        // Blank or null slugs return null without scanning the list.
        if (string.IsNullOrWhiteSpace(skillSlug))
        {
            return null;
        }

        // The scan covers SkillNames, so "overall" resolves to "Overall". Each name is re-slugged
        // on every call, and null is returned when nothing matches.
        return SkillNames.FirstOrDefault(skillName =>
            string.Equals(GetSlug(skillName), skillSlug, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns null when no key occurs in the text. "Overall" is not a key, so it is never returned
    /// from here.
    /// </summary>
    public static string? FindSkillName(string text)
    {
        // Resolve to the longest matching name first so that "Crafting" does not win over "Runecrafting".
        return IconPaths.Keys
            .OrderByDescending(skillName => skillName.Length)
            .FirstOrDefault(skillName => text.Contains(skillName, StringComparison.OrdinalIgnoreCase));
    }
}
