/*
 * Plain data classes hold a saved session: a top-level record with a version, a save time, an
 * active-session flag and a list of per-pod records. Each pod record keeps room order, completed
 * rooms, per-room string arrays, timer state and warning and blink flags. RoomSessionData is a
 * separate per-room record that neither other class refers to.
 */
using System;
using System.Collections.Generic;

namespace ShowerManager3.Services
{
    public sealed class SessionData
    {
        /// <summary>
        /// Version defaults to 1 when no other value is assigned.
        /// </summary>
        public int Version { get; set; } = 1;
        /// <summary>
        /// The default is the local time at construction, not at save, unless it is overwritten.
        /// </summary>
        public DateTime SavedAt { get; set; } = DateTime.Now;
        public bool HasActiveSession { get; set; }

        public List<PodSessionData> Pods { get; set; } = new();
    }
    public sealed class PodSessionData
    {
        public string PodName { get; set; } = string.Empty;
        public bool IsConfigured { get; set; }
        public bool IsVisible { get; set; }

        /// <summary>
        /// Nullable, so "no active room" stays distinct from index 0.
        /// </summary>
        public int? ActiveRoomIndex { get; set; }
        public int? ActiveRoomPos { get; set; }

        public List<int> ShowerOrder { get; set; } = new();
        public List<int> CompletedRooms { get; set; } = new();

        public string StatusText { get; set; } = string.Empty;

        public string CurrentRoomStartTime { get; set; } = string.Empty;
        public string CurrentRoomEndTime { get; set; } = string.Empty;
        public string CurrentRoomTotalTime { get; set; } = string.Empty;
        public string CurrentRoomRemainingTime { get; set; } = string.Empty;

        /// <summary>
        /// Nothing here keeps these arrays the same length; each starts empty rather than null.
        /// </summary>
        public string[] RoomNames { get; set; } = Array.Empty<string>();
        public string[] StartTimes { get; set; } = Array.Empty<string>();
        public string[] EndTimes { get; set; } = Array.Empty<string>();
        public string[] TotalTimes { get; set; } = Array.Empty<string>();
        public string[] RemainingTimes { get; set; } = Array.Empty<string>();
        /// <summary>
        /// int? entries let a single duration be missing without a sentinel number.
        /// </summary>
        public int?[] ShowerDurations { get; set; } = Array.Empty<int?>();

        public bool IsTimerRunning { get; set; }
        public DateTime TimerStartedAt { get; set; }
        public DateTime TimerEndsAt { get; set; }
        public int RemainingSecondsAtSave { get; set; }

        public bool ShowerIsDone { get; set; }
        public bool FirstWarningGiven { get; set; }
        public bool SecondWarningGiven { get; set; }
        public bool ThirdWarningGiven { get; set; }

        public bool BlinkFirstWarning { get; set; }
        public bool BlinkSecondWarning { get; set; }
        public bool BlinkThirdWarning { get; set; }
    }
    public sealed class RoomSessionData
    {
        public int RoomIndex { get; set; }
        /// <summary>
        /// No initializer, so this starts null, unlike PodName, which starts as an empty string.
        /// </summary>
        public string RoomName { get; set; }
        public int ShowerTimeMinutes { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public bool IsShowered { get; set; }
        public bool IsInactive { get; set; }
    }
}
