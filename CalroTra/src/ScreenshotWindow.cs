/*
 * Takes a screenshot of the whole virtual desktop and lets the user crop part of it, returning the
 * crop as PNG bytes. CaptureAsync minimizes the owner window and waits. It then grabs every screen
 * with GDI and turns the HBITMAP into a frozen WPF bitmap. It shows that bitmap, dimmed, in a
 * borderless topmost window that covers the desktop. Mouse drags draw the selection. Enter or a
 * finished drag calls Finish, which scales the rectangle to pixels, crops, encodes and closes.
 * CaptureAsync then returns ResultPng: null on Esc, on an empty crop or on any exception, which is
 * logged.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.IO;
using System.Windows.Controls;

namespace CalroTra;

public sealed class ScreenshotWindow : Window
{
    /// <summary>
    /// Set only by Finish when the pixel crop has positive size, so closing the window any other
    /// way leaves it null.
    /// </summary>
    public byte[]? ResultPng { get; private set; }
    private readonly BitmapSource _shot;
    private readonly Canvas _canvas = new();
    private readonly Rectangle _sel = new()
    {
        Stroke = new SolidColorBrush(Color.FromRgb(0x2F, 0x5B, 0xEA)), StrokeThickness = 2,
        Fill = new SolidColorBrush(Color.FromArgb(0x1E, 0x2F, 0x5B, 0xEA)), Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// Non-null only between mouse-down and mouse-up; MouseMove uses this to tell a drag from plain
    /// hovering.
    /// </summary>
    private Point? _start;

    private ScreenshotWindow(BitmapSource shot)
    {
        _shot = shot;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; Topmost = true; Cursor = Cursors.Cross;
        Left = SystemParameters.VirtualScreenLeft; Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth; Height = SystemParameters.VirtualScreenHeight;
        var grid = new Grid();
        // Stretch.Fill squeezes the pixel-sized shot into the window's DIP size, so on scaled
        // displays one DIP covers several pixels; Finish undoes this with a ratio.
        grid.Children.Add(new Image { Source = shot, Stretch = Stretch.Fill });
        // Not hit-testable, so clicks pass through the dimming layer to the canvas above it.
        grid.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(0x46, 0, 0, 0)), IsHitTestVisible = false });
        // A Transparent brush, unlike a null one, makes every point of the canvas receive mouse
        // events, even where nothing is drawn.
        _canvas.Background = Brushes.Transparent;
        _canvas.Children.Add(_sel);
        grid.Children.Add(_canvas);
        grid.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x1B, 0x24, 0x30)), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 8, 14, 8), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 24, 0, 0), IsHitTestVisible = false,
            Child = new System.Windows.Controls.TextBlock { Text = "Выделите область мышью  ·  Enter — весь экран  ·  Esc — отмена", Foreground = Brushes.White, FontSize = 14 }
        });
        Content = grid;

        // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving even if the pointer
        // leaves the canvas during the drag.
        _canvas.MouseLeftButtonDown += (_, e) => { _start = e.GetPosition(_canvas); _canvas.CaptureMouse(); _sel.Visibility = Visibility.Visible; Update(_start.Value); };
        _canvas.MouseMove += (_, e) => { if (_start != null) Update(e.GetPosition(_canvas)); };
        _canvas.MouseLeftButtonUp += (_, e) =>
        {
            if (_start == null) return;
            _canvas.ReleaseMouseCapture();
            var end = e.GetPosition(_canvas);
            // Rect(Point, Point) normalises the corners, so a drag in any direction works: a start
            // at (200,150) and an end at (50,100) give X=50, Y=100, W=150, H=50.
            var rect = new Rect(_start.Value, end);
            _start = null;
            // A drag under 5 DIP on either side counts as a stray click: the selection is hidden
            // and the window stays open for another try.
            if (rect.Width < 5 || rect.Height < 5) { _sel.Visibility = Visibility.Collapsed; return; }
            Finish(rect);
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
            // The whole window equals the whole virtual desktop, so Enter crops the full shot.
            if (e.Key == Key.Return) Finish(new Rect(0, 0, ActualWidth, ActualHeight));
        };
    }

    private void Update(Point p)
    {
        // The null-forgiving operator holds because callers run only after mouse-down has set
        // _start.
        var rect = new Rect(_start!.Value, p);
        Canvas.SetLeft(_sel, rect.X); Canvas.SetTop(_sel, rect.Y);
        _sel.Width = rect.Width; _sel.Height = rect.Height;
    }

    private void Finish(Rect dip)
    {
        // Pixel-per-DIP ratios. For a 3840-pixel shot in a 1920-DIP window, sx is 2, so a DIP
        // rectangle at X=100 with W=300 becomes X=200 with W=600.
        double sx = _shot.PixelWidth / ActualWidth, sy = _shot.PixelHeight / ActualHeight;
        var px = new Int32Rect(
            (int)Math.Max(0, Math.Round(dip.X * sx)), (int)Math.Max(0, Math.Round(dip.Y * sy)),
            (int)Math.Round(dip.Width * sx), (int)Math.Round(dip.Height * sy));
        // Rounding can push the rectangle past the bitmap edge, so it is clipped. With X=3700 and
        // W=200 on a 3840-pixel shot, the width becomes 140.
        px.Width = Math.Min(px.Width, _shot.PixelWidth - px.X);
        px.Height = Math.Min(px.Height, _shot.PixelHeight - px.Y);
        // When nothing is left after clipping, no PNG is made and the window still closes, so the
        // caller gets null.
        if (px.Width > 0 && px.Height > 0)
        {
            var cropped = new CroppedBitmap(_shot, px);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(cropped));
            using var ms = new MemoryStream();
            enc.Save(ms);
            ResultPng = ms.ToArray();
        }
        Close();
    }

    /// <summary>Снимает ВСЕ экраны (виртуальный рабочий стол) и даёт выделить область.</summary>
    public static async Task<byte[]?> CaptureAsync(Window owner)
    {
        // окно, из которого запустили снимок, скрываем — иначе попадёт в кадр
        var prev = owner.WindowState;
        owner.WindowState = WindowState.Minimized;
        await Task.Delay(400);
        try
        {
            // Monitors left of or above the primary one give negative Left/Top; copying from those
            // source coordinates to (0,0) puts the desktop's top-left corner at the bitmap origin.
            var bounds = System.Windows.Forms.SystemInformation.VirtualScreen;
            BitmapSource bmp;
            using (var screen = new System.Drawing.Bitmap(bounds.Width, bounds.Height))
            {
                using (var g = System.Drawing.Graphics.FromImage(screen))
                    g.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, screen.Size);
                // GetHbitmap creates a GDI object that the caller owns; the finally block frees it
                // even if the conversion throws.
                var h = screen.GetHbitmap();
                try
                {
                    bmp = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                        h, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                }
                finally { NativeMethods.DeleteObject(h); }
                // A frozen bitmap is read-only and can be used from any thread.
                bmp.Freeze();
            }
            var w = new ScreenshotWindow(bmp);
            // ShowDialog blocks until the window closes, so ResultPng is final when it is read.
            w.ShowDialog();
            return w.ResultPng;
        }
        catch (Exception e) { Core.Log.Warn("screenshot", e); return null; }
        finally
        {
            // An owner that was already minimized is brought back as Normal rather than left
            // minimized, so the user sees the app after capture.
            owner.WindowState = prev == WindowState.Minimized ? WindowState.Normal : prev;
            owner.Activate();
        }
    }
}
