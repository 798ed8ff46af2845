using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using MonitorSwitcher.App.ViewModels;

namespace MonitorSwitcher.App.Views;

/// <summary>
/// The profile editor: the arrangement canvas (tiles in desktop pixels, scaled to fit), the shelf
/// of unused displays and the selected display's settings. The App sets a ProfileEditorViewModel as
/// its DataContext.
/// </summary>
public sealed partial class ProfileEditorWindow : Window
{
    /// <summary>Space kept free around the tiles inside the canvas.</summary>
    private const double CanvasPadding = 16;

    /// <summary>How far the pointer must travel before a press on a tile becomes a drag.</summary>
    private const double DragThreshold = 4;

    private static readonly TimeSpan IdentifyDuration = TimeSpan.FromSeconds(3);

    private readonly Dictionary<string, Border> tiles = new(StringComparer.Ordinal);

    private ProfileEditorViewModel? viewModel;

    // Desktop-to-canvas mapping of the last layout: canvas = offset + (desktop - min) * scale.
    private double scale = 1;
    private double offsetX;
    private double offsetY;
    private int minX;
    private int minY;

    // The tile being pressed or dragged, the pointer position at the press, and whether it moved.
    private ArrangementItem? pressedItem;
    private Point pressPoint;
    private bool dragging;

    /// <summary>Prevents the confirmed close from asking again.</summary>
    private bool closeConfirmed;

    /// <summary>Prevents stacked discard prompts from repeated close attempts.</summary>
    private bool closeConfirmationShowing;

