using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ShowerManager3.Services
{
    /// <summary>
    /// Saves and restores the full multi-pod session so the application can
    /// recover after an unexpected exit (crash, power-off, etc.).
    ///
    /// The file lives next to the executable at:  AppData/session_state.json
    /// </summary>
    public static class SessionState
    {
        private static readonly object _lock = new();

        // ------------------------------------------------------------------
        //  PUBLIC API
        // ------------------------------------------------------------------

        /// <summary>Write (or overwrite) the current session snapshot to disk.</summary>
        public static void Save(SessionData data)
        {
            // One lock covers Save, Load and Clear, so a save and a delete in this process never
            // interleave on the file; other processes are not covered.
            lock (_lock)
            {
                try
                {
                    // The AppData folder may not exist on first run; CreateDirectory does nothing
                    // if it already does.
                    string? dir = Path.GetDirectoryName(FilePath);
                    if (!string.IsNullOrEmpty(dir))
                        Directory.CreateDirectory(dir);
                    // Use the AOT-safe source-generated serializer
                    byte[] jsonBytes = JsonSerializer.SerializeToUtf8Bytes(data, SessionStateJsonContext.Default.SessionData);
                    // WriteAllBytes truncates and rewrites the file in place, so an exit mid-write
                    // can leave partial JSON; Load then fails to parse it and reports no session
                    // rather than throwing.
                    File.WriteAllBytes(FilePath, jsonBytes);
                }
                catch { /* Never let a save failure crash the app */ }
            }
        }

        /// <summary>
        /// Read the snapshot from disk.
        /// Returns null if no file exists or it cannot be read.
        /// </summary>
        public static SessionData? Load()
        {
            lock (_lock)
            {
                try
                {
                    // A missing file is the normal case after a clean exit, since Clear deletes
                    // it; callers get null and start fresh.
                    if (!File.Exists(FilePath)) return null;
                    var json = File.ReadAllText(FilePath);
                    // Use the AOT-safe source-generated deserializer
                    return JsonSerializer.Deserialize(json, SessionStateJsonContext.Default.SessionData);
                }
                catch { return null; }
            }
        }

        /// <summary>Delete the file (clean exit or nothing to recover).</summary>
        public static void Clear()
        {
            lock (_lock)
            {
                try { if (File.Exists(FilePath)) File.Delete(FilePath); }
                catch { }
            }
        }

        // ------------------------------------------------------------------
        //  PRIVATE
        // ------------------------------------------------------------------

        // Save next to the executable, inside the application folder.
        private static string FilePath =>
            Path.Combine(AppContext.BaseDirectory, "AppData", "session_state.json");
    }

    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(SessionData))]
    [JsonSerializable(typeof(PodSessionData))]
    [JsonSerializable(typeof(RoomSessionData))]
    internal sealed partial class SessionStateJsonContext : JsonSerializerContext
    {
    }
}
