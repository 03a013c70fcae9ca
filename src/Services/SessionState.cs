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

    /// <summary>
    /// Root object written to disk.  Captures everything needed to reconstruct
    /// the exact state every pod was in.
    /// </summary>
    public class SessionData
    {
        /// <summary>Schema version for forward-compatibility checks.</summary>
        public int Version { get; set; } = 1;

        /// <summary>Time this snapshot was written.</summary>
        public DateTime SavedAt { get; set; }

        /// <summary>True if at least one pod has an active timer that should be resumed.</summary>
        public bool HasActiveSession { get; set; }

        /// <summary>Per-pod state.</summary>
        public List<PodSessionData> Pods { get; set; } = new();
    }

    /// <summary>State of a single pod: its rooms, order, timer and warnings.</summary>
    public class PodSessionData
    {
        public string? PodName { get; set; }
        public bool IsConfigured { get; set; }
        public bool IsVisible { get; set; }

        /// <summary>
        /// Nullable so that a pod with no room in progress round-trips as null instead of looking
        /// like room 0.
        /// </summary>
        public int? ActiveRoomIndex { get; set; }
        public List<int> ShowerOrder { get; set; } = new();
        public List<int> CompletedRooms { get; set; } = new();
        /// <summary>
        /// Also nullable: null means no position in ShowerOrder is active.
        /// </summary>
        public int? ActiveRoomPos { get; set; }

        public bool IsTimerRunning { get; set; }
        /// <summary>
        /// Stored as absolute times so a resumed timer can be measured against the clock at
        /// restart; RemainingSecondsAtSave only reflects the moment of the save.
        /// </summary>
        public DateTime TimerStartedAt { get; set; }
        public DateTime TimerEndsAt { get; set; }
        /// <summary>
        /// For example, a 10-minute timer saved 4 minutes in stores 360 here.
        /// </summary>
        public int RemainingSecondsAtSave { get; set; }

        public string? StatusText { get; set; }
        public bool ShowerIsDone { get; set; }

        /// <summary>
        /// Kept so a warning already sounded is not repeated after a restore.
        /// </summary>
        public bool FirstWarningGiven { get; set; }
        public bool SecondWarningGiven { get; set; }
        public bool ThirdWarningGiven { get; set; }
        public bool BlinkFirstWarning { get; set; }
        public bool BlinkSecondWarning { get; set; }
        public bool BlinkThirdWarning { get; set; }

        /// <summary>
        /// Display text as shown in the UI, not parsed times; empty when no room is in progress.
        /// </summary>
        public string CurrentRoomStartTime { get; set; } = string.Empty;
        public string CurrentRoomEndTime { get; set; } = string.Empty;
        public string CurrentRoomTotalTime { get; set; } = string.Empty;
        public string CurrentRoomRemainingTime { get; set; } = string.Empty;

        /// <summary>
        /// These arrays are per room and are read by position, so the same index refers to the same
        /// room in each.
        /// </summary>
        public string[] RoomNames { get; set; } = Array.Empty<string>();
        public string[] StartTimes { get; set; } = Array.Empty<string>();
        public string[] EndTimes { get; set; } = Array.Empty<string>();
        public string[] TotalTimes { get; set; } = Array.Empty<string>();
        public string[] RemainingTimes { get; set; } = Array.Empty<string>();
        /// <summary>
        /// A null entry means that room has no duration set.
        /// </summary>
        public int?[] ShowerDurations { get; set; } = Array.Empty<int?>();
    }

    /// <summary>State of a single room within a pod.</summary>
    public class RoomSessionData
    {
        public int RoomIndex { get; set; }
        public string? RoomName { get; set; }
        public int ShowerTimeMinutes { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public bool IsShowered { get; set; }
        public bool IsInactive { get; set; }
    }

    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(SessionData))]
    [JsonSerializable(typeof(PodSessionData))]
    [JsonSerializable(typeof(RoomSessionData))]
    internal sealed partial class SessionStateJsonContext : JsonSerializerContext
    {
    }
}
