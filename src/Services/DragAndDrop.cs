using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using ShowerManager3.Views;

namespace ShowerManager3.Services
{
    public class DragAndDrop
    {
        private readonly MainWindow _mainWindow;
        private ContentControl? _dragHome;        // source ContentControl
        private Grid? _dragOverElement;          // target Grid
        private Control? _dragPayload;           // the Control we move
        private ContentControl? _dragVisual;     // visual feedback copy of the dragged content
        private readonly int _dragOffsetX = 150;
        private readonly int _dragOffsetY = 100;

        private static readonly TimeSpan DragStartDelay = TimeSpan.FromMilliseconds(250);
        private CancellationTokenSource? _pointerPressCancellationTokenSource;
        private bool _isDragging = false;        // true while a drag operation is active

        public MainWindow MainWindow
        {
            get => _mainWindow;
            init => _mainWindow = value;
        }
        public List<Control> DropZones { get; init; } = null!;

        // Called when a pointer is pressed over a pod drop zone
        public async void PodContentPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Cancelling the previous token makes a second press within the delay abandon the
            // first one, so only the latest press can start a drag.
            _pointerPressCancellationTokenSource?.Cancel();
            _pointerPressCancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = _pointerPressCancellationTokenSource.Token;

            try
            {
                // A press must last 250 ms before a drag begins, which keeps ordinary clicks on
                // pod controls from lifting the panel out of its slot.
                await Task.Delay(DragStartDelay, cancellationToken);
            }
            catch (TaskCanceledException)
            {
                return;
            }

            if (sender is ContentControl host)
            {
                // Do not let UI hit-testing/time variance accidentally start drag.
                // Require that the actual left button is currently pressed.
                PointerPoint currentPoint = e.GetCurrentPoint(host);
                if (currentPoint.Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed)
                    return;

                // support only on ContentControl with DropZone in Tag
                if (host.Tag is not string tag || tag != "DropZone")
                    return;

                // find the parent Grid thats contains this drop zone as data template
                if (host.Parent is not Grid zone)
                    return; // shouldnt happen but play it safe

                // show drop zone active
                zone.Children[0].Classes.Add("Active");

                // init drag helpers
                if (!e.GetCurrentPoint(host).Properties.IsLeftButtonPressed)
                    return; // only left button can init drag and drop

                // The press slot starts as the hover target, so releasing without moving drops the
                // payload back into the same host it came from.
                _dragOverElement = zone;
                _dragHome = host;
                _dragPayload = host.Content as Control;
                // The payload is detached from its host before being given to the drag visual,
                // because an Avalonia control can only have one logical parent at a time.
                host.Content = null;

                // create and register the drag visual on the shared DragCanvas
                _dragVisual = new ContentControl
                {
                    Classes = { "DragVisual" },
                    Width = host.Bounds.Width * 0.9,
                    Height = host.Bounds.Height * 0.9,
                    Background = new SolidColorBrush(Colors.Black, 0.75),
                    CornerRadius = new(10),
                    Content = _dragPayload
                };

                // setting start offsets
                Canvas.SetLeft(_dragVisual, (zone.Bounds.X + (host.Bounds.Width * 0.10 / 2)));
                // Offsets of 5 percent centre the 90 percent-sized visual over the slot; for a
                // 300-wide host the visual is 270 wide and starts 15 in from the grid's left edge.
                Canvas.SetTop(_dragVisual, (zone.Bounds.Y + (host.Bounds.Height * 0.10 / 2)));

                // start dragging
                _isDragging = true;

                // Marking the press handled keeps the pod content beneath from also reacting to it
                // as a click.
                e.Handled = true;

                // add visual last, after all content and sizes are computed
                MainWindow?.DragCanvas.Children.Add(_dragVisual);
            }
        }

