// Part of the stand-in for the game's hiscores and Adventurer's Log: finds the data file of a player
// name the way the game matches names (case-insensitive; space, '_' and '+' alike).
public static class PlayerDataFiles
{
    public static string? Find(string folder, string? playerName, string extension)
    {
        if (string.IsNullOrWhiteSpace(playerName))
        {
            return null;
        }

        var key = Normalize(playerName);
        if (!key.All(character => char.IsAsciiLetterOrDigit(character) || character is ' ' or '-'))
        {
            return null;
        }

        if (!Directory.Exists(folder))
        {
            return null;
        }

        // The path comes from the folder listing, never from the requested name.
        return Directory.EnumerateFiles(folder, "*" + extension)
            .FirstOrDefault(path => string.Equals(Normalize(Path.GetFileNameWithoutExtension(path)), key, StringComparison.OrdinalIgnoreCase));
    }

    private static string Normalize(string name) =>
        name.Replace('_', ' ').Replace('+', ' ').Trim();
}
