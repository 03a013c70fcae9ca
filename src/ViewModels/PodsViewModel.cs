/*
 * Holds the bindable state of one pod of up to five shower rooms: room names, per-room shower
 * times, timing text, checked flags, chart series and alert settings. Room names and chart arrays
 * feed the Data property, so their setters also raise a change for Data, which rebuilds four or
 * five chart series depending on IsFiveRooms. Default room names come from PodLetter and PodName
 * at initialization, and default shower times come from DefaultShowerTime. ResetRoomNames and
 * ResetShowerTimes copy these stored defaults back into the live properties. ChartData wraps one
 * series with its name, values and colour.
 */
using System;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ShowerManager3.ViewModels;

public sealed class PodsViewModel : ViewModelBase
{
    /// <summary>
    /// This field is readonly but can still be written through PodLetter's init accessor. The space
    /// is what PodName sees if the letter has not been set yet.
    /// </summary>
    private readonly char _podLetter = ' ';
    private string _podName = string.Empty;

    /// <summary>
    /// Only PodName's init accessor sets these, and ResetRoomNames reads them. They stay null when
    /// PodName is never initialized.
    /// </summary>
    private readonly string? _defaultRoomName1;
    private readonly string? _defaultRoomName2;
    private readonly string? _defaultRoomName3;
    private readonly string? _defaultRoomName4;
    private readonly string? _defaultRoomName5;
    /// <summary>
    /// Holds the last value given to DefaultShowerTime, which ResetShowerTimes restores to every
    /// room.
    /// </summary>
    private int? _defaultShowerTime;
    private string _roomName1 = string.Empty;
    private string _roomName2 = string.Empty;
    private string _roomName3 = string.Empty;
    private string _roomName4 = string.Empty;
    private string _roomName5 = string.Empty;
    private int? _showerTime1;
    private int? _showerTime2;
    private int? _showerTime3;
    private int? _showerTime4;
    /// <summary>
    /// Field initializers run before the constructor body, and the constructor replaces this 1 with
    /// the still-null default shower time.
    /// </summary>
    private int? _showerTime5 = 1;
    private bool _isFiveRooms;
    private bool _isPodConfigured;
    public int[]? _showerOrder;
    /// <summary>
    /// Each chart series starts as a single zero point until a ChartTime setter replaces it.
    /// </summary>
    private int[] _chartTime1 = new int[1];
    private int[] _chartTime2 = new int[1];
    private int[] _chartTime3 = new int[1];
    private int[] _chartTime4 = new int[1];
    private int[] _chartTime5 = new int[1];

    /// <summary>
    /// At construction _defaultShowerTime has not been set, so all five shower times start as null
    /// until DefaultShowerTime is assigned.
    /// </summary>
    public PodsViewModel()
    {
        _showerTime1 = _defaultShowerTime;
        _showerTime2 = _defaultShowerTime;
        _showerTime3 = _defaultShowerTime;
        _showerTime4 = _defaultShowerTime;
        _showerTime5 = _defaultShowerTime;
    }

    public string PodName
    {
        get => _podName;

        // Builds the five default room names from _podLetter, so in an object initializer
        // PodLetter must be assigned before PodName. For example, { PodLetter = 'B', PodName =
        // "Bravo" } gives B1 to B5, while the reverse order gives " 1" to " 5". The name "Other"
        // ignores the letter and uses a fixed set of five names. Only the defaults are set here;
        // the live RoomName properties change when ResetRoomNames runs.
        init
        {
            _podName = value;

            if (_podName != "Other")
            {
                _defaultRoomName1 = $"{_podLetter}1";
                _defaultRoomName2 = $"{_podLetter}2";
                _defaultRoomName3 = $"{_podLetter}3";
                _defaultRoomName4 = $"{_podLetter}4";
                _defaultRoomName5 = $"{_podLetter}5";
            }
            else
            {
                _defaultRoomName1 = "OBS";
                _defaultRoomName2 = "MP1";
                _defaultRoomName3 = "MP2";
                _defaultRoomName4 = "V41";
                _defaultRoomName5 = "HLD";
            }
            OnPropertyChanged(nameof(PodName));
        }
    }

    public char PodLetter
    {
        get => _podLetter;

        init
        {
            _podLetter = value;
            OnPropertyChanged(nameof(PodLetter));
        }
    }

    public string RoomName1
    {
        get => _roomName1;

        // Data is notified too because each chart series takes its label from a room name. The
        // other room name setters and the ChartTime setters follow the same pattern.
        set
        {
            _roomName1 = value;
            OnPropertyChanged(nameof(RoomName1));
            OnPropertyChanged(nameof(Data));
        }
    }

