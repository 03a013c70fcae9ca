/*
 * Exercises the welcome box, changelog, status line, toasts, menu links and the update flow by
 * raising Click on the window's controls, then polling the view model and visual state through
 * AppHarness. Update tests create a LoopbackFeed before a window starts: an HttpListener on a free
 * loopback port whose address goes into an environment variable, answering manifest requests with
 * fixed JSON and recording every request path. The link test puts a shell script named xdg-open
 * first on PATH that appends each address it gets to a log file, and puts PATH back in a finally
 * block. Settings such as the show-at-start choice are checked across a close and restart.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Platform;
using ShowerManager3.ViewModels;
using ShowerManager3.Views;
using Velopack;
using Xunit;

namespace ShowerManager3.Tests;

/// <summary>
/// The welcome box and changelog, the status line, warning toasts, the link buttons and the update
/// code, through the window's handlers; the release feed is served on 127.0.0.1 by the test.
/// </summary>
public class WelcomeStatusUpdateTests
{
    /// <summary>
    /// LoopbackFeed sets this to its local address when created and clears it on Dispose.
    /// </summary>
    private const string UpdateUrlVariable = "SHOWERMANAGER3_UPDATE_URL";

    private static MainWindowViewModel Vm(MainWindow window) => (MainWindowViewModel)window.DataContext!;

    private static void Click(Control control) => control.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Menu entries are looked up by exact text in the app menu flyout's panel; First throws if
    /// none matches, so renaming an entry breaks these tests.
    /// </summary>
    private static Button MenuButton(MainWindow window, string text) =>
        ((Panel)((Flyout)window.AppMenuBtn.Flyout!).Content!).Children.OfType<Button>().First(b => b.Content as string == text);

    /// <summary>
    /// Matches Content by exact string; a button whose content is not a plain string is never
    /// found.
    /// </summary>
    private static Button ButtonIn(Control root, string text) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == text);

    [AvaloniaFact]
    public void WelcomeBox_ShowsLatestChange_ClosesReopens_AndHistoryShowsWholeChangelogAtItsEnd()
    {
        var window = AppHarness.StartMainWindow();
        var vm = Vm(window);
        // Waits for both the box to be open and the changelog to be loaded, as neither is certain
        // right after start.
        AppHarness.WaitUntil(() => vm.WelcomeBoxOpened && vm.LatestChangesText != "");
        AppHarness.Pump(50);
        // The latest-changes text must be in a TextBlock that is effectively visible, meaning it
        // and every ancestor are visible.
        Assert.Contains(window.GetLogicalDescendants().OfType<TextBlock>(),
            t => t.Text == vm.LatestChangesText && t.IsEffectivelyVisible);

        Click(window.WelcomeBoxCloseBtn);
        Assert.False(vm.WelcomeBoxOpened);
        Click(MenuButton(window, "Welcome"));
        Assert.True(vm.WelcomeBoxOpened);

        // Showing the history must reveal the full changelog with the caret at its end, so
        // CaretIndex equals the text length.
        Click(ButtonIn(window, "Show update history"));
        AppHarness.Pump(100);
        Assert.True(window.ChangeLogTextBox.IsVisible);
        Assert.Equal(vm.ChangeLogText, window.FullChangelog.Text);
        Assert.Equal(vm.ChangeLogText.Length, window.FullChangelog.CaretIndex);
    }

    [AvaloniaFact]
    public void WelcomeBox_StaysClosedAtStart_WhenShowWelcomeBoxIsOff()
    {
        var window = AppHarness.StartMainWindow();
        // Unchecking the box and then closing keeps the choice, which the restarted window reads.
        window.GetLogicalDescendants().OfType<CheckBox>().First(c => c.Content as string == "Show at start").IsChecked = false;
        AppHarness.CloseAndWait(window);

        var next = AppHarness.Restart();
        // Pumps 200 ms before asserting, since checking at once could pass before the box would
        // have opened.
        AppHarness.Pump(200);

        Assert.False(Vm(next).WelcomeBoxOpened);
    }

    [AvaloniaFact]
    public void LatestChanges_IsTheLastEntryOfTheChangelog_TheRunningVersions()
    {
        var vm = Vm(AppHarness.StartMainWindow());
        AppHarness.WaitUntil(() => vm.LatestChangesText != "");

        using var reader = new StreamReader(AssetLoader.Open(new Uri("avares://ShowerManager3/Assets/changelog.txt")));
        // Entries are separated by a blank line, that is a line break, optional whitespace and
        // another break; for "v1 a\n\nv2 b" the pieces are "v1 a" and "v2 b", and the last one
        // must equal LatestChangesText.
        var entries = Regex.Split(reader.ReadToEnd().Trim(), @"\r?\n\s*\r?\n");

        Assert.Equal(entries[^1].Trim(), vm.LatestChangesText);
        // The version loses its "-Full" suffix, so a running 2.3.9-Full needs the entry to start
        // with "v2.3.9 ".
        Assert.StartsWith("v" + vm.AppVersion.Replace("-Full", "") + " ", vm.LatestChangesText);
    }

    [AvaloniaFact]
    public void StatusLine_ShowsTimedMessage_ThenFades()
    {
        var window = AppHarness.StartMainWindow();

        // The status text carries the Active class while a message shows; the pattern expects an
        // hh:mm:ss stamp followed by the message.
        AppHarness.WaitUntil(() => window.AppStatusText.Classes.Contains("Active"));
        Assert.Matches(@"^\d\d:\d\d:\d\d Ready to start your shower$", window.AppStatusText.Text);
        Assert.Equal(Vm(window).AppStatusText, window.AppStatusText.Text);

        // The message has faded once the class list is empty, allowed up to 5 s.
        AppHarness.WaitUntil(() => window.AppStatusText.Classes.Count == 0, 5000);
    }

    [AvaloniaFact]
    public void WarningToasts_ShowOneAtATime_AndDropARepeatWithinItsCooldown()
    {
        var window = AppHarness.StartMainWindow();
        var vm = Vm(window);
        Click(window.WelcomeBoxCloseBtn);
        var shown = new List<string>();
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(vm.WarningToastMessage)) shown.Add(vm.WarningToastMessage);
        };

        // The second call differs only in case and surrounding spaces, so it counts as a repeat
        // and is dropped; the third is new and waits its turn.
        window.ShowWarningToast("Pod hidden");
        window.ShowWarningToast(" pod HIDDEN ");
        window.ShowWarningToast("Profile saved");

        AppHarness.WaitUntil(() => shown.Count == 1);
        // GetBaseValue reads the margin set on the toast, ignoring any animated value, and its
        // bottom must be 35.
        Assert.Equal(35, window.WarningToast.GetBaseValue(Layoutable.MarginProperty).Value.Bottom);
        AppHarness.WaitUntil(() => shown.Contains("Profile saved"), 10000);
        // The empty string between the two messages shows the first toast is cleared before the
        // next one appears.
        Assert.Equal(["Pod hidden", "", "Profile saved"], shown);
    }

    public static bool OnLinux => OperatingSystem.IsLinux();

    /// <summary>
    /// With both Skip and SkipUnless the test is skipped unless OnLinux is true.
    /// </summary>
    [AvaloniaFact(SkipUnless = nameof(OnLinux), Skip = "The desktop opener checked here is Linux's xdg-open.")]
    [SupportedOSPlatform("linux")]
    public void LinkButtons_HandTheirPagesToTheDesktopOpener()
    {
        var window = AppHarness.StartMainWindow();
        var bin = Directory.CreateTempSubdirectory("ShowerManager3.Tests.opener.").FullName;
        var log = Path.Combine(bin, "opened.txt");
        var opener = Path.Combine(bin, "xdg-open");
        // The script appends its first argument to the log, giving one line per opened page.
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" >> '{log}'\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepended so this script is found before any other xdg-open on PATH.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            Click(MenuButton(window, "GitHub"));
            Click(MenuButton(window, "Report a bug"));
            Click(MenuButton(window, "Comment"));
            Click(MenuButton(window, "Licence"));

            // The licence first waits up to 3 s for its connection check: the page online, the file beside the program offline.
            AppHarness.WaitUntil(() => File.Exists(log) && File.ReadAllLines(log).Length == 4);
            var opened = File.ReadAllLines(log);
            // The three web pages may open in any order, so they are sorted before comparing; the
            // licence line is told apart by its text.
            Assert.Equal(
                ["https://github.com/example-dev/ShowerManager3", "https://github.com/example-dev/ShowerManager3/discussions",
                    "https://github.com/example-dev/ShowerManager3/issues/new"],
                opened.Where(line => !line.Contains("LICENSE") && !line.Contains("MIT")).Order());
            var licence = Assert.Single(opened, line => line.Contains("LICENSE") || line.Contains("MIT"));
            // The licence opens either its online page or a local LICENSE file whose first line
            // must be "MIT License".
            if (licence.StartsWith("https://"))
                Assert.Equal("https://github.com/example-dev/ShowerManager3?tab=MIT-1-ov-file#MIT-1-ov-file", licence);
            else
            {
                Assert.EndsWith("LICENSE", licence);
                Assert.True(File.Exists(licence));
                Assert.Equal("MIT License", File.ReadLines(licence).First());
            }
        }
        finally
        {
            // Restores PATH even when an assertion fails, since the variable is process-wide.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [AvaloniaFact]
    public void Opened_FillsDowngradeList_AndDowngradeReachesTheFeed_AFailedDownloadUnblocksClosing()
    {
        // Two full releases are served; the resulting list must hold only the placeholder and
        // 2.3.8.
        using var feed = new LoopbackFeed("""
            { "Assets": [
              { "PackageId": "ShowerManager3", "Version": "2.3.8", "Type": "Full", "FileName": "ShowerManager3-2.3.8-full.nupkg", "SHA1": "", "Size": 1 },
              { "PackageId": "ShowerManager3", "Version": "2.3.9", "Type": "Full", "FileName": "ShowerManager3-2.3.9-full.nupkg", "SHA1": "", "Size": 1 }
            ] }
            """);

        // A new window is started so it reads the update address the feed has just set.
        var window = AppHarness.Restart();
        var vm = Vm(window);
        AppHarness.WaitUntil(() => vm.ReleaseVersions.Count == 2);
        Assert.Equal(["Select a version for downgrade", "2.3.8"], window.VersionSelect.Items.Cast<string>());
        // The downgrade button stays disabled while the placeholder entry is selected.
        Assert.False(window.DowngradeBtn.IsEnabled);

        window.VersionSelect.SelectedItem = "2.3.8";
        Assert.True(window.DowngradeBtn.IsEnabled);
        // Program starts Velopack before the app; the update manager needs it.
        VelopackApp.Build().Run();
        vm.WelcomeBoxOpened = false;
        var shown = new List<string>();
        // Records every toast message so the failure message can be found later.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(vm.WarningToastMessage)) shown.Add(vm.WarningToastMessage);
        };
        Click(window.DowngradeBtn);

        // Velopack refuses to download into an app it did not install: closing is unblocked, the
        // button is offered again and the user is told.
        AppHarness.WaitUntil(() => shown.Any(m => m.StartsWith("Unable to download version.")), 20000);
        // After the failure the button is enabled again and closing is allowed.
        Assert.True(window.DowngradeBtn.IsEnabled && vm.CanCloseApp);
        // Requests is locked because the feed's loop adds to it on another thread; by now the
        // manifest must have been fetched exactly twice.
        lock (feed.Requests) Assert.Equal(2, feed.Requests.Count(r => r.StartsWith("/releases.win.json")));

        // An update that cannot be downloaded unblocks closing too.
        Click(window.UpdateBtn);
        // The update asks for confirmation in an owned ConfirmDialog; the test waits for it,
        // clicks Yes and waits until it is no longer owned.
        var dialog = AppHarness.WaitFor(() => window.OwnedWindows.OfType<ConfirmDialog>().FirstOrDefault());
        Click(dialog.YesButton);
        AppHarness.WaitUntil(() => !window.OwnedWindows.Contains(dialog));
        AppHarness.Pump(50);
        Assert.True(vm.CanCloseApp);
    }

    [AvaloniaFact]
    public async Task ReleaseList_TakesEachFullVersionOnce_WithoutTheRunningVersion()
    {
        var vm = Vm(AppHarness.StartMainWindow());
        // The feed starts after the window, so the direct call below is what reads this manifest.
        using var feed = new LoopbackFeed("""
            { "Assets": [
              { "Version": "2.3.7", "Type": "Full" },
              { "Version": "2.3.7", "Type": "Delta" },
              { "Version": "2.3.8", "Type": "full" },
              { "Version": "2.3.8", "Type": "Full" },
              { "Version": "2.3.9", "Type": "Full" },
              { "Version": "2.3.9", "Type": "Delta" },
              { "Version": "2.4.0", "Type": "Delta" },
              { "Version": "2.3.6" }
            ] }
            """);

        await vm.LoadReleaseVersionsAsync();

        // Worked through: 2.3.7 has a Full entry; 2.3.8 has two full entries yet is listed once;
        // 2.3.9, though full, is left out; 2.4.0 has only a Delta and 2.3.6 no type, so neither is
        // listed.
        Assert.Equal(["Select a version for downgrade", "2.3.7", "2.3.8"], vm.ReleaseVersions);
        Assert.Equal("Select a version for downgrade", vm.SelectedReleaseVersion);
    }

    /// <summary>
    /// Serves the manifest on a free 127.0.0.1 port and points the program's update address at it
    /// while in use.
    /// </summary>
    private sealed class LoopbackFeed : IDisposable
    {
        private readonly HttpListener _listener = new();
        public List<string> Requests { get; } = [];

        public LoopbackFeed(string manifest)
        {
            // Port 0 makes the system pick a free port; the probe is stopped so HttpListener can
            // bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(url);
            _listener.Start();
            Environment.SetEnvironmentVariable(UpdateUrlVariable, url);
            // Serving runs in the background without being awaited, so the constructor returns as
            // soon as the listener is up.
            _ = ServeAsync(Encoding.UTF8.GetBytes(manifest));
        }

        private async Task ServeAsync(byte[] manifest)
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var path = context.Request.Url!.PathAndQuery;
                lock (Requests) Requests.Add(path);
                // Only paths beginning with /releases.win.json, query included, get the manifest;
                // every other request, such as a package download, gets 404.
                if (path.StartsWith("/releases.win.json"))
                    await context.Response.OutputStream.WriteAsync(manifest);
                else
                    context.Response.StatusCode = 404;
                // Closing the response sends it and ends the request before the loop waits for the
                // next one.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            // Clears the address before stopping the listener, so later windows do not point at a
            // closed port.
            Environment.SetEnvironmentVariable(UpdateUrlVariable, null);
            _listener.Close();
        }
    }
}
