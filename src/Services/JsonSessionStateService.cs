/*
 * Stores AppSessionState as JSON in a per-user application data folder and keeps one backup copy.
 * SaveAsync writes to a temporary file under a lock, copies the existing state file to the backup,
 * then moves the temporary file over the state file. LoadAsync reads the state file and falls back
 * to the backup when reading or parsing throws. ClearAsync deletes both the state file and the
 * backup.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ShowerManager3.Services
{
    public sealed class JsonSessionStateService
    {
        private readonly string _backupFilePath;

        /// <summary>
        /// A count of one lets only one SaveAsync run at a time, so two saves never write the same
        /// .tmp file together; LoadAsync and ClearAsync do not take this lock.
        /// </summary>
        private readonly SemaphoreSlim _saveLock = new(1, 1);

        private readonly string _stateFilePath;

        public JsonSessionStateService()
        {
            var appDataDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ShowerManager3");

            // Creates the folder if it is absent, so later file writes have a directory to land
            // in.
            Directory.CreateDirectory(appDataDirectory);

            _stateFilePath = Path.Combine(appDataDirectory, "session-state.json");
            _backupFilePath = _stateFilePath + ".bak";
        }

        public async Task<AppSessionState?> LoadAsync()
        {
            // A missing main file returns null right away without checking for a backup.
            if (!File.Exists(_stateFilePath))
            {
                return null;
            }

            try
            {
                await using var stream = File.OpenRead(_stateFilePath);

                return await JsonSerializer.DeserializeAsync(
                    stream,
                    SessionStateJsonContext.Default.AppSessionState);
            }
            catch
            {
                // Any exception, whether from I/O or malformed JSON, leads to the backup.
                Console.WriteLine("Error loading session state, trying backup...");
                return await TryLoadBackupAsync();
            }
        }

        public async Task SaveAsync(AppSessionState state)
        {
            await _saveLock.WaitAsync();

            try
            {
                // This changes the caller's object before it is serialized.
                state.SavedAt = DateTime.Now;

                var tempPath = _stateFilePath + ".tmp";

                // FileMode.Create truncates any leftover .tmp file, and WriteThrough asks the OS
                // to write past its cache.
                await using (var stream = new FileStream(
                                 tempPath,
                                 FileMode.Create,
                                 FileAccess.Write,
                                 FileShare.None,
                                 bufferSize: 4096,
                                 FileOptions.WriteThrough))
                {
                    await JsonSerializer.SerializeAsync(
                        stream,
                        state,
                        SessionStateJsonContext.Default.AppSessionState);
                    await stream.FlushAsync();
                }

                // The copy runs before the move so the backup holds the previous state; the first
                // save has nothing to copy yet.
                if (File.Exists(_stateFilePath))
                {
                    File.Copy(_stateFilePath, _backupFilePath, overwrite: true);
                }

                // If serialization threw above, control never reaches here and the existing state
                // file stays untouched.
                File.Move(tempPath, _stateFilePath, overwrite: true);
            }
            finally
            {
                // Releasing in finally keeps a failed save from blocking every later save.
                _saveLock.Release();
            }
        }

        /// <summary>
        /// Deletes synchronously and returns an already completed task.
        /// </summary>
        public Task ClearAsync()
        {
            if (File.Exists(_stateFilePath))
            {
                File.Delete(_stateFilePath);
            }

            if (File.Exists(_backupFilePath))
            {
                File.Delete(_backupFilePath);
            }

            return Task.CompletedTask;
        }

        private async Task<AppSessionState?> TryLoadBackupAsync()
        {
            if (!File.Exists(_backupFilePath))
            {
                return null;
            }

            try
            {
                await using var stream = File.OpenRead(_backupFilePath);

                return await JsonSerializer.DeserializeAsync(
                    stream,
                    SessionStateJsonContext.Default.AppSessionState);
            }
            catch
            {
                // A broken backup also yields null, so callers cannot tell it apart from having no
                // saved state.
                return null;
            }
        }
    }
}