    public ProfileEditorWindow()
    {
        InitializeComponent();
        ArrangementCanvas.SizeChanged += (_, _) => LayoutTiles();
        ArrangementCanvas.PointerPressed += OnCanvasPointerPressed;
        ArrangementCanvas.PointerMoved += OnCanvasPointerMoved;
        ArrangementCanvas.PointerReleased += OnCanvasPointerReleased;
        ArrangementCanvas.PointerCaptureLost += (_, _) => CancelDrag();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        if (viewModel is not null)
        {
            viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        viewModel = DataContext as ProfileEditorViewModel;
        if (viewModel is not null)
        {
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        RebuildTiles();
        base.OnDataContextChanged(e);
    }

    /// <summary>A window with staged changes asks before it closes (the SceneManagerWindow pattern).</summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!closeConfirmed && viewModel is { IsDirty: true } dirty)
        {
            e.Cancel = true;
            if (!closeConfirmationShowing)
            {
                closeConfirmationShowing = true;
                _ = ConfirmAndCloseAsync(dirty);
            }
        }

        base.OnClosing(e);
    }

    private async Task ConfirmAndCloseAsync(ProfileEditorViewModel dirty)
    {
        try
        {
            if (await dirty.ConfirmDiscardAsync())
            {
                closeConfirmed = true;
                Close();
            }
        }
        finally
        {
            closeConfirmationShowing = false;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        if (viewModel is not null)
        {
            viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        base.OnClosed(e);
    }

    private void OnIdentifyClicked(object? sender, RoutedEventArgs e)
    {
        if (viewModel is not null)
        {
            IdentifyOverlayWindow.ShowAll(viewModel.IdentifyTargets, IdentifyDuration);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ProfileEditorViewModel.Arrangement))
        {
            RebuildTiles();
        }
    }

    /// <summary>One Border per arrangement item, keyed by the item's Key; placed by LayoutTiles.</summary>
    private void RebuildTiles()
    {
        ArrangementCanvas.Children.Clear();
        tiles.Clear();
        foreach (ArrangementItem item in viewModel?.Arrangement.Items ?? [])
        {
            var tile = new Border
            {
                Classes = { "screen" },
                Tag = item,
                Child = new TextBlock
                {
                    Classes = { "screen-number" },
                    Text = item.Label,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            tile.Classes.Set("primary", item.IsPrimary);
            tile.Classes.Set("selected", item.IsSelected);
            // An offline display is drawn faded.
            tile.Classes.Set("inactive", item.IsOffline);
            if (!string.IsNullOrWhiteSpace(item.Tooltip))
            {
                ToolTip.SetTip(tile, item.Tooltip);
            }

            tiles[item.Key] = tile;
            ArrangementCanvas.Children.Add(tile);
        }

        LayoutTiles();
    }

    /// <summary>Scales the desktop bounds of all tiles to fit the canvas, centred.</summary>
    private void LayoutTiles()
    {
        IReadOnlyList<ArrangementItem> items = viewModel?.Arrangement.Items ?? [];
        Size size = ArrangementCanvas.Bounds.Size;
        if (items.Count == 0 || size.Width <= 0 || size.Height <= 0)
        {
            return;
        }

        minX = items.Min(i => i.X);
        minY = items.Min(i => i.Y);
        double desktopWidth = Math.Max(1, items.Max(i => i.X + i.Width) - minX);
        double desktopHeight = Math.Max(1, items.Max(i => i.Y + i.Height) - minY);
        double availableWidth = Math.Max(1, size.Width - 2 * CanvasPadding);
        double availableHeight = Math.Max(1, size.Height - 2 * CanvasPadding);
        scale = Math.Min(availableWidth / desktopWidth, availableHeight / desktopHeight);
        offsetX = (size.Width - desktopWidth * scale) / 2;
        offsetY = (size.Height - desktopHeight * scale) / 2;

        foreach (ArrangementItem item in items)
        {
            if (tiles.TryGetValue(item.Key, out Border? tile))
            {
                Canvas.SetLeft(tile, offsetX + (item.X - minX) * scale);
                Canvas.SetTop(tile, offsetY + (item.Y - minY) * scale);
                tile.Width = Math.Max(1, item.Width * scale);
                tile.Height = Math.Max(1, item.Height * scale);
            }
        }
    }

    /// <summary>A press on a tile selects its display and may start a drag.</summary>
    private void OnCanvasPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (viewModel is null || !e.GetCurrentPoint(ArrangementCanvas).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // The topmost tile under the pointer; tiles are drawn back to front.
        Point point = e.GetPosition(ArrangementCanvas);
        if (tiles.Values.LastOrDefault(t => t.Bounds.Contains(point))?.Tag is not ArrangementItem item)
        {
            return;
        }

        pressedItem = item;
        pressPoint = point;
        dragging = false;
        // The canvas holds the capture: selecting rebuilds the tiles, so the pressed Border goes.
        e.Pointer.Capture(ArrangementCanvas);
        e.Handled = true;
        viewModel.SelectMonitorCommand.Execute(item.Key);
    }

    private void OnCanvasPointerMoved(object? sender, PointerEventArgs e)
    {
        if (pressedItem is not { } item || !tiles.TryGetValue(item.Key, out Border? tile))
        {
            return;
        }

        Vector delta = e.GetPosition(ArrangementCanvas) - pressPoint;
        if (!dragging && Math.Abs(delta.X) < DragThreshold && Math.Abs(delta.Y) < DragThreshold)
        {
            return;
        }

        dragging = true;
        Canvas.SetLeft(tile, offsetX + (item.X - minX) * scale + delta.X);
        Canvas.SetTop(tile, offsetY + (item.Y - minY) * scale + delta.Y);
    }

    /// <summary>A drag ends in a move to the desktop position under the tile's new place.</summary>
    private void OnCanvasPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (pressedItem is not { } item)
        {
            return;
        }

        Vector delta = e.GetPosition(ArrangementCanvas) - pressPoint;
        bool moved = dragging;
        pressedItem = null;
        dragging = false;
        e.Pointer.Capture(null);
        if (moved && viewModel is not null)
        {
            viewModel.MoveMonitorCommand.Execute(new MonitorMoveRequest(
                item.Key,
                item.X + (int)Math.Round(delta.X / scale),
                item.Y + (int)Math.Round(delta.Y / scale)));
            // A move the plan turns down leaves the arrangement as it was; put the tile back.
            LayoutTiles();
        }
    }

    private void CancelDrag()
    {
        if (pressedItem is null)
        {
            return;
        }

        pressedItem = null;
        dragging = false;
        LayoutTiles();
    }
}
