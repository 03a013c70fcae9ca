/*
 * Exercises the settings box, profiles, weekly schedule and the window's title-bar controls by
 * driving the window's controls headlessly, then checks what JsonSettingsService stored in
 * settings.json under AppHarness.ConfigFolder by loading a fresh service. Tests that cross a
 * restart close the window with AppHarness.CloseAndWait and reopen it with AppHarness.Restart, so
 * saved state is read back the way the window reads it when it starts. Settings are compared as
 * JSON through the source-generated AppSettingsJsonContext, so every serialized field is checked
 * at once. The last group leaves the UI alone and calls the service directly on hand-written
 * settings files.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using ShowerManager3.Services;
using ShowerManager3.Themes;
using ShowerManager3.ViewModels;
using ShowerManager3.Views;
using Xunit;

namespace ShowerManager3.Tests;

/// <summary>
/// The settings box, profiles, the weekly schedule and the window's own controls, through the
/// window's handlers and the real JsonSettingsService in the test's own settings folder; then the
/// store's rules on the service alone.
/// </summary>
public class SettingsAndProfilesTests
{
    private static string SettingsFile => Path.Combine(AppHarness.ConfigFolder, "settings.json");

    private static MainWindowViewModel Vm(MainWindow window) => (MainWindowViewModel)window.DataContext!;

    /// <summary>
    /// Unlike the pod tests' Click, this raises the event without pumping; callers wait or pump
    /// where the handler's effects take time.
    /// </summary>
    private static void Click(Control control) =>
        control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

    /// <summary>A button of a title-bar menu, found by its text.</summary>
    private static Button MenuButton(Button menu, string text) =>
        ((Panel)((Flyout)menu.Flyout!).Content!).Children.OfType<Button>().First(b => b.Content as string == text);

    /// <summary>Opens the title-bar or bottom-row flyout that holds the control.</summary>
    private static Flyout OpenFlyoutHolding(MainWindow window, Control control)
    {
        // The first button in the window whose flyout content contains the control; showing the
        // flyout puts that content on screen before the test uses it.
        var button = window.GetLogicalDescendants().OfType<Button>().First(b =>
            (b.Flyout as Flyout)?.Content is Control c && c.GetLogicalDescendants().Contains(control));
        var flyout = (Flyout)button.Flyout!;
        flyout.ShowAt(button);
        AppHarness.Pump(50);
        return flyout;
    }

    private static T InSettingsBox<T>(MainWindow window, string content) where T : ContentControl =>
        window.SettingsBox.GetLogicalDescendants().OfType<T>().First(c => c.Content as string == content);

    private static void Toggle(MainWindow window, string content)
    {
        // Only IsChecked is flipped, with no Click raised; the settings are expected to follow the
        // property change alone.
        var toggle = InSettingsBox<ToggleSwitch>(window, content);
        toggle.IsChecked = !toggle.IsChecked;
    }

    private static void Answer(MainWindow window, bool yes)
    {
        // The confirm dialog opens as a window owned by the main window, so the test waits for it
        // to appear, answers, and waits for it to close.
        var dialog = AppHarness.WaitFor(() => window.OwnedWindows.OfType<ConfirmDialog>().FirstOrDefault());
        Click(yes ? dialog.YesButton : dialog.NoButton);
        AppHarness.WaitUntil(() => !window.OwnedWindows.Contains(dialog));
        AppHarness.Pump(50);
    }

    private static async Task<JsonSettingsService> LoadStoreAsync()
    {
        // A new service reads the file from disk, so what it returns is what was saved, not what
        // the window holds in memory.
        var service = new JsonSettingsService();
        await service.LoadAsync();
        return service;
    }

    private static string Json(UserSettings settings) =>
        JsonSerializer.Serialize(settings, AppSettingsJsonContext.Default.UserSettings);

    private static SettingsProfile Profile(MainWindowViewModel vm, string name) => vm.Profiles.Single(p => p.Name == name);

    [AvaloniaFact]
    public void SettingsBox_ChangedSettings_AreKeptAcrossCloseAndStart()
    {
        var window = AppHarness.StartMainWindow();
        Click(MenuButton(window.SettingsBtn, "Settings"));
        Assert.True(Vm(window).SettingsBoxOpened);

        // Every switch is flipped from its starting value, so the saved settings differ from
        // defaults in each of them.
        foreach (var toggle in new[] { "Always on top", "Hide unconfigured pods", "Show rooms in order of shower",
                     "Pod flash", "Pod audio notifications", "Show pod stats when done", "Play startup sound",
                     "Show volume threshold warning", "Remember volume", "Show welcome box" })
            Toggle(window, toggle);
        // The first NumericUpDown in the box is the default shower time, which is pushed to every
        // pod's ShowerTime1.
        var showerTime = window.SettingsBox.GetLogicalDescendants().OfType<NumericUpDown>().First();
        showerTime.Value = 20;
        // A cleared box leaves the pods' time as it was.
        showerTime.Value = null;
        Assert.All(AppHarness.PodsOf(window), p => Assert.Equal(20, p.vm.ShowerTime1));
        // The opacity items read "0.3" as 30 % under a decimal-comma culture too.
        var culture = CultureInfo.CurrentCulture;
        // Under de-DE the decimal separator is a comma, so a culture-bound parse of "0.3" would
        // not give 0.3; the old culture is put back in finally so later code is unaffected.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // The "30%" item sits in a MenuFlyout on one of the settings box's buttons, found by
            // its header.
            Click(window.SettingsBox.GetLogicalDescendants().OfType<Button>().Select(b => b.Flyout).OfType<MenuFlyout>()
                .SelectMany(f => f.Items.OfType<MenuItem>()).First(i => i.Header as string == "30%"));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
        Assert.All(AppHarness.PodsOf(window), p => Assert.Equal(0.3, p.vm.FlashOpacity));
        Vm(window).PodFlashInterval = TimeSpan.FromMilliseconds(750);
        Vm(window).PodFlashCount = 5;
        Vm(window).PodFlashOpacity = 0.8;
        Vm(window).HideOtherPod = 1;
        // The "Always on top" switch is applied to the window at once.
        Assert.True(window.Topmost);

        AppHarness.CloseAndWait(window);
        // Taken after the window has closed: the settings the restarted window must load.
        var expected = Json(Vm(window).Settings);
        var restarted = AppHarness.Restart();

        Assert.Equal(expected, Json(Vm(restarted).Settings));
        Assert.Equal(20, Vm(restarted).DefaultShowerTime);
        Assert.True(restarted.Topmost);
        // "Show welcome box" was flipped off, so the new window does not open it.
        Assert.False(Vm(restarted).WelcomeBoxOpened);
    }

    [AvaloniaFact]
    public async Task ResetSettings_PutsDefaultsBackOnlyAfterYes()
    {
        var window = AppHarness.StartMainWindow();
        var vm = Vm(window);
        vm.AlwaysOnTop = true;
        vm.DefaultShowerTime = 25;
        vm.PodFlashCount = 1;
        vm.IsProfileSchedulingEnabled = true;

        Click(window.SettingsResetBtn);
        // No leaves everything as it was.
        Answer(window, yes: false);
        Assert.True(vm.AlwaysOnTop);

        Click(window.SettingsResetBtn);
        Answer(window, yes: true);
        // Yes returns every field to a new UserSettings, as the JSON comparison shows, and the
        // window drops Topmost.
        Assert.Equal(Json(new UserSettings()), Json(vm.Settings));
        Assert.Equal(15, vm.DefaultShowerTime);
        Assert.Equal(3, vm.PodFlashCount);
        Assert.False(window.Topmost);

        var stored = await LoadStoreAsync();
        Assert.Equal(Json(new UserSettings()), Json(stored.Current));
        // Reset also turns off weekday scheduling, held in the store's shared part rather than in
        // a profile, and both are saved to disk.
        Assert.False(stored.Shared.Scheduling.IsEnabled);
    }

    [AvaloniaFact]
    public async Task ProfilesTab_CreateDuplicateRenameSelectDeleteReset()
    {
        var window = AppHarness.StartMainWindow();
        var vm = Vm(window);
        string Theme() => ThemeCatalog.GetName(Application.Current!.RequestedThemeVariant);
        Click(MenuButton(window.SettingsBtn, "Profiles"));
        // Tab index 2 is the Profiles tab.
        Assert.Equal(2, window.SettingsTabControl.SelectedIndex);
        vm.RememberLastPosition = true;

        window.ProfileNameTextBox.Text = "Weekend";
        // A new profile becomes the current one at once.
        Click(window.CreateProfileBtn);
        AppHarness.WaitUntil(() => vm.CurrentProfileName == "Weekend");
        vm.AlwaysOnTop = true;

        // Duplicating adds " Copy" to the name, selects the copy and carries over its settings,
        // such as AlwaysOnTop.
        Click(window.DuplicateProfileBtn);
        AppHarness.WaitUntil(() => vm.CurrentProfileName == "Weekend Copy");
        Assert.True(vm.AlwaysOnTop);
        window.ProfileNameTextBox.Text = "Sunday";
        Click(window.RenameProfileBtn);
        AppHarness.WaitUntil(() => vm.CurrentProfileName == "Sunday");
        vm.DefaultTheme = "Cherry Vanilla";
        Toggle(window, "Pod flash");

        // Selecting applies the profile's settings at once, and the box shows them.
        window.SelectedProfileComboBox.SelectedItem = Profile(vm, "Default");
        // Default never had AlwaysOnTop or the new theme set, so selecting it drops both.
        AppHarness.WaitUntil(() => !window.Topmost && Theme() == "Main");
        Assert.True(InSettingsBox<ToggleSwitch>(window, "Pod flash").IsChecked);
        // No size saved yet for the profile: the window keeps its own.
        Assert.Equal((1200d, 800d), (window.Width, window.Height));
        window.SelectedProfileComboBox.SelectedItem = Profile(vm, "Sunday");
        AppHarness.WaitUntil(() => window.Topmost && Theme() == "Cherry Vanilla");
        Assert.False(InSettingsBox<ToggleSwitch>(window, "Pod flash").IsChecked);

        // Deleting the selected profile selects Default and applies it.
        Click(window.DeleteProfileBtn);
        Answer(window, yes: true);
        AppHarness.WaitUntil(() => vm.CurrentProfileName == "Default" && !window.Topmost && Theme() == "Main");
        // Default is selected now; deleting it is confirmed but it stays in the list.
        Click(window.DeleteProfileBtn);
        Answer(window, yes: true);
        Assert.Equal(["Default", "Weekend"], vm.Profiles.Select(p => p.Name));

        window.SelectedProfileComboBox.SelectedItem = Profile(vm, "Weekend");
        AppHarness.WaitUntil(() => window.Topmost);
        // Resetting the selected profile returns its settings to defaults, turning off
        // AlwaysOnTop.
        Click(window.ResetProfileBtn);
        Answer(window, yes: true);
        Assert.False(window.Topmost);

        var stored = await LoadStoreAsync();
        Assert.Equal(["Default", "Weekend"], stored.Profiles.Select(p => p.Name));
        // The store keeps Weekend as the current profile, saved with default settings.
        Assert.Equal("Weekend", stored.CurrentProfile.Name);
        Assert.Equal(Json(new UserSettings()), Json(stored.Current));
    }

    [AvaloniaFact]
    public void QuickProfileEditor_CreatesRenamesAndSelects()
    {
        var window = AppHarness.StartMainWindow();
        var vm = Vm(window);
        var flyout = OpenFlyoutHolding(window, window.QuickProfileName);
        Button QuickButton(string parameter) =>
            ((Panel)flyout.Content!).GetLogicalDescendants().OfType<Button>().First(b => b.CommandParameter as string == parameter);

        // The "create" button puts the quick editor into create mode; QuickCreateProfileBtn then
        // applies whichever mode is on.
        Click(QuickButton("create"));
        Assert.True(vm.IsQuickProfileEnabled);
        window.QuickProfileName.Text = "Night";
        Click(window.QuickCreateProfileBtn);
        AppHarness.WaitUntil(() => vm.CurrentProfileName == "Night");

        Click(QuickButton("rename"));
        // Rename mode fills the box with the current profile's name.
        Assert.Equal("Night", window.QuickProfileName.Text);
        window.QuickProfileName.Text = "Late";
        Click(window.QuickCreateProfileBtn);
        AppHarness.WaitUntil(() => vm.CurrentProfileName == "Late");

        // The quick flyout has one ComboBox, and selecting in it switches the current profile like
        // the settings box's combo.
        var quickCombo = ((Panel)flyout.Content!).GetLogicalDescendants().OfType<ComboBox>().Single();
        quickCombo.SelectedItem = Profile(vm, "Default");
        AppHarness.WaitUntil(() => vm.CurrentProfileName == "Default");
        Assert.Equal(["Default", "Late"], vm.Profiles.Select(p => p.Name));
    }

    [AvaloniaFact]
    public void Schedule_SelectsTodaysProfileAtStart_AndNoneClearsTheDay()
    {
        var window = AppHarness.StartMainWindow();
        var vm = Vm(window);
        window.ProfileNameTextBox.Text = "Weekend";
        Click(window.CreateProfileBtn);
        AppHarness.WaitUntil(() => vm.CurrentProfileName == "Weekend");
        vm.AlwaysOnTop = true;
        window.SelectedProfileComboBox.SelectedItem = Profile(vm, "Default");
        AppHarness.WaitUntil(() => vm.CurrentProfileName == "Default");

        Click(MenuButton(window.SettingsBtn, "Schedule"));
        // Tab index 3 is the Schedule tab.
        Assert.Equal(3, window.SettingsTabControl.SelectedIndex);
        InSettingsBox<ToggleSwitch>(window, "Select a profile by weekday").IsChecked = true;
        var today = DateTime.Now.DayOfWeek;
        // Each day's combo is named after its DayOfWeek, e.g. MondayProfileComboBox.
        window.FindControl<ComboBox>(today + "ProfileComboBox")!.SelectedItem = Profile(vm, "Weekend");
        AppHarness.CloseAndWait(window);

        window = AppHarness.Restart();
        vm = Vm(window);
        // At start the window selects today's scheduled profile and applies it, so Topmost comes
        // back on.
        Assert.Equal("Weekend", vm.CurrentProfileName);
        Assert.True(window.Topmost);

        var dayBox = window.FindControl<ComboBox>(today + "ProfileComboBox")!;
        // The "None" button for today is the one in the same grid row as today's combo.
        var none = window.SettingsBox.GetLogicalDescendants().OfType<Button>()
            .First(b => b.Content as string == "None" && Grid.GetRow(b) == Grid.GetRow(dayBox));
        // Running the command clears both the combo and the stored day entry, and the restart
        // shows the cleared day is saved.
        none.Command!.Execute(none.CommandParameter);
        Assert.Null(dayBox.SelectedItem);
        Assert.Null(vm._settings.Shared.Scheduling.GetProfileIdForDay(today));
        AppHarness.CloseAndWait(window);

        window = AppHarness.Restart();
        Assert.Null(Vm(window)._settings.Shared.Scheduling.GetProfileIdForDay(today));
    }

    [AvaloniaFact]
    public void TitleBarMenu_MaximizeRestoreSwapIconAndLabel_ResizeTogglesBorder_Minimize()
    {
        var window = AppHarness.StartMainWindow();
        // The maximize button's content is an icon TextBlock and a label TextBlock, both swapped
        // on each click.
        var texts = ((Panel)window.MaximizeBtn.Content!).Children.OfType<TextBlock>().ToList();

        Click(window.MaximizeBtn);
        Assert.Equal(WindowState.Maximized, window.WindowState);
        Assert.Equal(["up-down-left-right", "Restore"], texts.Select(t => t.Text));
        Click(window.MaximizeBtn);
        Assert.Equal(WindowState.Normal, window.WindowState);
        Assert.Equal(["compress", "Maximize"], texts.Select(t => t.Text));

        Click(window.ResizeBtn);
        // The resize button switches between BorderOnly and None decorations.
        Assert.Equal(WindowDecorations.BorderOnly, window.WindowDecorations);
        Click(window.ResizeBtn);
        Assert.Equal(WindowDecorations.None, window.WindowDecorations);

        Click(MenuButton(window.AppMenuBtn, "Minimize"));
        Assert.Equal(WindowState.Minimized, window.WindowState);
    }

    [AvaloniaFact]
    public async Task Close_WithAConfiguredPod_AsksFirst_YesFadesSavesAndCloses_AndTheNextStartOpensThere()
    {
        var window = AppHarness.StartMainWindow();
        Vm(window).RememberLastPosition = true;
        window.Width = 1000;
        window.Height = 700;
        window.Position = new PixelPoint(40, 30);
        // A pod is configured once a room is picked and the pod is saved.
        var pod = AppHarness.PodsOf(window).First();
        var room = pod.RoomGridContainer.GetLogicalDescendants().OfType<ToggleButton>().First();
        // Setting IsChecked before Click is the same tap the pod tests make with Toggle.
        room.IsChecked = true;
        Click(room);
        Click(pod.PodSaveBtn);
        AppHarness.WaitUntil(() => Vm(window).IsAnyPodConfigured);
        var closed = false;
        window.Closed += (_, _) => closed = true;

        Click(MenuButton(window.AppMenuBtn, "Close"));
        Answer(window, yes: false);
        // Longer than the close fade would take; after No the window stays open and its content is
        // fully visible.
        AppHarness.Pump(1300);
        Assert.False(closed);
        Assert.Equal(1, window.MainContent.Opacity);

        Click(MenuButton(window.AppMenuBtn, "Close"));
        Answer(window, yes: true);
        // Yes sets the content's opacity to 0 before the window goes.
        Assert.Equal(0, window.MainContent.Opacity);
        AppHarness.WaitUntil(() => closed);

        var stored = (await LoadStoreAsync()).Current;
        // With RememberLastPosition on, closing saves the window's size and position, and the next
        // start opens there.
        Assert.Equal((1000d, 700d, 40, 30), (stored.WindowWidth, stored.WindowHeight, stored.WindowX, stored.WindowY));
        var restarted = AppHarness.Restart();
        Assert.Equal((1000d, 700d), (restarted.Width, restarted.Height));
        Assert.Equal(new PixelPoint(40, 30), restarted.Position);
    }

    [AvaloniaFact]
    public async Task VolumeFlyoutClosed_SavesTheVolume()
    {
        var window = AppHarness.StartMainWindow();
        var flyout = OpenFlyoutHolding(window, window.VolumeSlider);
        window.VolumeSlider.Value = 30;
        // Closing the volume flyout saves the slider's value.
        flyout.Hide();
        AppHarness.Pump(200);

        Assert.Equal(30, (await LoadStoreAsync()).Current.Volume);
    }

    // The store's rules, on JsonSettingsService alone.

    [AvaloniaFact]
    public async Task Store_DefaultProfileIsAlwaysThere_AndCannotBeDeleted()
    {
        AppHarness.StartMainWindow();
        // A profile list without Default and a selected id that matches none of them.
        File.WriteAllText(SettingsFile, """{ "SelectedProfileId": "gone", "Profiles": [ { "Id": "a1", "Name": "Late", "Settings": {} } ] }""");
        var store = await LoadStoreAsync();

        // Loading adds Default at the head of the list and falls back to it as the current
        // profile.
        Assert.Equal(["Default", "Late"], store.Profiles.Select(p => p.Name));
        Assert.Equal("default", store.CurrentProfile.Id);
        // Deleting Default has no effect: both profiles remain.
        await store.DeleteProfileAsync("default");
        Assert.Equal(2, store.Profiles.Count);
    }

    [AvaloniaFact]
    public async Task Store_DeletingAProfile_ClearsItFromTheScheduleAndSelectsDefault()
    {
        AppHarness.StartMainWindow();
        var store = await LoadStoreAsync();
        await store.CreateProfileAsync("Weekend");
        var weekend = store.CurrentProfile.Id;
        // Weekend is scheduled on two days and Default on Monday.
        store.Shared.Scheduling.SetProfileIdForDay(DayOfWeek.Saturday, weekend);
        store.Shared.Scheduling.SetProfileIdForDay(DayOfWeek.Sunday, weekend);
        store.Shared.Scheduling.SetProfileIdForDay(DayOfWeek.Monday, "default");

        await store.DeleteProfileAsync(weekend);
        // Reloading from disk shows the deletion and the schedule change were saved.
        store = await LoadStoreAsync();

        // Only the days that pointed at the deleted profile are cleared; Monday keeps Default.
        Assert.Null(store.Shared.Scheduling.SaturdayProfileId);
        Assert.Null(store.Shared.Scheduling.SundayProfileId);
        Assert.Equal("default", store.Shared.Scheduling.MondayProfileId);
        Assert.Equal("default", store.CurrentProfile.Id);
    }

    [AvaloniaFact]
    public async Task Store_ABrokenOrEmptySettingsFile_IsRestoredFromTheBackup()
    {
        AppHarness.StartMainWindow();
        var store = await LoadStoreAsync();
        store.Current.PodFlashCount = 4;
        // Saved twice before the file is damaged; the loads below get PodFlashCount 4 back from
        // the backup.
        await store.SaveAsync();
        await store.SaveAsync();
        var good = File.ReadAllText(SettingsFile);

        // Half the file is not valid JSON.
        File.WriteAllText(SettingsFile, good[..(good.Length / 2)]);
        Assert.Equal(4, (await LoadStoreAsync()).Current.PodFlashCount);
        // The backup is written back over the broken file, matching the last good save exactly.
        Assert.Equal(good, File.ReadAllText(SettingsFile));

        // An empty file is restored from the backup the same way.
        File.WriteAllText(SettingsFile, "");
        Assert.Equal(4, (await LoadStoreAsync()).Current.PodFlashCount);
    }

    [AvaloniaFact]
    public async Task Store_ABareSettingsObjectOfTheOldFormat_IsTakenIntoTheDefaultProfile()
    {
        AppHarness.StartMainWindow();
        // Settings at the top level, with no profile list around them.
        File.WriteAllText(SettingsFile, """{ "Theme": "Cherry Vanilla", "AlwaysOnTop": true, "PodFlashCount": 5, "Volume": 20 }""");

        var store = await LoadStoreAsync();

        // The bare settings become the Default profile's settings.
        Assert.Equal(("default", "Cherry Vanilla", true, 5, 20d),
            (store.CurrentProfile.Id, store.Current.Theme, store.Current.AlwaysOnTop, store.Current.PodFlashCount, store.Current.Volume));
        var reloaded = await LoadStoreAsync();
        Assert.Equal("Cherry Vanilla", reloaded.Current.Theme);
        // The file is rewritten in the profile format, so a second load reads the same theme from
        // it.
        Assert.Contains("\"Profiles\"", File.ReadAllText(SettingsFile));
    }
}
