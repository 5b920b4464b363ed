/*
 * Shows a notification-area icon whose tooltip, toggle menu item and balloon notices reflect state
 * supplied by the caller. The constructor builds the menu and icon and makes the icon visible
 * immediately. User actions are only forwarded as events, and subscribers decide what to do with
 * them. Update and ShowStatusNotice do nothing after Dispose, which hides the icon and releases it
 * exactly once. All displayed text is first collapsed to single spaces and cut to a fixed length.
 */
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace BelriRel.App.Services;

/// <summary>
/// Carries the title, message and severity of one tray notice; all three values are set only by the
/// constructor.
/// </summary>
internal sealed class DesktopTrayNoticeEventArgs : EventArgs
{
    public DesktopTrayNoticeEventArgs(string title, string message, DesktopTrayNoticeKind kind)
    {
        Title = title;
        Message = message;
        Kind = kind;
    }

    public string Title { get; }
    public string Message { get; }
    public DesktopTrayNoticeKind Kind { get; }
}

internal enum DesktopTrayNoticeKind
{
    Info,
    Warning,
    Error
}

/// <summary>
/// A small System.Windows.Forms notification-area icon with a context menu: double-click
/// or a balloon click opens the application, and the menu offers toggle, diagnostics and exit commands.
/// </summary>
internal sealed class DesktopTray : IDisposable
{
    /// <summary>
    /// Serves as the length limit for both the tooltip text and the balloon title.
    /// </summary>
    private const int MaxTooltipLength = 63;
    private const int MaxBalloonTextLength = 255;
    private readonly Icon _icon;
    private readonly NotifyIcon _notifyIcon;
    private readonly ContextMenuStrip _menu;
    private readonly ToolStripMenuItem _toggleItem;
    /// <summary>
    /// Holds 0 while the tray is live and 1 once Dispose has run; it is read with Volatile and set
    /// with Interlocked so cleanup happens only once.
    /// </summary>
    private int _disposed;

    public DesktopTray()
    {
        _icon = LoadApplicationIcon();

        _toggleItem = new ToolStripMenuItem("Подключить");
        _toggleItem.Click += (_, _) => ToggleRequested?.Invoke(this, EventArgs.Empty);

        var openItem = new ToolStripMenuItem("Открыть BELRIREL");
        // The bold item marks Open as the main action, the same action that a double-click on the
        // icon performs.
        openItem.Font = new Font(openItem.Font, System.Drawing.FontStyle.Bold);
        openItem.Click += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);

        var diagnosticsItem = new ToolStripMenuItem("Диагностика");
        diagnosticsItem.Click += (_, _) => DiagnosticsRequested?.Invoke(this, EventArgs.Empty);

        var exitItem = new ToolStripMenuItem("Выйти");
        exitItem.Click += (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty);

        _menu = new ContextMenuStrip();
        _menu.Items.Add(openItem);
        _menu.Items.Add(_toggleItem);
        _menu.Items.Add(diagnosticsItem);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(exitItem);

        _notifyIcon = new NotifyIcon
        {
            Icon = _icon,
            Text = "BELRIREL",
            ContextMenuStrip = _menu,
            Visible = true
        };
        _notifyIcon.DoubleClick += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
        _notifyIcon.BalloonTipClicked += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? OpenRequested;
    public event EventHandler? ToggleRequested;
    public event EventHandler? DiagnosticsRequested;
    public event EventHandler? ExitRequested;

    /// <summary>
    /// When profileName is blank, the tooltip shows a placeholder instead of the profile; a
    /// combined text longer than 63 characters is cut to 62 characters plus an ellipsis.
    /// </summary>
    public void Update(string phaseLabel, string profileName, string toggleLabel, bool canToggle)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        var profile = string.IsNullOrWhiteSpace(profileName) ? "профиль не выбран" : profileName.Trim();
        _notifyIcon.Text = TrimTooltip($"BELRIREL · {phaseLabel} · {profile}");
        // A blank label falls back to the constructor's default text, so the item is never left
        // empty.
        _toggleItem.Text = string.IsNullOrWhiteSpace(toggleLabel) ? "Подключить" : toggleLabel.Trim();
        _toggleItem.Enabled = canToggle;
    }

    public void ShowBackgroundNotice()
    {
        ShowStatusNotice(
            "BELRIREL продолжает работать",
            "Открыть приложение можно двойным щелчком по значку в трее.",
            DesktopTrayNoticeKind.Info);
    }

    public void ShowStatusNotice(string title, string message, DesktopTrayNoticeKind kind)
    {
        // A blank message shows nothing, while a blank title is still allowed.
        if (Volatile.Read(ref _disposed) != 0 || string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        _notifyIcon.BalloonTipTitle = TrimText(title, MaxTooltipLength);
        _notifyIcon.BalloonTipText = TrimText(message, MaxBalloonTextLength);
        // Warning and Error get matching balloon icons, and Info or any other value uses the
        // information icon.
        _notifyIcon.BalloonTipIcon = kind switch
        {
            DesktopTrayNoticeKind.Warning => ToolTipIcon.Warning,
            DesktopTrayNoticeKind.Error => ToolTipIcon.Error,
            _ => ToolTipIcon.Info
        };
        // 4,000 ms is only the requested display time; Windows may decide how long the balloon
        // actually stays visible.
        _notifyIcon.ShowBalloonTip(4_000);
    }

    public void Dispose()
    {
        // Exchange returns the previous flag, so a second call sees 1 and returns without
        // releasing anything twice.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // The icon is hidden first, so it leaves the notification area before the NotifyIcon is
        // released.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _menu.Dispose();
        _icon.Dispose();
    }

    private static Icon LoadApplicationIcon()
    {
        try
        {
            // The clone stays usable after the using block disposes the extracted icon.
            using var extracted = Icon.ExtractAssociatedIcon(
                Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "BelriRel.App.exe"));
            if (extracted is not null)
            {
                return (Icon)extracted.Clone();
            }
        }
        catch (Exception ex)
        {
            AppLog.Warning("Tray icon could not be loaded from the application.", ex);
        }

        // Returns a copy of the system icon, so Dispose can release _icon without touching the
        // shared system icon.
        return (Icon)SystemIcons.Application.Clone();
    }

    private static string TrimTooltip(string value) => TrimText(value, MaxTooltipLength);

    private static string TrimText(string value, int maxLength)
    {
        // Splitting with null separators breaks the text at any whitespace, and joining with
        // single spaces turns line breaks and runs of spaces into one space; for example, "a", a
        // newline, two spaces and "b" become "a b".
        value = string.Join(" ", value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Text that is too long keeps maxLength - 1 characters plus one ellipsis, so the result is
        // exactly maxLength long; for example, 70 characters with a limit of 63 become 62
        // characters plus the ellipsis.
        return value.Length <= maxLength ? value : value[..(maxLength - 1)] + "…";
    }
}
