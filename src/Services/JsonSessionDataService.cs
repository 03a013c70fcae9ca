/*
 * Persists one SessionData object as JSON in a per-user application-data folder and keeps the
 * previous copy as a backup. SaveAsync runs one call at a time behind a semaphore. It writes a
 * temporary file, copies the current state file to the backup, then moves the temporary file over
 * the state file. LoadAsync reads the state file and falls back to the backup when that file is
 * missing or fails to read.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ShowerManager3.Services;

public sealed class JsonSessionDataService
{
    /// <summary>
    /// Fixed at construction; the backup and temporary paths are built from it by adding a suffix.
    /// </summary>
    private readonly string _stateFilePath;
    private readonly string _backupFilePath;
    /// <summary>
    /// A single-slot semaphore, so two overlapping saves never open the same temporary file, which
    /// is opened with FileShare.None.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);

    public JsonSessionDataService()
    {
        string stateFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ShowerManager3");
        // CreateDirectory does nothing when the folder already exists, so the constructor can run
        // on every launch.
        Directory.CreateDirectory(stateFolder);
        _stateFilePath = Path.Combine(stateFolder, "session-state.json");
        _backupFilePath = _stateFilePath + ".bak";
    }

    /// <summary>
    /// Returns null when neither the state file nor its backup exists, or when both fail to
    /// deserialise.
    /// </summary>
    public async Task<SessionData?> LoadAsync()
    {
        if (!File.Exists(_stateFilePath)) return await TryLoadBackupAsync();
        // The bare catch takes any exception from opening or parsing, so an unreadable file and
        // malformed JSON both lead to the backup.
        try
        {
            await using var stream = File.OpenRead(_stateFilePath);
            // A file holding only the JSON literal null yields null here rather than throwing.
            return await JsonSerializer.DeserializeAsync(
                stream,
                SessionStateJsonContext.Default.SessionData);
        }
        catch
        {
            // If main file is corrupt, try backup
            Console.WriteLine("Error loading session state, trying backup...");
            return await TryLoadBackupAsync();
        }
    }

    public async Task SaveAsync(SessionData data)
    {
        await _saveLock.WaitAsync();
        try
        {
            // Sets the caller's own object, so the caller also sees the new local timestamp.
            data.SavedAt = DateTime.Now;
            
            // Write to temp file first
            string tempPath = _stateFilePath + ".tmp";
            // FileMode.Create truncates a temporary file left by an earlier failed save.
            await using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(
                    stream,
                    data,
                    SessionStateJsonContext.Default.SessionData);
                await stream.FlushAsync();
            }

            // Atomic move: if main file exists, back it up first
            if (File.Exists(_stateFilePath))
            {
                // Copying rather than moving keeps the state file in place until the next step.
                // After saves A then B, the state file holds B and the backup holds A.
                File.Copy(_stateFilePath, _backupFilePath, overwrite: true);
            }
            // If serialisation threw above, this line is not reached and both the state file and
            // the backup stay as they were.
            File.Move(tempPath, _stateFilePath, overwrite: true);
        }
        finally
        {
            // Releasing in finally means a failed save does not block later saves.
            _saveLock.Release();
        }
    }

    public Task ClearAsync()
    {
        if (File.Exists(_stateFilePath)) File.Delete(_stateFilePath);
        if (File.Exists(_backupFilePath)) File.Delete(_backupFilePath);
        return Task.CompletedTask;
    }

    private async Task<SessionData?> TryLoadBackupAsync()
    {
        // Every failure path returns null, so this method does not throw.
        if (!File.Exists(_backupFilePath)) return null;
        try
        {
            await using var stream = File.OpenRead(_backupFilePath);
            return await JsonSerializer.DeserializeAsync(
                stream,
                SessionStateJsonContext.Default.SessionData);
        }
        catch
        {
            return null;
        }
    }
}