        // Called when a pointer is moved over a shower pod drop zone
        public void MainContent_PointerMoved(object sender, PointerEventArgs e)
        {
            // Called only when dragging properly initialized
            if (!_isDragging)
                return;

            // get the cursor position relative to the pod content grid
            Point point = e.GetPosition(MainWindow?.PodContentGrid);

            // move the drag visual along with the cursor
            if (_dragVisual == null)
                return;

            // The fixed offsets keep the pointer at the same spot inside the visual; a pointer at
            // (400, 300) places its top-left corner at (250, 200).
            _dragVisual.SetValue(Canvas.LeftProperty, point.X - _dragOffsetX);
            _dragVisual.SetValue(Canvas.TopProperty, point.Y - _dragOffsetY);

            e.Handled = true;

            // Check if the cursor is over any valid drop zone and update the target accordingly
            foreach (Control zone in DropZones)
            {
                Point zonePoint = e.GetPosition(zone);
                // The rectangle starts at the origin because the pointer position is already
                // relative to the zone, while the zone's Bounds are in parent coordinates.
                Rect bounds = new(zone.Bounds.Size);

                if (bounds.Contains(zonePoint))
                {
                    // note: parent of the drop zone is always a Grid

                    if (zone.Parent is not Grid parent)
                        return;

                    // skip if the grid has no content and is not a valid drop target
                    if (parent.Children[1] is not ContentControl)
                        return;

                    // skip if the grid is not a valid drop target
                    if (!parent.IsEnabled)
                        return;

                    // Only the previous target loses its highlight when the hover target changes,
                    // so at most one slot shows "Active" at a time.
                    if (_dragOverElement != parent)
                    {
                        // This relies on _dragOverElement having been set at press time, which is
                        // always true whenever _isDragging is set.
                        _dragOverElement!.Children[0].Classes.Remove("Active"); // remove active on old
                        _dragOverElement = parent; // set parent of the newly hovered over grid
                    }

                    if (parent.Children[0] is Border border)
                        border.Classes.Add("Active");

                    // The visual resizes to the hovered slot so it previews the size the panel
                    // will have once dropped there.
                    _dragVisual.Width = zone.Bounds.Width * 0.9;
                    _dragVisual.Height = zone.Bounds.Height * 0.9;
                }
            }
        }

        // Called when a pointer is released over a shower pod drop zone
        public void MainContent_PointerReleased(object sender, PointerReleasedEventArgs e)
        {
            // A release during the start delay cancels the pending press, so a short click never
            // becomes a drag.
            _pointerPressCancellationTokenSource?.Cancel();
            _pointerPressCancellationTokenSource = null;

            // The layout is marked as changed on every release, including plain clicks that never
            // started a drag.
            _mainWindow.isLayoutChanged = true;

            if (!_isDragging)
                return;

            _isDragging = false;

            // Reset active on the last hovered drop zone border
            _dragOverElement!.Children[0].Classes.Remove("Active");

            // remove drag visual from shared canvas
            if (_dragVisual != null)
                MainWindow?.DragCanvas.Children.Remove(_dragVisual);

            e.Handled = true;

            // final Grid = parent of the DropZone border where pointer was released
            Grid? finalParent = _dragOverElement;

            // Children[1] of each slot grid is the content host, while Children[0] is the border
            // that carries the highlight.
            if (finalParent?.Children[1] is ContentControl finalContent)
            {
                //Put back the shower pod which was there before
                if (finalContent.Content != null)
                {
                    // The pod already in the target goes back to the slot the drag came from,
                    // turning the drop into a swap; on the source slot its own null content is
                    // handed back unchanged.
                    var displacedContent = finalContent.Content;
                    finalContent.Content = null;
                    if (_dragHome != null)
                        _dragHome.Content = displacedContent;
                }

                if (_dragVisual != null)
                {
                    // The payload is taken out of the visual before being assigned to the target,
                    // because it can only have one parent.
                    _dragVisual.Content = null;
                }

                // Move the dragged pod content into the target drop zone
                finalContent.Content = _dragPayload;
            }

            // reset drag related state so the next drag can be initiated cleanly
            _dragVisual = null;
            // Clearing every reference lets the next press start a new drag, and stops a late
            // release from reusing an old payload.
            _dragPayload = null;
            _dragHome = null;
            _dragOverElement = null;

            // update visibility after drag
            MainWindow?.UpdatePodVisibilityControls();
        }

        // resetting drag state
        public void ResetDragState()
        {
            // This clears state without putting back a payload that was lifted out, so calling it
            // mid-drag leaves the source slot empty.
            _dragOverElement = null;
            _dragHome = null;
            _dragPayload = null;
            _dragVisual = null;
            _isDragging = false;
            _pointerPressCancellationTokenSource?.Cancel();
            _pointerPressCancellationTokenSource = null;
        }
    }
}
