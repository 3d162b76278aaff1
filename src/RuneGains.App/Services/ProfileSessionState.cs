/*
 * Keeps the in-memory current profile and writes each change through the profile store. Adding a
 * character first fetches a hiscores snapshot, then adds the character, saves the profile and
 * stores that snapshot as the character's baseline. If either save throws, the change is undone.
 * IsLoaded marks that the store has been read or written, which lets InitializeAsync skip a second
 * load.
 */
using RuneGains.Domain.Models;

namespace RuneGains.App.Services;

public sealed class ProfileSessionState
{
    private readonly IProfileStore profileStore;
    private readonly IRuneScapeHiscoresClient hiscoresClient;
    private readonly IXpSnapshotStore snapshotStore;

    public ProfileSessionState(
        IProfileStore profileStore,
        IRuneScapeHiscoresClient hiscoresClient,
        IXpSnapshotStore snapshotStore)
    {
        this.profileStore = profileStore;
        this.hiscoresClient = hiscoresClient;
        this.snapshotStore = snapshotStore;
    }

    public RuneGainsProfile? CurrentProfile { get; private set; }

    public bool HasProfile => CurrentProfile is not null;

    public bool IsLoaded { get; private set; }

    /// <summary>
    /// Loads only on the first call; later calls keep whatever CurrentProfile holds, including
    /// changes made since.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        if (IsLoaded)
        {
            return;
        }