    public string RoomName2
    {
        get => _roomName2;

        set
        {
            _roomName2 = value;
            OnPropertyChanged(nameof(RoomName2));
            OnPropertyChanged(nameof(Data));
        }
    }

    public string RoomName3
    {
        get => _roomName3;

        set
        {
            _roomName3 = value;
            OnPropertyChanged(nameof(RoomName3));
            OnPropertyChanged(nameof(Data));
        }
    }

    public string RoomName4
    {
        get => _roomName4;

        set
        {
            _roomName4 = value;
            OnPropertyChanged(nameof(RoomName4));
            OnPropertyChanged(nameof(Data));
        }
    }

    public string RoomName5
    {
        get => _roomName5;

        set
        {
            _roomName5 = value;
            OnPropertyChanged(nameof(RoomName5));
            OnPropertyChanged(nameof(Data));
        }
    }

    public int? ShowerTime1
    {
        get => _showerTime1;

        // Shower times do not feed Data, so only this property is notified.
        set
        {
            _showerTime1 = value;
            OnPropertyChanged(nameof(ShowerTime1));
        }
    }

    public int? ShowerTime2
    {
        get => _showerTime2;

        set
        {
            _showerTime2 = value;
            OnPropertyChanged(nameof(ShowerTime2));
        }
    }

    public int? ShowerTime3
    {
        get => _showerTime3;

        set
        {
            _showerTime3 = value;
            OnPropertyChanged(nameof(ShowerTime3));
        }
    }

    public int? ShowerTime4
    {
        get => _showerTime4;

        set
        {
            _showerTime4 = value;
            OnPropertyChanged(nameof(ShowerTime4));
        }
    }

    public int? ShowerTime5
    {
        get => _showerTime5;
        set
        {
            _showerTime5 = value;
            OnPropertyChanged(nameof(ShowerTime5));
        }
    }

    public bool IsFiveRooms
    {
        get => _isFiveRooms;

        // Switching between four and five rooms changes how many series Data returns and how many
        // entries GetShowerTimes and GetRoomNames return.
        set
        {
            _isFiveRooms = value;
            OnPropertyChanged(nameof(IsFiveRooms));
            OnPropertyChanged(nameof(Data));
        }
    }

    /// <summary>
    /// This property is write-only. It stores the default and passes it through every ShowerTime
    /// setter, so each of the five raises its own change, even when the pod has only four rooms.
    /// </summary>
    public int? DefaultShowerTime
    {
        set
        {
            _defaultShowerTime = value;
            ShowerTime1 = value;
            ShowerTime2 = value;
            ShowerTime3 = value;
            ShowerTime4 = value;
            ShowerTime5 = value;
            OnPropertyChanged(nameof(DefaultShowerTime));
        }
    }

    /// <summary>
    /// Shows placeholder text until a time is written; the per-room fields below use "N/A" instead.
    /// </summary>
    private string _currentRoomEndTime = "--:--";
    public string CurrentRoomEndTime
    {
        get => _currentRoomEndTime;
        set
        {
            _currentRoomEndTime = value;
            OnPropertyChanged(nameof(CurrentRoomEndTime));
        }
    }

    private string _currentRoomRemainingTime = "--:--";
    public string CurrentRoomRemainingTime
    {
        get => _currentRoomRemainingTime;
        set
        {
            _currentRoomRemainingTime = value;
            OnPropertyChanged(nameof(CurrentRoomRemainingTime));
        }
    }

    private string _currentRoomStartTime = "--:--";
    public string CurrentRoomStartTime
    {
        get => _currentRoomStartTime;
        set
        {
            _currentRoomStartTime = value;
            OnPropertyChanged(nameof(CurrentRoomStartTime));
        }
    }

    private string _currentRoomTotalTime = "--:--";
    public string CurrentRoomTotalTime
    {
        get => _currentRoomTotalTime;
        set
        {
            _currentRoomTotalTime = value;
            OnPropertyChanged(nameof(CurrentRoomTotalTime));
        }
    }

    private string _room1EndTime = "N/A";
    public string Room1EndTime
    {
        get => _room1EndTime;
        set
        {
            _room1EndTime = value;
            OnPropertyChanged(nameof(Room1EndTime));
        }
    }

    private string _room1RemainingTime = "N/A";
    public string Room1RemainingTime
    {
        get => _room1RemainingTime;
        set
        {
            _room1RemainingTime = value;
            OnPropertyChanged(nameof(Room1RemainingTime));
        }
    }

