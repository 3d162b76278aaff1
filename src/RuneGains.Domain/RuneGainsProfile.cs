/*
 * Holds one user profile with up to MaxCharacters tracked characters and a chosen main character.
 * Create starts an empty profile with a new id. Rehydrate rebuilds a profile from stored values
 * and replaces a main id that matches none of the loaded characters. TryAddCharacter,
 * RemoveCharacter and SetMainCharacter report their outcomes through return values and reassign
 * MainCharacterId where needed. Only an invalid display name throws, through
 * NormalizeRequiredText.
 */
namespace RuneGains.Domain.Models;

public sealed class RuneGainsProfile
{
    public const int MaxCharacters = 5;

    private readonly List<RuneScapeCharacter> characters = [];

    private RuneGainsProfile(
        Guid id,
        string displayName,
        DateTimeOffset createdAt,
        Guid? mainCharacterId)
    {
        Id = id;
        DisplayName = displayName;
        CreatedAt = createdAt;
        MainCharacterId = mainCharacterId;
    }

    public Guid Id { get; }

    public string DisplayName { get; }

    public DateTimeOffset CreatedAt { get; }

    public Guid? MainCharacterId { get; private set; }

    public IReadOnlyList<RuneScapeCharacter> Characters => characters;

    /// <summary>
    /// Falls back to the first held character when MainCharacterId is null or matches none, and is
    /// null only when the list is empty.
    /// </summary>
    public RuneScapeCharacter? MainCharacter =>
        characters.FirstOrDefault(character => character.Id == MainCharacterId)
        ?? characters.FirstOrDefault();

    public static RuneGainsProfile Create(string displayName, DateTimeOffset createdAt)
    {
        var normalizedDisplayName = NormalizeRequiredText(displayName, nameof(displayName), 32);
        return new RuneGainsProfile(
            Guid.NewGuid(),
            normalizedDisplayName,
            createdAt,
            mainCharacterId: null);
    }

    public static RuneGainsProfile Rehydrate(
        Guid id,
        string displayName,
        DateTimeOffset createdAt,
        Guid? mainCharacterId,
        IEnumerable<RuneScapeCharacter> savedCharacters)
    {
        var normalizedDisplayName = NormalizeRequiredText(displayName, nameof(displayName), 32);
        var profile = new RuneGainsProfile(id, normalizedDisplayName, createdAt, mainCharacterId);
        // Sorting by AddedAt puts the earliest-added character at index 0, which the main-id
        // repair below and RemoveCharacter fall back to.
        profile.characters.AddRange(savedCharacters.OrderBy(character => character.AddedAt));

        // A stored main id that is null or names no loaded character is replaced by the earliest
        // character's id; with no characters the given id is kept as it is.
        if (profile.characters.Count > 0 && profile.characters.All(character => character.Id != profile.MainCharacterId))
        {
            profile.MainCharacterId = profile.characters[0].Id;
        }

        return profile;
    }

    public AddCharacterResult TryAddCharacter(string displayName, DateTimeOffset addedAt)
    {
        var normalizedDisplayName = NormalizeRequiredText(
            displayName,
            nameof(displayName),
            maxLength: 12);

        // Names are compared after trimming and ignoring case. This check runs before the limit
        // check, so adding a duplicate name to a full profile reports DuplicateDisplayName.
        if (characters.Any(character => string.Equals(
            character.DisplayName,
            normalizedDisplayName,
            StringComparison.OrdinalIgnoreCase)))
        {
            return AddCharacterResult.DuplicateDisplayName;
        }

        if (characters.Count >= MaxCharacters)
        {
            return AddCharacterResult.CharacterLimitReached;
        }

        var character = new RuneScapeCharacter(
            Guid.NewGuid(),
            normalizedDisplayName,
            addedAt);

        characters.Add(character);
        // Only a character added while no main id is set becomes main automatically; later
        // additions leave an existing main id unchanged.
        MainCharacterId ??= character.Id;

        return AddCharacterResult.Added;
    }

    public bool RemoveCharacter(Guid characterId)
    {
        var removedCount = characters.RemoveAll(character => character.Id == characterId);
        if (removedCount == 0)
        {
            return false;
        }

        if (MainCharacterId == characterId)
        {
            // Removing the main character moves main to the earliest remaining character, or
            // clears it when none remain.
            MainCharacterId = characters.FirstOrDefault()?.Id;
        }

        return true;
    }

    public bool SetMainCharacter(Guid characterId)
    {
        if (characters.All(character => character.Id != characterId))
        {
            return false;
        }

        MainCharacterId = characterId;
        return true;
    }

    /// <summary>
    /// Trims before measuring, so "  abc  " counts as 3 characters. Null, empty or all-whitespace
    /// input throws ArgumentException instead of returning a result.
    /// </summary>
    private static string NormalizeRequiredText(string value, string parameterName, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Value is required.", parameterName);
        }

        var normalized = value.Trim();
        if (normalized.Length > maxLength)
        {
            throw new ArgumentException($"Value must be {maxLength} characters or fewer.", parameterName);
        }

        return normalized;
    }
}
