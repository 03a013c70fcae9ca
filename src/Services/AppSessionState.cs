/*
 * Plain data classes that hold a snapshot of the running app so it can be saved and restored: the
 * top level carries a format version, the save time, an active-session flag and one entry per pod.
 * Each pod entry records its shower order, finished rooms, the active room, timer timing, warning
 * and blink flags, and per-room display strings. The per-room arrays are separate properties, so
 * nothing in these classes keeps their lengths equal.
 */
using System;
using System.Collections.Generic;

namespace ShowerManager3.Services
{
    public sealed class AppSessionState
    {
        public int Version { get; set; } = 1;
        /// <summary>
        /// Defaults to local time when constructed; JsonSessionStateService.SaveAsync overwrites it
        /// just before writing.
        /// </summary>
        public DateTime SavedAt { get; set; } = DateTime.Now;
        public bool HasActiveSession { get; set; }
        /// <summary>
        /// A freshly constructed instance starts with an empty list rather than null.
        /// </summary>
        public List<PodSessionState> Pods { get; set; } = new();
    }

    public sealed class PodSessionState
    {
        public bool IsConfigured { get; set; }
        public bool IsVisible { get; set; }
        public string PodName { get; set; } = string.Empty;
        public List<int> ShowerOrder { get; set; } = new();
        public List<int> CompletedRooms { get; set; } = new();
        /// <summary>
        /// Both indices are nullable, so the snapshot can record the absence of an active room
        /// separately from index 0.
        /// </summary>
        public int? ActiveRoomIndex { get; set; }
        public int? ActiveRoomPos { get; set; }
        public bool IsTimerRunning { get; set; }
        /// <summary>
        /// These are non-nullable, so an unset value is DateTime.MinValue rather than null; the
        /// remaining seconds are stored alongside them.
        /// </summary>
        public DateTime TimerStartedAt { get; set; }
        public DateTime TimerEndsAt { get; set; }
        public int RemainingSecondsAtSave { get; set; }
        public string StatusText { get; set; } = string.Empty;
        public string CurrentRoomStartTime { get; set; } = string.Empty;
        public string CurrentRoomEndTime { get; set; } = string.Empty;
        public string CurrentRoomTotalTime { get; set; } = string.Empty;
        public string CurrentRoomRemainingTime { get; set; } = string.Empty;
        public bool ShowerIsDone { get; set; }
        public bool FirstWarningGiven { get; set; }
        public bool SecondWarningGiven { get; set; }
        public bool ThirdWarningGiven { get; set; }
        public bool BlinkFirstWarning { get; set; }
        public bool BlinkSecondWarning { get; set; }
        public bool BlinkThirdWarning { get; set; }
        /// <summary>
        /// All arrays start empty instead of null, so a new instance can be enumerated without null
        /// checks.
        /// </summary>
        public string[] RoomNames { get; set; } = Array.Empty<string>();
        public string[] StartTimes { get; set; } = Array.Empty<string>();
        public string[] EndTimes { get; set; } = Array.Empty<string>();
        public string[] TotalTimes { get; set; } = Array.Empty<string>();
        public string[] RemainingTimes { get; set; } = Array.Empty<string>();
        public int?[] ShowerDurations { get; set; } = Array.Empty<int?>();
    }

    /// <summary>
    /// Per-room record with nullable start and end times; RoomName has no initializer, so it stays
    /// null until assigned.
    /// </summary>
    public sealed class RoomSessionState
    {
        public int RoomIndex { get; set; }
        public string RoomName { get; set; }
        public int ShowerTimeMinutes { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public bool IsShowered { get; set; }
        public bool IsInactive { get; set; }
    }
}