    private string _room1StartTime = "N/A";
    public string Room1StartTime
    {
        get => _room1StartTime;
        set
        {
            _room1StartTime = value;
            OnPropertyChanged(nameof(Room1StartTime));
        }
    }

    private string _room1TotalTime = "N/A";
    public string Room1TotalTime
    {
        get => _room1TotalTime;
        set
        {
            _room1TotalTime = value;
            OnPropertyChanged(nameof(Room1TotalTime));
        }
    }

    private string _room2EndTime = "N/A";
    public string Room2EndTime
    {
        get => _room2EndTime;
        set
        {
            _room2EndTime = value;
            OnPropertyChanged(nameof(Room2EndTime));
        }
    }

    private string _room2RemainingTime = "N/A";
    public string Room2RemainingTime
    {
        get => _room2RemainingTime;
        set
        {
            _room2RemainingTime = value;
            OnPropertyChanged(nameof(Room2RemainingTime));
        }
    }

    private string _room2StartTime = "N/A";
    public string Room2StartTime
    {
        get => _room2StartTime;
        set
        {
            _room2StartTime = value;
            OnPropertyChanged(nameof(Room2StartTime));
        }
    }

    private string _room2TotalTime = "N/A";
    public string Room2TotalTime
    {
        get => _room2TotalTime;
        set
        {
            _room2TotalTime = value;
            OnPropertyChanged(nameof(Room2TotalTime));
        }
    }

    private string _room3EndTime = "N/A";
    public string Room3EndTime
    {
        get => _room3EndTime;
        set
        {
            _room3EndTime = value;
            OnPropertyChanged(nameof(Room3EndTime));
        }
    }

    private string _room3RemainingTime = "N/A";
    public string Room3RemainingTime
    {
        get => _room3RemainingTime;
        set
        {
            _room3RemainingTime = value;
            OnPropertyChanged(nameof(Room3RemainingTime));
        }
    }

    private string _room3StartTime = "N/A";
    public string Room3StartTime
    {
        get => _room3StartTime;
        set
        {
            _room3StartTime = value;
            OnPropertyChanged(nameof(Room3StartTime));
        }
    }

    private string _room3TotalTime = "N/A";
    public string Room3TotalTime
    {
        get => _room3TotalTime;
        set
        {
            _room3TotalTime = value;
            OnPropertyChanged(nameof(Room3TotalTime));
        }
    }

    private string _room4EndTime = "N/A";
    public string Room4EndTime
    {
        get => _room4EndTime;
        set
        {
            _room4EndTime = value;
            OnPropertyChanged(nameof(Room4EndTime));
        }
    }

    private string _room4RemainingTime = "N/A";
    public string Room4RemainingTime
    {
        get => _room4RemainingTime;
        set
        {
            _room4RemainingTime = value;
            OnPropertyChanged(nameof(Room4RemainingTime));
        }
    }

    private string _room4StartTime = "N/A";
    public string Room4StartTime
    {
        get => _room4StartTime;
        set
        {
            _room4StartTime = value;
            OnPropertyChanged(nameof(Room4StartTime));
        }
    }

    private string _room4TotalTime = "N/A";
    public string Room4TotalTime
    {
        get => _room4TotalTime;
        set
        {
            _room4TotalTime = value;
            OnPropertyChanged(nameof(Room4TotalTime));
        }
    }

    private string _room5EndTime = "N/A";
    public string Room5EndTime
    {
        get => _room5EndTime;
        set
        {
            _room5EndTime = value;
            OnPropertyChanged(nameof(Room5EndTime));
        }
    }

    private string _room5RemainingTime = "N/A";
    public string Room5RemainingTime
    {
        get => _room5RemainingTime;
        set
        {
            _room5RemainingTime = value;
            OnPropertyChanged(nameof(Room5RemainingTime));
        }
    }

    private string _room5StartTime = "N/A";
    public string Room5StartTime
    {
        get => _room5StartTime;
        set
        {
            _room5StartTime = value;
            OnPropertyChanged(nameof(Room5StartTime));
        }
    }

    private string _room5TotalTime = "N/A";
    public string Room5TotalTime
    {
        get => _room5TotalTime;
        set
        {
            _room5TotalTime = value;
            OnPropertyChanged(nameof(Room5TotalTime));
        }
    }

