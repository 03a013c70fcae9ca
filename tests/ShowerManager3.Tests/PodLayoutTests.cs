/*
 * Each test starts a window on a new settings folder and closes the welcome box. It then acts as a
 * user by raising click events or moving the headless mouse, and reads the result from the grid.
 * Visible gives the letters of the shown pods in cell order: A to D, and O for Other. The toggles
 * are indexed the same way until a drag reorders them. Click flips a toggle before raising its
 * click, because a raised event alone leaves IsChecked unchanged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using ShowerManager3.ViewModels;
using ShowerManager3.Views;
using Xunit;

namespace ShowerManager3.Tests;

/// <summary>
/// The pod grid as the user rearranges it: visibility toggles, show configured, reset layout,
/// hide Other and hide unconfigured, a pod's own menu, drag and drop, reset all pods, resizing.
/// </summary>
public class PodLayoutTests
{
    [AvaloniaFact]
    public void Toggles_HideAndShowPods_AndHoverHighlightsItsPod()
    {
        var window = Start();
        var toggles = Toggles(window);

        Click(toggles[1]);
        Click(toggles[2]);
        // Hiding toggles 1 and 2 takes out B and C, leaving ADO and a count of "3".
        AppHarness.WaitUntil(() => Visible(window) == "ADO" && Vm(window).VisiblePodCount == "3");
        Assert.Equal([true, false, false, true, true], toggles.Select(t => t.IsChecked == true));

        Click(toggles[1]);
        AppHarness.WaitUntil(() => Visible(window) == "ABDO" && Vm(window).VisiblePodCount == "4");

        // The pointer is tested against the last drawn frame, so a frame is drawn first.
        window.UpdateLayout();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        // The toggle at index 3 belongs to Delta, and hovering it marks Grid4, Delta's cell.
        // Moving the pointer to the window's corner removes the mark.
        window.MouseMove(Center(window, toggles[3]));
        Assert.Contains("VisibilityHover", window.Grid4.Classes);
        window.MouseMove(new Point(1, 1));
        Assert.DoesNotContain("VisibilityHover", window.Grid4.Classes);
    }

    [AvaloniaFact]
    public void ShowConfigured_ShowsConfiguredPods_AndResetLayoutRestoresAllFive()
    {
        var window = Start();
        var toggles = Toggles(window);
        // Only Bravo gets a room, so Show configured brings B back while C stays hidden.
        PickRoom(AppHarness.PodsOf(window).ElementAt(1));
        Click(toggles[1]);
        Click(toggles[2]);
        AppHarness.WaitUntil(() => Visible(window) == "ADO");

        Click(window.PodVisibilityShowConfiguredBtn);
        // The grid's opacity returning to 1 is awaited as well, so the check runs after the layout
        // change has settled.
        AppHarness.WaitUntil(() => Visible(window) == "ABDO" && window.PodContentGrid.Opacity == 1);
        Assert.Equal([true, true, false, true, true], toggles.Select(t => t.IsChecked == true));

        Click(window.PodVisibilityResetBtn);
        AppHarness.WaitUntil(() => Visible(window) == "ABCDO" && window.PodContentGrid.Opacity == 1);
        Assert.All(toggles, t => Assert.True(t.IsChecked));
    }

    [AvaloniaFact]
    public void HideOtherSetting_ActsWhenChangedAndAtStart()
    {
        var window = Start();
        var vm = Vm(window);

        ChooseHideOther(window, "Always");
        AppHarness.WaitUntil(() => Visible(window) == "ABCD" && !Toggles(window)[4].IsChecked!.Value);
        // Always is stored as 2 in HideOtherPod.
        Assert.Equal(2, vm.HideOtherPod);

        ChooseHideOther(window, "Never");
        AppHarness.WaitUntil(() => Visible(window) == "ABCDO");
        // With all five pods shown, Other's cell spans both rows.
        Assert.Equal(2, Grid.GetRowSpan(window.Grid5));

        // "If No History" with no saved order for Other hides it at the next start.
        ChooseHideOther(window, "If No History");
        // The setting is saved, and the save is awaited, so the restart reads it from the folder.
        Save(vm);
        window = AppHarness.Restart();
        AppHarness.WaitUntil(() => Visible(window) == "ABCD");
    }

    [AvaloniaFact]
    public void HideUnconfiguredSetting_HidesThePodsNotStarted()
    {
        var window = Start();
        Vm(window).HideUnconfiguredPods = true;
        // Setting the view model property alone checks the menu's box.
        Assert.True(window.AutoHidePodsOnBegin.IsChecked);

        PickRoom(AppHarness.PodsOf(window).ElementAt(2));
        // StartBtn is a SplitButton, which this file's Click does not take, so its click is raised
        // directly.
        window.StartBtn.RaiseEvent(new RoutedEventArgs(SplitButton.ClickEvent));

        // Only Charlie had a room when Start was pressed, so it alone stays visible.
        AppHarness.WaitUntil(() => Visible(window) == "C");
    }

    [AvaloniaFact]
    public void PodMenu_HidesThatPodOrTheOthers()
    {
        var window = Start();
        var bravo = AppHarness.PodsOf(window).ElementAt(1);

        PodMenuItem(bravo, "Hide pod").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        AppHarness.WaitUntil(() => Visible(window) == "ACDO");

        var delta = AppHarness.PodsOf(window).ElementAt(3);
        PodMenuItem(delta, "Hide other pods").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // Hide other pods from Delta's own menu leaves D as the single visible pod.
        AppHarness.WaitUntil(() => Visible(window) == "D" && Vm(window).VisiblePodCount == "1");
    }

    [AvaloniaFact]
    public void DragBravoOntoDeltasSlot_SwapsTheTwoPods()
    {
        var window = Start();
        var bravo = (Pods)window.Pod2Content.Content!;
        var delta = (Pods)window.Pod4Content.Content!;

        // Pressed on the pod's name, held past the drag delay, moved to Delta's slot, released.
        window.UpdateLayout();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        // The press point is at the middle of the cell, 20 pixels below its top, in window
        // coordinates.
        window.MouseDown(window.Pod2Content.TranslatePoint(new Point(window.Pod2Content.Bounds.Width / 2, 20), window)!.Value,
            MouseButton.Left);
        AppHarness.Pump(400);
        window.MouseMove(Center(window, window.Pod4Content));
        // While the pod is dragged over Delta's slot, the first child of Grid4 is marked Active as
        // the drop target.
        Assert.Contains("Active", window.Grid4.Children[0].Classes);
        window.MouseUp(Center(window, window.Pod4Content), MouseButton.Left);
        AppHarness.Pump(50);

        Assert.Same(bravo, window.Pod4Content.Content);
        Assert.Same(delta, window.Pod2Content.Content);
        // The drag canvas is empty again after the drop.
        Assert.Empty(window.DragCanvas.Children);
        // The toggles' tags follow the cells, so the swap turns ABCDO into ADCBO.
        Assert.Equal("ADCBO", string.Concat(Toggles(window).Select(t => t.Tag)));

        Click(window.PodVisibilityResetBtn);
        // Reset layout swaps the two pods back, and the tags return to ABCDO.
        AppHarness.WaitUntil(() => window.Pod2Content.Content == bravo && window.Pod4Content.Content == delta);
        Assert.Equal("ABCDO", string.Concat(Toggles(window).Select(t => t.Tag)));
    }

    [AvaloniaFact]
    public void ResetAllPods_ResetsConfiguredPodsWithoutTimer_AndStartMenuResetsOnePod()
    {
        var window = Start();
        var pods = AppHarness.PodsOf(window).ToList();
        foreach (var pod in pods.Take(3))
            PickRoom(pod);
        window.StartBtn.RaiseEvent(new RoutedEventArgs(SplitButton.ClickEvent));
        // The first three pods each get one room and are started, and then only Bravo's timer is
        // run.
        AppHarness.WaitUntil(() => pods.Take(3).All(p => p.IsPodSaved));
        pods[1].StartTimerBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // The Start menu's Reset pod submenu resets Charlie alone, leaving Alpha configured.
        StartMenuItem(window, "Reset pod", "Charlie").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        AppHarness.WaitUntil(() => !pods[2].IsPodConfigured);
        Assert.True(pods[0].IsPodConfigured);

        // Reset all then clears Alpha but keeps Bravo, whose timer runs, so one configured pod is
        // left.
        window.ResetBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        AppHarness.WaitUntil(() => !pods[0].IsPodConfigured);
        Assert.True(pods[1].IsPodConfigured);
        Assert.NotNull(pods[1].ShowerTimer);
        Assert.Equal(1, ((MainWindowViewModel)window.DataContext!).PodsConfiguredCount);
    }

    [AvaloniaFact]
    public void ResizingTheWindow_ResizesThePods()
    {
        var window = Start();
        var alpha = AppHarness.PodsOf(window).First();
        var before = window.Pod1Content.Bounds.Width;

        window.Width += 300;
        AppHarness.WaitUntil(() => window.Pod1Content.Bounds.Width > before + 50);
        // After the resize, the warning buttons' container is capped at the progress circle's
        // width divided by 1.5, checked to within half a pixel.
        AppHarness.WaitUntil(() => Math.Abs(alpha.WarningBtnCont.MaxWidth - alpha.ProgressCircleCont.Bounds.Width / 1.5) < 0.5);
    }

    /// <summary>
    /// Visible pods fill the grid in cell order: one row for up to three pods, two by two for
    /// four, and for five the fifth cell spans both rows of the third column.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(1, "0,0")]
    [InlineData(2, "0,0 1,0")]
    [InlineData(3, "0,0 1,0 2,0")]
    [InlineData(4, "0,0 1,0 0,1 1,1")]
    [InlineData(5, "0,0 1,0 0,1 1,1 2,0+2")]
    public void VisiblePods_ArePlacedByCount(int count, string placement)
    {
        var window = Start();
        var toggles = Toggles(window);
        // Toggles are clicked from the last one down, so a count of 3 hides O and D and keeps ABC.
        for (var i = 4; i >= count; i--)
            Click(toggles[i]);
        AppHarness.WaitUntil(() => Visible(window).Length == count);
        window.UpdateLayout();

        var cells = Cells(window).Where(c => c.IsVisible).ToList();
        // Each cell is written as column,row, with +2 added only when five pods are shown and the
        // cell spans two rows.
        Assert.Equal(placement, string.Join(" ", cells.Select(c =>
            $"{Grid.GetColumn(c)},{Grid.GetRow(c)}" + (count == 5 && Grid.GetRowSpan(c) == 2 ? "+2" : ""))));
        // Each visible pod has its own, non-overlapping area of the grid.
        for (var i = 0; i < cells.Count; i++)
        {
            Assert.True(cells[i].Bounds.Width > 100 && cells[i].Bounds.Height > 100);
            for (var j = i + 1; j < cells.Count; j++)
                Assert.False(cells[i].Bounds.Intersects(cells[j].Bounds));
        }
    }

    /// <summary>
    /// The toggles may hide four pods but not the last one; a pod's own menu may not hide a pod
    /// when only two are shown, nor Other beside four pods, and a refused hide resets the layout.
    /// </summary>
    [AvaloniaFact]
    public void HideLimits()
    {
        var window = Start();
        var toggles = Toggles(window);
        for (var i = 4; i >= 1; i--)
            Click(toggles[i]);
        AppHarness.WaitUntil(() => Visible(window) == "A");

        // Hiding the last visible pod is refused with a toast, and its toggle is checked again.
        Click(toggles[0]);
        AppHarness.WaitUntil(() => Vm(window).WarningToastMessage == "Cannot hide all pods. At least one pod must remain visible.");
        Assert.Equal("A", Visible(window));
        Assert.True(toggles[0].IsChecked);

        Click(toggles[1]);
        AppHarness.WaitUntil(() => Visible(window) == "AB");
        // With only A and B shown, hiding A from its own menu is refused and all five pods come
        // back.
        PodMenuItem(AppHarness.PodsOf(window).First(), "Hide pod").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        AppHarness.WaitUntil(() => Visible(window) == "ABCDO");

        Click(toggles[0]);
        AppHarness.WaitUntil(() => Visible(window) == "BCDO");
        // With four pods shown, Other, in the last cell, cannot be hidden from its menu either,
        // and the layout resets again.
        PodMenuItem(AppHarness.PodsOf(window).Last(), "Hide pod").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        AppHarness.WaitUntil(() => Visible(window) == "ABCDO");
    }

    private static MainWindow Start()
    {
        var window = AppHarness.StartMainWindow();
        // The welcome box opens over everything at each start; it is closed as the user does.
        AppHarness.WaitUntil(() => Vm(window).WelcomeBoxOpened);
        window.WelcomeBoxCloseBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        AppHarness.WaitUntil(() => !Vm(window).WelcomeBoxOpened);
        return window;
    }

    private static MainWindowViewModel Vm(MainWindow window) => (MainWindowViewModel)window.DataContext!;

    private static void Save(MainWindowViewModel vm)
    {
        // The save is awaited by pumping rather than blocking, so any continuation it needs on the
        // UI thread can still run.
        var saving = vm._settings.SaveAsync();
        AppHarness.WaitUntil(() => saving.IsCompleted);
    }

    /// <summary>
    /// Cells are the Grid children of PodContentGrid, in child order. Each holds the pod's
    /// ContentControl as its second child.
    /// </summary>
    private static List<Grid> Cells(MainWindow window) => window.PodContentGrid.Children.OfType<Grid>().ToList();

    private static List<ToggleButton> Toggles(MainWindow window) =>
        window.PodVisibilityGrid.Children.OfType<ToggleButton>().ToList();

    /// <summary>The letters of the pods in the shown cells, in cell order.</summary>
    private static string Visible(MainWindow window) => string.Concat(Cells(window)
        .Where(c => c.IsVisible && c.IsEnabled)
        .Select(c => ((Pods)((ContentControl)c.Children[1]).Content!).vm!.PodLetter));

    /// <summary>
    /// This gives the control's centre in the window's coordinates, which is what the headless
    /// mouse calls take.
    /// </summary>
    private static Point Center(MainWindow window, Visual control) =>
        control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;

    /// <summary>A click: a toggle flips first, as it does under the mouse, then Click is raised.</summary>
    private static void Click(Button button)
    {
        if (button is ToggleButton toggle)
            toggle.IsChecked = !toggle.IsChecked;
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Pumping for 20 ms lets the click's handlers and bindings run before the next step.
        AppHarness.Pump(20);
    }

    private static void PickRoom(Pods pod)
    {
        // The pod's first room is picked, which is enough to make the pod configured.
        var room = (ToggleButton)((Grid)pod.RoomGridContainer.Children[0]).Children[0];
        room.IsChecked = true;
        room.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    private static void ChooseHideOther(MainWindow window, string header)
    {
        // The settings box is opened and laid out so that its SplitButton can be found among the
        // logical descendants.
        Vm(window).SettingsBoxOpened = true;
        window.UpdateLayout();
        // The Hide Other button is the one whose menu has an Always item. The chosen item is
        // clicked, and then the flyout and the box are closed again.
        var button = window.SettingsBox.GetLogicalDescendants().OfType<SplitButton>()
            .First(b => b.Flyout is MenuFlyout menu && menu.Items.OfType<MenuItem>().Any(m => "Always".Equals(m.Header)));
        button.Flyout!.ShowAt(button);
        AppHarness.Pump(20);
        var item = ((MenuFlyout)button.Flyout).Items.OfType<MenuItem>().First(m => header.Equals(m.Header));
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        button.Flyout.Hide();
        Vm(window).SettingsBoxOpened = false;
    }

    private static MenuItem PodMenuItem(Pods pod, string header)
    {
        // The flyout is opened first, as a user does, and the item is then found by its header in
        // the flyout's panel.
        pod.PodSettingsBtn.Flyout!.ShowAt(pod.PodSettingsBtn);
        AppHarness.Pump(20);
        return ((Panel)((Flyout)pod.PodSettingsBtn.Flyout).Content!).Children.OfType<MenuItem>()
            .First(m => header.Equals(m.Header));
    }

    /// <summary>
    /// This finds a submenu of the Start menu by its header and then an item within it, such as
    /// Reset pod and then Charlie.
    /// </summary>
    private static MenuItem StartMenuItem(MainWindow window, string menu, string header) =>
        window.StartBtnCont.GetLogicalDescendants().OfType<MenuItem>()
            .First(m => menu.Equals(m.Header)).Items.OfType<MenuItem>().First(m => header.Equals(m.Header));
}
