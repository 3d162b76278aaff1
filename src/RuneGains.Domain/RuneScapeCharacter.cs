/*
 * A character tracked by a profile; AddedAt sets its order when a profile is rehydrated.
 */
namespace RuneGains.Domain.Models;

public sealed record RuneScapeCharacter(
    Guid Id,
    string DisplayName,
    DateTimeOffset AddedAt);