    /// <summary>
    /// Setting this also affects IsPodResettable.
    /// </summary>
    public bool IsPodConfigured
    {
        get => _isPodConfigured;
        set
        {
            _isPodConfigured = value;
            OnPropertyChanged(nameof(IsPodConfigured));
        }
    }

    public int[] ChartTime1
    {
        get => _chartTime1;
        set
        {
            _chartTime1 = value;
            OnPropertyChanged(nameof(ChartTime1));
            OnPropertyChanged(nameof(Data));
        }
    }

    public int[] ChartTime2
    {
        get => _chartTime2;
        set
        {
            _chartTime2 = value;
            OnPropertyChanged(nameof(ChartTime2));
            OnPropertyChanged(nameof(Data));
        }
    }

    public int[] ChartTime3
    {
        get => _chartTime3;
        set
        {
            _chartTime3 = value;
            OnPropertyChanged(nameof(ChartTime3));
            OnPropertyChanged(nameof(Data));
        }
    }

    public int[] ChartTime4
    {
        get => _chartTime4;
        set
        {
            _chartTime4 = value;
            OnPropertyChanged(nameof(ChartTime4));
            OnPropertyChanged(nameof(Data));
        }
    }
    public int[] ChartTime5
    {
        get => _chartTime5;
        set
        {
            _chartTime5 = value;
            OnPropertyChanged(nameof(ChartTime5));
            OnPropertyChanged(nameof(Data));
        }
    }

    /// <summary>
    /// Builds new ChartData objects on every read, but their Values are the same arrays held in
    /// ChartTime1 to ChartTime5. The ?? fallbacks apply only to null names, so the initial empty
    /// strings become empty labels. Colours are hex strings that ChartData.Fill parses.
    /// </summary>
    public ChartData[] Data
    {
        get
        {
            if (!IsFiveRooms)
            {
                return new ChartData[]
                {
                    new(RoomName1 ?? "1", ChartTime1, "#ff0000"),
                    new(RoomName2 ?? "2", ChartTime2, "#fcca03"),
                    new(RoomName3 ?? "3", ChartTime3, "#004687"),
                    new(RoomName4 ?? "4", ChartTime4, "#440087"),
                };
            }
            else
            {
                return new ChartData[]
                {
                    new(RoomName1 ?? "1", ChartTime1, "#ff0000"),
                    new(RoomName2 ?? "2", ChartTime2, "#fcca03"),
                    new(RoomName3 ?? "3", ChartTime3, "#004687"),
                    new(RoomName4 ?? "4", ChartTime4, "#440087"),
                    new(RoomName5 ?? "5", ChartTime5, "#87006a"),
                };
            }
        }
    }
    public string? ShowerOrderHistory { get; set; }
    /// <summary>
    /// True when the pod is set up from saved data (a restored session) rather than by tapping its
    /// rooms; such a pod hides its shower order history and does not start as done.
    /// </summary>
    public bool IsPresetConfiguration { get; set; }
    /// <summary>
    /// Computed on each read from the checked flags and IsPodConfigured. The checked-flag setters
    /// notify only their own names, so a listener has to re-read these values itself.
    /// </summary>
    public bool IsPodResettable => IsAnyRoomChecked || IsPodConfigured;
    /// <summary>
    /// Includes the fifth room's flag even when IsFiveRooms is false.
    /// </summary>
    public bool IsAnyRoomChecked => IsRoom1Checked || IsRoom2Checked || IsRoom3Checked || IsRoom4Checked || IsRoom5Checked;
    public bool? ShowRoomsInOrderOfShower { get; set; }= true;

    private bool _isRoom1Checked = false;
    public bool IsRoom1Checked
    {
        get => _isRoom1Checked;
        set
        {
            _isRoom1Checked = value;
            OnPropertyChanged(nameof(IsRoom1Checked));
        }
    }

    private bool _isRoom2Checked = false;
    public bool IsRoom2Checked
    {
        get => _isRoom2Checked;
        set
        {
            _isRoom2Checked = value;
            OnPropertyChanged(nameof(IsRoom2Checked));
        }
    }

    private bool _isRoom3Checked = false;
    public bool IsRoom3Checked
    {
        get => _isRoom3Checked;
        set
        {
            _isRoom3Checked = value;
            OnPropertyChanged(nameof(IsRoom3Checked));
        }
    }

    private bool _isRoom4Checked = false;
    public bool IsRoom4Checked
    {
        get => _isRoom4Checked;
        set
        {
            _isRoom4Checked = value;
            OnPropertyChanged(nameof(IsRoom4Checked));
        }
    }

