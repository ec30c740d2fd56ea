/*
 * Full-screen overlay where the user drags a rectangle on one monitor; the result is returned in
 * physical pixels through SelectedRegion and DialogResult. The canvas works in device-independent
 * units, which are the monitor's pixel size divided by its Scale. Four dim panels surround the
 * selection, and a border and size badge mark it. Mouse down starts a drag and each move redraws
 * the selection. On release the selection is converted to pixels and clamped, then accepted unless
 * a side is under 16 pixels. Enter accepts the current selection; Escape or a right click cancels.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using BrideFen.Interop;
using BrideFen.Models;

namespace BrideFen.UI;

public partial class RegionSelectorWindow : Window
{
    private const uint SwpShowWindow = 0x0040;

    private readonly MonitorInfo _monitor;
    private readonly PixelRect? _initialRegion;
    private readonly double _scale;
    private readonly double _canvasWidth;
    private readonly double _canvasHeight;

    private bool _dragging;
    private Point _startPoint;
    private Point _currentPoint;
    private Rect _selection;

    public PixelRect? SelectedRegion { get; private set; }

    public RegionSelectorWindow(MonitorInfo monitor, PixelRect? initialRegion)
    {
        InitializeComponent();
        _monitor = monitor;
        _initialRegion = initialRegion;
        _scale = monitor.Scale;
        // For example, a 2560×1440 monitor at Scale 1.5 gives a canvas of about 1706.67×960 units.
        _canvasWidth = monitor.Bounds.Width / _scale;
        _canvasHeight = monitor.Bounds.Height / _scale;
        HintText.Text = $"在 {monitor.Title} 上拖拽选择区域 · Esc 取消";

        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        IntPtr hWnd = new WindowInteropHelper(this).Handle;
        // The window is placed with pixel coordinates through SetWindowPos so it covers the
        // monitor's pixel bounds exactly; HWND_TOPMOST keeps it above other windows.
        NativeMethods.SetWindowPos(hWnd, NativeMethods.HWND_TOPMOST,
            _monitor.Bounds.X, _monitor.Bounds.Y, _monitor.Bounds.Width, _monitor.Bounds.Height,
            SwpShowWindow);

        OverlayCanvas.Width = _canvasWidth;
        OverlayCanvas.Height = _canvasHeight;

        // Measuring with unbounded space gives DesiredSize before layout; the hint is centered but
        // kept at least 20 units from the left edge.
        HintBar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(HintBar, Math.Max(20, (_canvasWidth - HintBar.DesiredSize.Width) / 2));
        Canvas.SetTop(HintBar, 24);

        // A previous region is clamped to this monitor and converted to canvas units so it appears
        // preselected; if clamping leaves nothing, no selection is drawn.
        if (_initialRegion is { IsEmpty: false } initial)
        {
            var clamped = initial.ClampTo(_monitor.Bounds);
            if (!clamped.IsEmpty)
            {
                double relX = (clamped.X - _monitor.Bounds.X) / _scale;
                double relY = (clamped.Y - _monitor.Bounds.Y) / _scale;
                SetSelection(new Rect(relX, relY,
                    clamped.Width / _scale, clamped.Height / _scale));
            }
        }
        else
        {
            ShowFullDim();
        }

        // Activation and keyboard focus let Escape and Enter reach PreviewKeyDown without a click
        // first.
        Activate();
        Focus();
        Keyboard.Focus(this);
    }

    #region 拖拽事件

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var p = ClampToCanvas(e.GetPosition(OverlayCanvas));
        _dragging = true;
        _startPoint = p;
        _currentPoint = p;
        // Mouse capture keeps move and up events arriving even when the pointer leaves the window.
        CaptureMouse();
        e.Handled = true;
    }

    private void Window_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        _currentPoint = ClampToCanvas(e.GetPosition(OverlayCanvas));
        SetSelection(MakeRect(_startPoint, _currentPoint));
    }

    private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        ReleaseMouseCapture();

        // The release point is clamped and applied again so the final rectangle matches where the
        // button went up.
        _currentPoint = ClampToCanvas(e.GetPosition(OverlayCanvas));
        SetSelection(MakeRect(_startPoint, _currentPoint));

        var physical = GetPhysicalRegion(_selection);
        if (physical is null)
        {
            // A plain click, or a selection that converts below the minimum size, resets to full
            // dim and keeps the window open.
            ShowFullDim();
            return;
        }

        SelectedRegion = physical;
        DialogResult = true;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            // Enter accepts only a selection that already passes GetPhysicalRegion; otherwise the
            // key is left unhandled.
            var physical = GetPhysicalRegion(_selection);
            if (physical is not null)
            {
                SelectedRegion = physical;
                DialogResult = true;
                e.Handled = true;
            }
        }
    }

    private void Window_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        DialogResult = false;
        e.Handled = true;
    }

    #endregion

    #region 选区绘制

    private void SetSelection(Rect selection)
    {
        _selection = selection;

        double left = selection.X;
        double top = selection.Y;
        double right = selection.Right;
        double bottom = selection.Bottom;

        // The dim panels tile the canvas around the selection: full-width strips above and below
        // it, and side strips only as tall as the selection.
        SetRect(DimTop, 0, 0, _canvasWidth, top);
        SetRect(DimBottom, 0, bottom, _canvasWidth, Math.Max(0, _canvasHeight - bottom));
        SetRect(DimLeft, 0, top, left, Math.Max(0, selection.Height));
        SetRect(DimRight, right, top, Math.Max(0, _canvasWidth - right), Math.Max(0, selection.Height));

        Canvas.SetLeft(SelectionBorder, left);
        Canvas.SetTop(SelectionBorder, top);
        SelectionBorder.Width = Math.Max(0, selection.Width);
        SelectionBorder.Height = Math.Max(0, selection.Height);
        SelectionBorder.Visibility = Visibility.Visible;

        // The badge shows pixels rather than canvas units, so 200×100 units at Scale 1.25 reads
        // 250 × 125.
        int pw = (int)Math.Round(selection.Width * _scale);
        int ph = (int)Math.Round(selection.Height * _scale);
        SizeText.Text = $"{pw} × {ph}";
        SizeBadge.Visibility = Visibility.Visible;
        SizeBadge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        // The badge stays at least 8 units from both horizontal edges and sits above the
        // selection, moving inside its top when less than 8 units of room remain above.
        double badgeX = Math.Min(Math.Max(8, left), _canvasWidth - SizeBadge.DesiredSize.Width - 8);
        double badgeY = top - SizeBadge.DesiredSize.Height - 8;
        if (badgeY < 8)
        {
            badgeY = top + 8;
        }
        Canvas.SetLeft(SizeBadge, badgeX);
        Canvas.SetTop(SizeBadge, badgeY);
    }

    private void ShowFullDim()
    {
        // Rect.Empty makes GetPhysicalRegion return null, so Enter does nothing until a new drag.
        _selection = Rect.Empty;
        SetRect(DimTop, 0, 0, _canvasWidth, _canvasHeight);
        SetRect(DimBottom, 0, 0, 0, 0);
        SetRect(DimLeft, 0, 0, 0, 0);
        SetRect(DimRight, 0, 0, 0, 0);
        SelectionBorder.Visibility = Visibility.Collapsed;
        SizeBadge.Visibility = Visibility.Collapsed;
    }

    private static void SetRect(FrameworkElement element, double x, double y, double width, double height)
    {
        Canvas.SetLeft(element, x);
        Canvas.SetTop(element, y);
        element.Width = Math.Max(0, width);
        element.Height = Math.Max(0, height);
    }

    #endregion

    #region 坐标转换

    private Point ClampToCanvas(Point point)
    {
        double x = Math.Clamp(point.X, 0, _canvasWidth);
        double y = Math.Clamp(point.Y, 0, _canvasHeight);
        return new Point(x, y);
    }

    private static Rect MakeRect(Point a, Point b)
        => new Rect(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    private PixelRect? GetPhysicalRegion(Rect selection)
    {
        if (selection.IsEmpty || selection.Width <= 0 || selection.Height <= 0)
        {
            return null;
        }

        // Each value is scaled and rounded separately: at Scale 1.5, a selection at 10.3, 20 sized
        // 100×50 becomes 15, 30, 150×75 before the monitor origin is added.
        int x = (int)Math.Round(selection.X * _scale);
        int y = (int)Math.Round(selection.Y * _scale);
        int width = (int)Math.Round(selection.Width * _scale);
        int height = (int)Math.Round(selection.Height * _scale);

        var region = new PixelRect(_monitor.Bounds.X + x, _monitor.Bounds.Y + y, width, height)
            .ClampTo(_monitor.Bounds)
            .MakeEven();

        // The 16-pixel minimum is checked after ClampTo and MakeEven, so it applies to the region
        // actually returned.
        if (region.Width < 16 || region.Height < 16)
        {
            return null;
        }

        return region;
    }

    #endregion
}
