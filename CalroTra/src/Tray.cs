/*
 * Runs the tray icon. Its context menu forwards each action to App, and the items that need a
 * session are switched by SetSignedIn. SetUnread keeps the tooltip showing the unread count.
 * Notify shows a balloon that carries a one-shot click callback. NativeMethods exposes the GDI
 * call that the screenshot code uses to free bitmap handles.
 */
using System;
using System.Windows;
using System.Drawing;
using System.Windows.Media;
using System.Windows.Forms;

namespace CalroTra;

/// <summary>Иконка в трее с контекстным меню и баннерами.</summary>
public sealed class Tray : IDisposable
{
    private readonly App _app;
    private readonly NotifyIcon _icon;
    private readonly System.Windows.Forms.ToolStripMenuItem _autostart;
    private readonly ToolStripItem[] _sessionItems;
    private Action? _balloonClick;

    public Tray(App app)
    {
        _app = app;
        var menu = new ContextMenuStrip();
        var open = new System.Windows.Forms.ToolStripMenuItem("Открыть CalroTra", null, (_, _) => _app.ShowMain()) { Font = new System.Drawing.Font(System.Windows.Forms.Control.DefaultFont, System.Drawing.FontStyle.Bold) };
        var neu = new System.Windows.Forms.ToolStripMenuItem("Новая заявка", null, (_, _) => _app.NewTicket());
        // After toggling, the checkmark is read back from AutoStart rather than set to the
        // intended value, so a failed change shows truthfully.
        _autostart = new System.Windows.Forms.ToolStripMenuItem("Запускать при входе в Windows", null, (_, _) => { AutoStart.Set(!AutoStart.IsEnabled); _autostart.Checked = AutoStart.IsEnabled; });
        var logs = new System.Windows.Forms.ToolStripMenuItem("Отправить журнал в поддержку", null, (_, _) => _app.MainView?.SendLogs());
        var about = new System.Windows.Forms.ToolStripMenuItem("О программе", null, (_, _) => About());
        var logout = new System.Windows.Forms.ToolStripMenuItem("Выйти из учётной записи", null, (_, _) => _app.SignOut());
        var exit = new System.Windows.Forms.ToolStripMenuItem("Закрыть CalroTra", null, (_, _) => _app.ExitApp());
        menu.Items.AddRange(new ToolStripItem[] { open, neu, new ToolStripSeparator(), _autostart, logs, about, logout, new ToolStripSeparator(), exit });
        // Re-read on every opening, because autostart can change outside this menu.
        menu.Opening += (_, _) => _autostart.Checked = AutoStart.IsEnabled;

        // Only these items need a signed-in session; Open, Autostart, About and Exit stay enabled.
        _sessionItems = new ToolStripItem[] { neu, logs, logout };
        _icon = new NotifyIcon { Icon = LoadIcon(), Text = "CalroTra", Visible = true, ContextMenuStrip = menu };
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) _app.ShowMain(); };
        // The callback is cleared before it runs, so one balloon acts at most once; a newer Notify
        // replaces any callback still pending.
        _icon.BalloonTipClicked += (_, _) => { var a = _balloonClick; _balloonClick = null; a?.Invoke(); };
    }

    private static System.Drawing.Icon LoadIcon()
    {
        try
        {
            var uri = new Uri("pack://application:,,,/app.ico");
            var st = System.Windows.Application.GetResourceStream(uri);
            if (st != null) using (st.Stream) return new System.Drawing.Icon(st.Stream, System.Windows.Forms.SystemInformation.SmallIconSize);
        }
        catch { }
        // Used when the embedded icon is missing or fails to load, so the tray always gets some
        // icon.
        return System.Drawing.SystemIcons.Application;
    }

    public void SetSignedIn(bool on) { foreach (var it in _sessionItems) it.Enabled = on; }

    public void SetUnread(int count)
    {
        // Текст подсказки tray ограничен 63 символами в NotifyIcon
        var t = count > 0 ? $"CalroTra — непрочитанных: {count}" : "CalroTra";
        // With the current wording the text stays short (a count of 12 gives 28 characters), so
        // the cut acts only as a guard.
        _icon.Text = t.Length > 63 ? t.Substring(0, 63) : t;
    }

    public void Notify(string title, string text, Action? onClick)
    {
        _balloonClick = onClick;
        // Blank text becomes a single space, because ShowBalloonTip throws on empty tip text.
        _icon.ShowBalloonTip(8000, title, string.IsNullOrWhiteSpace(text) ? " " : text, ToolTipIcon.Info);
    }

    private void About()
    {
        System.Windows.MessageBox.Show(
            $"CalroTra {AppPaths.Version}\nСервер: {_app.Settings?.ServerUrl}\nДанные: {AppPaths.Data}\n\n© Rallerio IT Solutions",
            "О программе", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Hiding the icon before disposing removes it from the notification area at once.
    /// </summary>
    public void Dispose() { _icon.Visible = false; _icon.Dispose(); }
}

internal static class NativeMethods
{
    /// <summary>
    /// Frees a GDI object handle such as the one from Bitmap.GetHbitmap, returning false on
    /// failure.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr hObject);
}