    private bool _isRoom5Checked = false;
    public bool IsRoom5Checked
    {
        get => _isRoom5Checked;
        set
        {
            _isRoom5Checked = value;
            OnPropertyChanged(nameof(IsRoom5Checked));
        }
    }

    private string _statusText = "Idle";

    public string StatusText
    {
        get => _statusText;
        set { _statusText = value; OnPropertyChanged(nameof(StatusText)); }
    }

    /// <summary>
    /// Starts as null, which is a separate state from false.
    /// </summary>
    private bool? _isShowerTimerRunning;
    public bool? IsShowerTimerRunning
    {
        get => _isShowerTimerRunning;
        set
        {
            _isShowerTimerRunning = value;
            OnPropertyChanged(nameof(IsShowerTimerRunning));
        }
    }

    /// <summary>
    /// Set from the user's "show pod stats when done" setting.
    /// </summary>
    private bool? _isPodStatsEnabled = true;
    /// <summary>
    /// Unlike most properties here, this setter raises no change notification.
    /// </summary>
    public bool? ShowPodStatsWhenFinished
    {
        get => _isPodStatsEnabled;
        set => _isPodStatsEnabled = value;
    }

    /// <summary>
    /// Set from the user's "pod audio notifications" setting; read by the pod before each alert.
    /// </summary>
    public bool? AudioNotificationsEnabled { get => _isAudioNotificationsEnabled; set => _isAudioNotificationsEnabled = value; }

    private bool? _isAudioNotificationsEnabled = true;
    /// <summary>
    /// FlashCount defaults to 3, FlashInterval to 0.25 seconds and FlashOpacity to 1.0. These plain
    /// auto-properties raise no change notification.
    /// </summary>
    public bool? FlashEnabled { get; set; } = true;
    public TimeSpan? FlashInterval { get; set; } = TimeSpan.FromSeconds(0.25);
    public int? FlashCount { get; set; } = 3;
    public double? FlashOpacity { get; set; } = 1.0;

    /// <summary>
    /// Returns a new array whose indexes match those of GetRoomNames, with index 0 for room 1. It
    /// has four entries unless IsFiveRooms is set, and an entry is null where no time has been set.
    /// </summary>
    public int?[] GetShowerTimes()
    {
        if (IsFiveRooms)
        {
            return new[] { ShowerTime1, ShowerTime2, ShowerTime3, ShowerTime4, ShowerTime5 };
        }

        return new[] { ShowerTime1, ShowerTime2, ShowerTime3, ShowerTime4 };
    }

    public string?[] GetRoomNames()
    {
        if (IsFiveRooms)
        {
            return new[] { RoomName1, RoomName2, RoomName3, RoomName4, RoomName5 };
        }

        return new[] { RoomName1, RoomName2, RoomName3, RoomName4 };
    }

    /// <summary>
    /// Restores the value last given to DefaultShowerTime, or null if none was given, for all five
    /// rooms regardless of IsFiveRooms.
    /// </summary>
    public void ResetShowerTimes()
    {
        ShowerTime1 = _defaultShowerTime;
        ShowerTime2 = _defaultShowerTime;
        ShowerTime3 = _defaultShowerTime;
        ShowerTime4 = _defaultShowerTime;
        ShowerTime5 = _defaultShowerTime;
    }

    /// <summary>
    /// Copies the defaults built in PodName's init accessor into the live names, which raises Data
    /// changes. The ! operator only silences nullable warnings, so if PodName was never initialized
    /// the names become null and Data shows them as "1" to "5".
    /// </summary>
    public void ResetRoomNames()
    {
        RoomName1 = _defaultRoomName1!;
        RoomName2 = _defaultRoomName2!;
        RoomName3 = _defaultRoomName3!;
        RoomName4 = _defaultRoomName4!;
        RoomName5 = _defaultRoomName5!;
    }
}

/// <summary>
/// Holds one chart series: a label, its data points and a hex colour.
/// </summary>
public class ChartData
{
    /// <summary>
    /// Values keeps the array that is passed in rather than a copy, so later writes to that array
    /// appear in the series.
    /// </summary>
    public ChartData(string name, int[] points, string color)
    {
        Name = name;
        Values = points;
        Color = color;
    }

    public string Name { get; set; }
    public int[] Values { get; set; }
    public string Color { get; set; }
    /// <summary>
    /// Parses Color into a new paint on every read. SKColor.Parse accepts hex forms such as
    /// "#ff0000" and throws on text it cannot parse.
    /// </summary>
    public LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint Fill => new(SkiaSharp.SKColor.Parse(Color));
}
