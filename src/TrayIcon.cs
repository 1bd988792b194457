using System;
using System.Drawing;
using System.Windows;
using WinFormsIcon = System.Windows.Forms.NotifyIcon;
using WinFormsMenu = System.Windows.Forms.ContextMenuStrip;

namespace ZenneTro;

/// <summary>
/// System tray иконка. Сворачивание приложения в трей:
///  • при сворачивании окно убирается с панели задач, а в трее появляется значок;
///  • контекст-меню значка: «Открыть» и «Выход».
///
/// Двойной клик по tray — открывает окно в том состоянии, в котором оно было до скрытия
/// (Normal / Maximized).
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly WinFormsIcon _notify;
    private readonly Window _window;
    private WindowState _lastShownState;

    /// <summary>
    /// _lastShownState starts as WindowState.Normal (the enum default) and changes only to
    /// Maximized here, so a window that opens minimized is restored as Normal.
    /// </summary>
    public TrayIcon(Window window)
    {
        _window = window;
        // Запомним текущее состояние как «то, куда вернуться».
        if (window.WindowState == WindowState.Maximized)
            _lastShownState = WindowState.Maximized;

        _notify = new WinFormsIcon
        {
            Text    = "ВАРЯГ LIVE",
            Visible = false,
            Icon    = LoadIcon(),
        };

        var menu = new WinFormsMenu();
        menu.Items.Add("Открыть", null, (_, _) => Restore());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        // Shutdown is marshalled to the window's dispatcher because WPF's Application may only be
        // called on the thread that owns it.
        menu.Items.Add("Выход",   null, (_, _) =>
            window.Dispatcher.Invoke(() => System.Windows.Application.Current.Shutdown()));
        _notify.ContextMenuStrip = menu;
        _notify.DoubleClick += (_, _) => Restore();

        window.StateChanged += OnStateChanged;
        // Disposing on Closed removes the tray icon together with the window, so no stale icon
        // stays in the tray after exit.
        window.Closed       += (_, _) => Dispose();
    }

    /// <summary>
    /// Прячет свёрнутое окно в трей и возвращает его на панель задач при разворачивании.
    /// </summary>
    private void OnStateChanged(object? sender, EventArgs e)
    {
        // Запоминаем Normal / Maximized, чтобы Restore мог вернуть в нужное состояние.
        if (_window.WindowState != WindowState.Minimized)
            _lastShownState = _window.WindowState;

        // The last shown state is saved before this branch, so a later Restore brings back Normal
        // or Maximized, never Minimized.
        if (_window.WindowState == WindowState.Minimized)
        {
            // Свернули — прячем в трей.
            _window.ShowInTaskbar = false;
            _notify.Visible       = true;
        }
        else
        {
            _notify.Visible       = false;
            _window.ShowInTaskbar = true;
        }
    }

    public void Restore()
    {
        // Invoke lets Restore run from any thread, including the one raising the WinForms menu and
        // double-click events.
        _window.Dispatcher.Invoke(() =>
        {
            _window.Show();
            // Show comes first, because a window hidden from the taskbar has to be shown before
            // its state change and activation take effect.
            _window.WindowState   = _lastShownState;
            _window.ShowInTaskbar = true;
            _window.Activate();
            _notify.Visible       = false;
        });
    }

    public void Notify(string title, string message)
    {
        // Balloon failures are swallowed on purpose, so a notice never interrupts the caller.
        try
        {
            _notify.BalloonTipTitle = title;
            _notify.BalloonTipText  = message;
            _notify.BalloonTipIcon  = System.Windows.Forms.ToolTipIcon.Info;
            _notify.ShowBalloonTip(5000);
        }
        catch { }
    }

    /// <summary>
    /// The order is the loose file beside the exe, then the icon embedded in the exe, then the
    /// stock application icon. Any exception falls through to the stock icon, so this never returns
    /// null.
    /// </summary>
    private static Icon LoadIcon()
    {
        try
        {
            // Прямой путь — рядом с exe: Resources\app.ico.
            string local = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", "app.ico");
            if (System.IO.File.Exists(local))
                return new Icon(local);
            // Fallback — встроенный ресурс самого exe.
            string? exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe))
            {
                var fromExe = Icon.ExtractAssociatedIcon(exe);
                if (fromExe is not null) return fromExe;
            }
        }
        catch { }
        return SystemIcons.Application;
    }

    public void Dispose()
    {
        try { _notify.Visible = false; _notify.Dispose(); }
        catch { }
    }
}
