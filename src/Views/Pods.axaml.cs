/*
 * Code-behind for one pod panel, where the user picks rooms, saves the pod and runs a shower timer
 * over the chosen rooms. Each room toggle recounts the checked rooms, enables save and reset,
 * stamps the tapped button with its place in the selection order, and updates the main window's
 * count of configured pods. Once the control has loaded, the layout is adjusted from the bound
 * PodsViewModel. ResetPod returns every room, button, counter and chart time array to the
 * unconfigured state and then saves the session through the main window. Reset errors raised
 * through the buttons are caught and written to the console.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ShowerManager3.ViewModels;

namespace ShowerManager3.Views;

public partial class Pods : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Set only under a classic desktop lifetime and null otherwise, which is why the session save
    /// at the end of ResetPod uses a null-conditional call.
    /// </summary>
    private readonly MainWindow _mainWindow;
    /// <summary>
    /// Starts true so that an untouched pod counts as done; ApplyPodDoneStateForSavedState and
    /// ResetPod set it to false.
    /// </summary>
    public bool _isPodDone = true;
    private bool? _isShowerTimerActive = false;
    public bool IsPodConfigured;

    public bool IsPodSaved;

    public bool PodHidden;

    public DispatcherTimer ShowerTimer;
    public DateTime ShowerTimerStartTime;
    public bool _blinkFirstWarning;
    private bool _blinkOn;
    private bool _blinkProgressCircle;
    public bool _blinkSecondWarning;
    public bool _blinkThirdWarning;

    public int _currentRoom;
    public int _currentRoomPos;

    public int _currentRoomShowerTime;
    private DateTime _endTime;

    public bool _firstWarningGiven;
    private bool[] _hasShowered;

    private bool _isAtLeastOneRoomSelected;

    private Rect[] _originalRoomBounds = [];

    private string[] _roomNames;
    public bool _secondWarningGiven;
    private int _showerCount;
    private int _showerTime = 900;

    public bool _showerDone;

    public int[] _showerOrder;
    private int?[] _showerTimes;
    private DateTime _startTime;
    public bool _thirdWarningGiven;
    private DispatcherTimer _warningBlinkTimer;

    public PodsViewModel vm;

    public Pods()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;

        // Both main-window references come from the desktop lifetime's main window; under any
        // other lifetime they stay null.
        if (Application.Current!.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            MainWindowDataContext = desktop.MainWindow.DataContext as MainWindowViewModel;
            _mainWindow = desktop.MainWindow as MainWindow;
        }
        
        if (Design.IsDesignMode)
            Background = Brushes.Black;

        // The pane length is read from the laid-out background, so this waits for Loaded.
        Loaded += (_, _) => ApplyViewModelDrivenLayout();
    }

    public MainWindow HostWindow { get; init; }
    private MainWindowViewModel MainWindowDataContext { get; }

    /// <summary>
    /// The setter returns early on an unchanged value, so PodsConfiguredCount moves by exactly one
    /// per transition: false to true adds one, true to false subtracts one, and repeating the same
    /// value leaves it alone.
    /// </summary>
    public bool IsAtLeastOneRoomSelected
    {
        get => _isAtLeastOneRoomSelected;
        private set
        {
            if (_isAtLeastOneRoomSelected == value)
                return;
            _isAtLeastOneRoomSelected = value;
            MainWindowDataContext.PodsConfiguredCount =
                _isAtLeastOneRoomSelected ? MainWindowDataContext.PodsConfiguredCount + 1 : MainWindowDataContext.PodsConfiguredCount - 1;
            OnPropertyChanged();
        }
    }

    // Set by SetShowerTimerRunning, which raises the change.
    public bool? IsShowerTimerActive => _isShowerTimerActive;

    /// <summary>
    /// Null when no view model is attached, so callers test "is true" and treat null like false.
    /// </summary>
    private bool? ShowRoomsInOrderOfShower => vm?.ShowRoomsInOrderOfShower;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so the bare call in
    /// IsAtLeastOneRoomSelected raises a change for that property.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    ///     An untouched pod counts as done; one set up from a saved configuration is not done until it
    ///     is marked done again (stopped on its last room with the pod stats shown). Called by the
    ///     session restore once the pod is set up.
    /// </summary>
    internal void ApplyPodDoneStateForSavedState()
    {
        if (vm is not { IsPresetConfiguration: true }) return;
        _isPodDone = false;
        // A restored pod hides its shower order history until it is reset.
        ShowerOrderHistoryBtn.IsVisible = false;
    }

    /// <summary>
    /// Without a view model nothing is changed.
    /// </summary>
    private void ApplyViewModelDrivenLayout()
    {
        if (vm == null)
            return;

        InfoSplitView.OpenPaneLength = InfoSplitViewBg.Bounds.Height;
        // The chart shares this pod's view model as its DataContext.
        ChartControl.Content = new ChartTest { DataContext = vm };

        if (vm.IsFiveRooms)
        {
            // For five rooms the settings grid is rebuilt with seven equal star rows, and both
            // save and reset move to index 6, the last row.
            SettingsGrid.RowDefinitions.Clear();
            for (var i = 0; i < 7; i++)
                SettingsGrid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));

            Grid.SetRow(SettingsSaveBtn, 6);
            Grid.SetRow(SettingsResetBtn, 6);
        }
    }


    /// <summary>
    ///     Handles the toggle button click event to track the number of selected rooms.
    /// </summary>
    public void RoomToggleBtn(object sender, RoutedEventArgs e)
    {
        // Any toggle enables the main window's start button, even one that leaves no room checked.
        if (MainWindowDataContext is { } mw) mw.IsStartBtnEnabled = true;

        // The count is rebuilt from the visual tree on every toggle instead of being kept as a
        // running total; only grids whose first child is a checked ToggleButton count.
        var checkedCount = 0;

        // Recount checked rooms
        foreach (var child in RoomGridContainer.Children)
            if (child is Grid grid)
                if (grid.Children[0] is ToggleButton { IsChecked: true })
                    checkedCount++;

        // Save state
        IsPodConfigured = checkedCount > 0;
        PodSaveBtn.IsEnabled = IsPodConfigured;
        PodResetBtn.IsEnabled = IsPodConfigured;

        IsAtLeastOneRoomSelected = IsPodConfigured;
        
        // With no room checked, the pod is reset without awaiting, and TryResetPodAsync catches
        // any error.
        if (!IsPodConfigured)
            _ = TryResetPodAsync(fromSave: false);

        // Handle just this tapped button
        if (sender is not ToggleButton tb) return;

        // Only the toggle that brings the checked count to one gets IsFirst. Example: tapping room
        // A gives count 1, IsFirst and Tag 0; tapping room C next gives count 2 and Tag 1.
        if (checkedCount == 1)
            tb.Classes.Add("IsFirst");

        // The tag records selection order from _showerCount, which ResetPod sets back to 0.
        tb.Tag = _showerCount++;
        // Turning off hit testing stops a selected room from being unchecked or re-tagged until
        // ResetPod turns it back on.
        tb.IsHitTestVisible = false;
    }

    /// <summary>
    /// An exception leaving an async void handler has no caller to reach, so it is caught and
    /// printed here.
    /// </summary>
    private async void PodSaveBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            await SetPodAsConfigured();
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
    }

    /// <summary>
    ///     ResetPod with the reset button's error handling, for callers that do not await it. ResetPod
    ///     saves the cleared state itself, whether or not the reset comes from a save.
    /// </summary>
    private async Task TryResetPodAsync(bool fromSave)
    {
        try
        {
            await ResetPod();
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
    }

    private async void PodResetBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            await ResetPod();
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
    }


    /// <summary>
    /// Leaves the progress arc at zero sweep with no style classes.
    /// </summary>
    private void ResetProgressCircle()
    {
        ProgressCircleForeground.Classes.Remove("Done");
        ProgressCircleForeground.SweepAngle = 0;
        ProgressCircleForeground.Classes.Clear();
    }

    /// <summary>
    /// Does nothing for an unconfigured pod or for a null or empty shower order. When ordering by
    /// shower is on, RearrangeRooms is called once for each entry in _showerOrder; otherwise the
    /// visual order is reset.
    /// </summary>
    public async Task ToggleShowRoomsInOrderOfShower()
    {
        if (!IsPodConfigured)
            return;

        if (_showerOrder == null)
            return;

        if (_showerOrder.Length == 0)
            return;

        if (ShowRoomsInOrderOfShower is true)
        {
            for (var i = 0; i < _showerOrder.Length; i++)
                RearrangeRooms();
        }
        else
        {
            await ResetRoomsVisualOrder();
        }
    }

    // reset pod to default state
    public async Task ResetPod()
    {
        // The visual order is reset first, while _showerOrder still holds the order, because the
        // field is cleared a few steps later.
        if (ShowRoomsInOrderOfShower is true)
        {
            await ResetRoomsVisualOrder();
        }

        PodSettingsBtn?.Flyout?.Hide();
        // The timer is stopped before any of the pod's flags or buttons are reset.
        StopTimer();

        _showerOrder = null;
        IsPodConfigured = false;
        RestartTimerBtn.IsVisible = false;
        StartTimerBtn.IsVisible = true;
        NextRoomBtn.IsEnabled = false;
        PreviousRoomBtn.IsEnabled = false;
        StartTimerBtn.IsEnabled = false;
        StopTimerBtn.IsEnabled = false;
        IsPodSaved = false;

        // Check visibility before resetting flags
        var visible = DataContext is PodsViewModel { ShowerOrderHistory: not null and not "" };
        ShowerOrderHistoryBtn.IsVisible = visible;

        // With five rooms every child of RoomGridContainer is visited; otherwise the last child is
        // skipped. A room's state is cleared only when its grid holds the ToggleButton at index 0,
        // and its flyout items only when a grid sits at index 2.
        for (var i = 0; i < (vm.IsFiveRooms ? RoomGridContainer.Children.Count : RoomGridContainer.Children.Count - 1); i++)
            if (RoomGridContainer.Children[i] is Grid roomGrid)
                if (roomGrid.Children[0] is ToggleButton toggleBtn)
                {
                    roomGrid.Classes.Remove("Active");
                    roomGrid.Classes.Remove("Showering");
                    roomGrid.Classes.Remove("Inactive");
                    roomGrid.Classes.Remove("Showered");
                    roomGrid.ClearValue(Visual.OpacityProperty);

                    // Remove classes in main toggle button
                    toggleBtn.Classes.Remove("IsFirst");
                    toggleBtn.Tag = null;
                    toggleBtn.IsHitTestVisible = true;
                    toggleBtn.IsChecked = false;
                    toggleBtn.IsEnabled = true;
                    toggleBtn.ClearValue(Visual.OpacityProperty);

                    // Remove classes in flyout grid
                    if (roomGrid.Children[2] is Grid toggleBtnFlyoutGrid)
                        foreach (var flyoutItem in toggleBtnFlyoutGrid.Children)
                        {
                            flyoutItem.Classes.Remove("Active");
                        }
                }

        ResetAllTimeBindings();
        ResetPercentageText();
        ResetWarningVariables();
        ClearShoweringClasses();
        ResetWarningIcons();
        ResetProgressCircle();

        // The counter and the order arrays start over, so the next tapped room gets Tag 0 again;
        // the view model's copy of the order is cleared as well.
        _showerCount = 0;
        _showerOrder = [];
        _hasShowered = [];

        if (vm is not null) vm._showerOrder = [];

        PodSaveBtn.IsEnabled = false;
        PodResetBtn.IsEnabled = false;

        vm!.IsPodConfigured = false;
        // Each chart time array becomes a one-element array holding 0.
        vm.ChartTime1 = new int[1];
        vm.ChartTime2 = new int[1];
        vm.ChartTime3 = new int[1];
        vm.ChartTime4 = new int[1];
        vm.ChartTime5 = new int[1];

        // Going through the property subtracts one from PodsConfiguredCount only if the pod was
        // still counted as selected.
        IsAtLeastOneRoomSelected = false;
        _isPodDone = false;

        // The cleared state is saved even when the reset came from unchecking the last room.
        _mainWindow?.SaveSessionData();
    }
}
