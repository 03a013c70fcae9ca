/*
 * Declares an asynchronous contract for user settings kept in named profiles, plus shared app
 * settings: it exposes the settings and profile list and supports selecting, creating, renaming,
 * deleting and resetting profiles, and saving.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ShowerManager3.Services;

public interface ISettingsService
{
    UserSettings Current { get; set; }
    SharedAppSettings Shared { get; }
    IReadOnlyList<SettingsProfile> Profiles { get; }
    SettingsProfile CurrentProfile { get; }
    Task SaveAsync();
    Task UpdateAsync(Action<UserSettings> update);
    Task SelectProfileAsync(string profileId);
    Task CreateProfileAsync(string name, UserSettings? copyFrom = null);
    Task RenameProfileAsync(string profileId, string newName);
    Task DeleteProfileAsync(string profileId);
    Task ResetCurrentProfileAsync();
}