        CurrentProfile = await profileStore.LoadProfileAsync(cancellationToken);
        IsLoaded = true;
    }

    /// <summary>
    /// Unlike InitializeAsync, always reads the store again and replaces CurrentProfile.
    /// </summary>
    public async Task ReloadAsync(CancellationToken cancellationToken = default)
    {
        CurrentProfile = await profileStore.LoadProfileAsync(cancellationToken);
        IsLoaded = true;
    }

    public async Task<RuneGainsProfile> CreateProfileAsync(string displayName, CancellationToken cancellationToken = default)
    {
        // The new profile replaces CurrentProfile before saving, so if the save throws, the
        // unsaved profile stays current and IsLoaded is left unchanged.
        CurrentProfile = RuneGainsProfile.Create(displayName, DateTimeOffset.UtcNow);
        await profileStore.SaveProfileAsync(CurrentProfile, cancellationToken);
        IsLoaded = true;

        return CurrentProfile;
    }

    /// <summary>
    /// Builds the profile locally and only assigns CurrentProfile after both the profile and the
    /// baseline snapshot are saved.
    /// </summary>
    public async Task<AddCharacterResult> CreateProfileWithCharacterAsync(
        string profileDisplayName,
        string characterDisplayName,
        CancellationToken cancellationToken = default)
    {
        var profile = RuneGainsProfile.Create(profileDisplayName, DateTimeOffset.UtcNow);
        // The snapshot is fetched before anything is added or saved, so a name the hiscores cannot
        // return creates no profile.
        var snapshot = await TryGetSnapshotAsync(characterDisplayName, cancellationToken);
        if (snapshot is null)
        {
            return AddCharacterResult.HiscoresUnavailable;
        }

        var result = profile.TryAddCharacter(characterDisplayName, DateTimeOffset.UtcNow);
        if (result != AddCharacterResult.Added)
        {
            return result;
        }

        // Looks up the character just added to the new profile through MainCharacter.
        var character = profile.MainCharacter;
        if (character is null)
        {
            return AddCharacterResult.SnapshotSaveFailed;
        }

        try
        {
            await profileStore.SaveProfileAsync(profile, cancellationToken);
            await snapshotStore.SaveBaselineSnapshotAsync(character.Id, snapshot, cancellationToken);
        }
        catch (Exception)
        {
            // Rollback deletes the stored profile whichever of the two saves failed and leaves the
            // session with no profile.
            await profileStore.DeleteProfileAsync(cancellationToken);
            CurrentProfile = null;
            IsLoaded = true;
            return AddCharacterResult.SnapshotSaveFailed;
        }

        CurrentProfile = profile;
        IsLoaded = true;
        return AddCharacterResult.Added;
    }

    /// <summary>
    /// Throws if no profile exists; otherwise returns a result code rather than throwing for limit,
    /// duplicate, lookup and save failures.
    /// </summary>
    public async Task<AddCharacterResult> AddCharacterAsync(string displayName, CancellationToken cancellationToken = default)
    {
        if (CurrentProfile is null)
        {
            throw new InvalidOperationException("Create a RuneGains profile before adding a character.");
        }

        var normalizedDisplayName = displayName.Trim();
        // Limit and duplicate checks run before the hiscores call, so rejected names never cause a
        // network request.
        if (CurrentProfile.Characters.Count >= RuneGainsProfile.MaxCharacters)
        {
            return AddCharacterResult.CharacterLimitReached;
        }

        // Duplicates are matched on the trimmed name ignoring case, so " Zezima" and "zezima"
        // collide.
        if (CurrentProfile.Characters.Any(character => string.Equals(character.DisplayName, normalizedDisplayName, StringComparison.OrdinalIgnoreCase)))
        {
            return AddCharacterResult.DuplicateDisplayName;
        }

        // The untrimmed name is passed on to the hiscores client and to TryAddCharacter.
        var snapshot = await TryGetSnapshotAsync(displayName, cancellationToken);
        if (snapshot is null)
        {
            return AddCharacterResult.HiscoresUnavailable;
        }

        var result = CurrentProfile.TryAddCharacter(displayName, DateTimeOffset.UtcNow);
        if (result == AddCharacterResult.Added)
        {
            // Finds the added character by trimmed name; Single expects exactly one match.
            var character = CurrentProfile.Characters.Single(existing => string.Equals(existing.DisplayName, normalizedDisplayName, StringComparison.OrdinalIgnoreCase));
            try
            {
                await profileStore.SaveProfileAsync(CurrentProfile, cancellationToken);
                await snapshotStore.SaveBaselineSnapshotAsync(character.Id, snapshot, cancellationToken);
            }
            catch (Exception)
            {
                // Undoes the add in memory and saves the profile again without the character.
                CurrentProfile.RemoveCharacter(character.Id);
                await profileStore.SaveProfileAsync(CurrentProfile, cancellationToken);
                return AddCharacterResult.SnapshotSaveFailed;
            }
        }

        return result;
    }

    /// <summary>
    /// Turns any client exception, including cancellation, into null, which callers report as
    /// HiscoresUnavailable.
    /// </summary>
    private async Task<PlayerSnapshot?> TryGetSnapshotAsync(string displayName, CancellationToken cancellationToken)
    {
        try
        {
            return await hiscoresClient.GetPlayerSnapshotAsync(displayName, cancellationToken);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<bool> SetMainCharacterAsync(Guid characterId, CancellationToken cancellationToken = default)
    {
        // Persists only when a profile exists and the domain call accepted the id.
        if (CurrentProfile is null || !CurrentProfile.SetMainCharacter(characterId))
        {
            return false;
        }

        await profileStore.SaveProfileAsync(CurrentProfile, cancellationToken);
        return true;
    }

    public async Task<bool> RemoveCharacterAsync(Guid characterId, CancellationToken cancellationToken = default)
    {
        // Persists only when a profile exists and the domain call removed the character.
        if (CurrentProfile is null || !CurrentProfile.RemoveCharacter(characterId))
        {
            return false;
        }

        await profileStore.SaveProfileAsync(CurrentProfile, cancellationToken);
        return true;
    }

    public async Task ResetAsync(CancellationToken cancellationToken = default)
    {
        await profileStore.DeleteProfileAsync(cancellationToken);
        CurrentProfile = null;
        // Marked loaded, so a later InitializeAsync does not reload the deleted profile.
        IsLoaded = true;
    }
}
