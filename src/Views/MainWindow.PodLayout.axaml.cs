/*
 * Lays out the enabled pod cells of PodContentGrid as star-sized rows and columns for one to five
 * pods, focuses one pod by hiding the others whose shower timer is idle, and installs another
 * release of the app. ReloadPodGrid and FocusPodAsync both count only the Grid children with
 * IsEnabled set, so switching that flag is what puts a cell into or out of the layout.
 * FocusPodAsync changes those flags and then hands over to ReloadPodGrid. Both install handlers
 * block app closing through vm.CanCloseApp while a download runs and release it again on success
 * or failure. One applies a chosen release through Velopack's update manager; the other downloads
 * and starts the setup program and then shuts the app down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using ShowerManager3.ViewModels;
using ShowerManager3.Views;
using Velopack;
using Velopack.Sources;
using Avalonia.Layout;

namespace ShowerManager3.Views;

public partial class MainWindow : Window
{   
    /// <summary>
    /// Rebuilds the layout from scratch on each call. A count of zero or above five matches no
    /// case, so the grid ends with no definitions and no cell places set.
    /// </summary>
    public async Task ReloadPodGrid()
    {
        // The order of enabled cells in Children decides their places: with four pods, the first
        // two fill the top row from left to right and the next two fill the bottom row.
        var activePods = PodContentGrid.Children.OfType<Grid>().Where(c => c.IsEnabled).ToList();
        if (vm != null)
            vm.VisiblePodCount = activePods.Count + "";

        // Every cell's place is cleared first: the Grid keeps the cells' old places until one
        // changes, and a hidden cell left in a column or row that the new definitions lack makes
        // its arrange pass throw.
        foreach (var cell in PodContentGrid.Children)
        {
            cell.ClearValue(Grid.ColumnProperty);
            cell.ClearValue(Grid.RowProperty);
            cell.ClearValue(Grid.RowSpanProperty);
        }

        PodContentGrid.ColumnDefinitions.Clear();
        PodContentGrid.RowDefinitions.Clear();

        // Worked case for five pods: there are three columns and two rows. The first four pods
        // fill a two-by-two block in columns 0 and 1, and the fifth takes column 2 across both
        // rows through RowSpan 2, so each star column gets a third of the width.
        switch (activePods.Count)
        {
            case 1:
                PodContentGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                PodContentGrid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
                activePods[0].SetValue(Grid.ColumnProperty, 0);
                activePods[0].SetValue(Grid.RowProperty, 0);
                break;
            case 2:
                PodContentGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                PodContentGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                PodContentGrid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
                activePods[0].SetValue(Grid.ColumnProperty, 0);
                activePods[0].SetValue(Grid.RowProperty, 0);
                activePods[1].SetValue(Grid.ColumnProperty, 1);
                activePods[1].SetValue(Grid.RowProperty, 0);
                break;
            case 3:
                PodContentGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                PodContentGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                PodContentGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                PodContentGrid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
                activePods[0].SetValue(Grid.ColumnProperty, 0);
                activePods[0].SetValue(Grid.RowProperty, 0);
                activePods[1].SetValue(Grid.ColumnProperty, 1);
                activePods[1].SetValue(Grid.RowProperty, 0);
                activePods[2].SetValue(Grid.ColumnProperty, 2);
                activePods[2].SetValue(Grid.RowProperty, 0);
                break;
            case 4:
                PodContentGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                PodContentGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                PodContentGrid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
                PodContentGrid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
                activePods[0].SetValue(Grid.ColumnProperty, 0);
                activePods[0].SetValue(Grid.RowProperty, 0);
                activePods[1].SetValue(Grid.ColumnProperty, 1);
                activePods[1].SetValue(Grid.RowProperty, 0);
                activePods[2].SetValue(Grid.ColumnProperty, 0);
                activePods[2].SetValue(Grid.RowProperty, 1);
                activePods[3].SetValue(Grid.ColumnProperty, 1);
                activePods[3].SetValue(Grid.RowProperty, 1);
                break;
            case 5:
                PodContentGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                PodContentGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                PodContentGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                PodContentGrid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
                PodContentGrid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
                activePods[0].SetValue(Grid.ColumnProperty, 0);
                activePods[0].SetValue(Grid.RowProperty, 0);
                activePods[0].IsEnabled = true;
                activePods[0].IsHitTestVisible = true;
                activePods[1].SetValue(Grid.ColumnProperty, 1);
                activePods[1].SetValue(Grid.RowProperty, 0);
                activePods[1].IsEnabled = true;
                activePods[2].SetValue(Grid.ColumnProperty, 0);
                activePods[2].SetValue(Grid.RowProperty, 1);
                activePods[2].IsEnabled = true;
                activePods[3].SetValue(Grid.ColumnProperty, 1);
                activePods[3].SetValue(Grid.RowProperty, 1);
                activePods[3].IsEnabled = true;
                activePods[4].SetValue(Grid.ColumnProperty, 2);
                activePods[4].SetValue(Grid.RowProperty, 0);
                activePods[4].SetValue(Grid.RowSpanProperty, 2);
                activePods[4].IsEnabled = true;
                activePods[4].IsHitTestVisible = true;
                break;
        }

        // These steps run only after every enabled cell has its new place and the new definitions
        // are in.
        await RefreshPodLayoutAsync();
        DragAndDrop.ResetDragState();
        UpdatePodVisibilityControls();
    }

    public async Task FocusPodAsync(char podLetter)
    {
        var activePods = PodContentGrid.Children.OfType<Grid>().Where(c => c.IsEnabled).ToList();
        // With no enabled cell there is nothing to focus, so the grid and the visible count are
        // left unchanged.
        if (activePods.Count < 1)
            return;

        if (vm != null)
            vm.VisiblePodCount = activePods.Count + "";
        isLayoutChanged = true;

        foreach (var child in PodContentGrid.Children)
        {
            // Only cells whose second child is a ContentControl holding a Pods view have their
            // places cleared and may be hidden; other children are skipped.
            if (child is Grid podGrid && podGrid.Children[1] is ContentControl podContent && podContent.Content is Pods pod)
            {
                var podVm = pod.DataContext as PodsViewModel;
                podGrid.ClearValue(Grid.ColumnProperty);
                podGrid.ClearValue(Grid.RowProperty);
                podGrid.ClearValue(Grid.RowSpanProperty);

                // A pod whose ShowerTimer exists and is enabled stays in the layout even when it
                // is not the focused one. The focused pod is left as it is and is not re-enabled
                // here if it was already hidden.
                if (podLetter != podVm!.PodLetter)
                {
                    var timer = pod.ShowerTimer;
                    if (timer == null || !timer.IsEnabled)
                    {
                        podGrid.IsHitTestVisible = false;
                        podGrid.IsVisible = false;
                        podGrid.IsEnabled = false;
                    }
                }
            }
        }

        // ReloadPodGrid counts the enabled cells again after the hiding. For example, focusing A
        // among four idle pods leaves one cell filling the grid and sets VisiblePodCount to "1".
        await ReloadPodGrid();
    }

    private void DowngradeBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        InstallSelectedVersion(sender);
    }

    private void ReinstallBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        ReinstallLatestVersion();
    }

    /// <summary>
    /// The method is async void, so every failure has to be caught here rather than by a caller.
    /// </summary>
    private async void InstallSelectedVersion(object? sender)
    {
        try
        {
            if (IsRunningFromRider()) return;

            CloseSettings();
            // Nothing happens unless the sender is a Button and a version is selected.
            if (sender is Button button && VersionSelect is { SelectedValue: not null } versionSelect)
            {
                var source = new SimpleWebSource(MainWindowViewModel.UpdateUrl);
                var updateManager = new UpdateManager(source);
                var releases = await source.GetReleaseFeed(Velopack.Logging.NullVelopackLogger.Instance, updateManager.AppId, "win");
                // Single throws when no Full asset, or more than one, has the selected version's
                // text; the catch block then reports the failure.
                var asset = releases.Assets.Where(x => x.Type == VelopackAssetType.Full)
                    .Single(s => s.Version.ToString() == versionSelect.SelectedValue?.ToString());
                // When the current version is unknown, the update is never marked as a downgrade.
                // Example: current 3.2.0 and selected 3.1.0 give isDowngrade true.
                var isDowngrade = updateManager.CurrentVersion is not null && asset.Version < updateManager.CurrentVersion;
                var selectedVersion = new UpdateInfo(asset, isDowngrade);
                // The button is disabled before the download starts, so a second click cannot
                // begin another download while this one runs.
                button.IsEnabled = false;
                
                if (vm is not null)
                    vm.CanCloseApp = false;
                
                ShowWarningToast($"Downloading Version {versionSelect.SelectedValue}. App will restart momentarily...");
                await updateManager.DownloadUpdatesAsync(selectedVersion);
                
                if (vm is not null)
                    vm.CanCloseApp = true;
                
                // Closing is allowed again before ApplyUpdatesAndRestart hands over to Velopack's
                // updater, which applies the release and restarts the app.
                updateManager.ApplyUpdatesAndRestart(selectedVersion);
            }
        }
        catch(Exception e)
        {
            // Closing is blocked only while the download runs, so a failed one unblocks it again,
            // and the button is offered again.
            if (vm is not null)
                vm.CanCloseApp = true;
            if (sender is Button failed)
                failed.IsEnabled = true;

            Console.WriteLine(e);
            ShowWarningToast("Unable to download version. " + e.Message);
        }
    }

    private async void ReinstallLatestVersion()
    {
        try
        {
            if (IsRunningFromRider()) return;

            CloseSettings();
            if (vm is not null)
                vm.CanCloseApp = false;

            ShowWarningToast("Downloading installer. Please wait...");
            var installerPath = Path.Combine(Path.GetTempPath(), "ShowerManager3-win-Setup.exe");
            // The URL is built by appending the file name directly to UpdateUrl, so UpdateUrl has
            // to end with a path separator.
            await DownloadFileAsync(MainWindowViewModel.UpdateUrl + "ShowerManager3-win-Setup.exe", installerPath);

            if (vm is not null)
                vm.CanCloseApp = true;

            // UseShellExecute starts the installer through the operating system shell, and the
            // arguments request a silent install.
            var startInfo = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/s --silent",
                UseShellExecute = true
            };
            Process.Start(startInfo);

            // Shutdown happens only under a classic desktop lifetime; the installer keeps running
            // as its own process.
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                desktop.Shutdown();
        }
        catch (Exception ex)
        {
            // A failure in either the download or the launch unblocks closing, and the app keeps
            // running.
            if (vm is not null)
                vm.CanCloseApp = true;

            ShowWarningToast("Unable to download or run installer. " + ex.Message);
        }
    }
}
