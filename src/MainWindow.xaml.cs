/*
 * Hosts the main WPF window, which forwards button, tray menu and selection events to one
 * MainViewModel. The window itself handles only what the view model does not: the password box,
 * file dialogs, opening the browser or an installer, and whether the window is visible. The
 * constructor connects the tray's events to the view model, and the view model's tray-related
 * changes back to the tray, and it subscribes to system network address changes. Closing or
 * minimizing may hide the window instead, unless ExitApplication set _exiting or the session is
 * ending. OnClosed releases the network subscription, the view model, the tray and the agent
 * client.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using BelriRel.App.Services;
using BelriRel.App.ViewModels;
using Microsoft.Win32;

namespace BelriRel.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Kept as a field so OnClosed can dispose it after disposing the view model that was given it.
    /// </summary>
    private readonly AccountAgentClient _agent = new();
    private readonly MainViewModel _viewModel;
    private readonly DesktopTray _tray = new();
    /// <summary>
    /// Set only by ExitApplication, so OnClosing lets that close go through instead of hiding to
    /// the tray.
    /// </summary>
    private bool _exiting;

    public MainWindow()
    {
        InitializeComponent();

        _viewModel = new MainViewModel(_agent, new ControlPipeClient(), new DesktopPreferencesService());
        DataContext = _viewModel;

        _tray.OpenRequested += (_, _) => ShowFromTray();
        _tray.ToggleRequested += async (_, _) => await _viewModel.ToggleConnectionAsync();
        _tray.DiagnosticsRequested += async (_, _) => await CreateDiagnosticsAsync(fromTray: true);
        _tray.ExitRequested += (_, _) => ExitApplication();
        // The view model decides when a tray notice is needed; the window only passes its title,
        // message and kind on to the tray.
        _viewModel.TrayNoticeRequested += (_, notice) => _tray.ShowStatusNotice(notice.Title, notice.Message, notice.Kind);
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // A static system event, so it is removed in OnClosed; without that, the static handler
        // would keep this window reachable.
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;

        // A start-minimized launch begins minimized and off the taskbar, and OnLoaded then hides
        // the window completely.
        if (App.StartMinimizedRequested)
        {
            ShowInTaskbar = false;
            WindowState = WindowState.Minimized;
        }

        // StartAsync is run from OnLoaded, after the window has loaded, not from the constructor.
        Loaded += OnLoaded;
    }

    public void ShowFromTray()
    {
        // Restores the taskbar entry that HideToTray removed.
        ShowInTaskbar = true;
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        // Turning Topmost on and straight off brings the window in front of other windows without
        // leaving it pinned on top.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Runs after the window has loaded minimized, so a start-minimized launch ends with only
        // the tray icon showing.
        if (App.StartMinimizedRequested)
            Hide();
        // The tray gets its first state before StartAsync runs; later changes reach it through
        // OnViewModelPropertyChanged.
        UpdateTray();
        await _viewModel.StartAsync();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the four properties the tray displays cause a refresh; changes to any other
        // property are ignored.
        if (e.PropertyName is nameof(MainViewModel.PhaseLabel) or nameof(MainViewModel.ProfileName)
            or nameof(MainViewModel.ToggleLabel) or nameof(MainViewModel.CanToggle))
        {
            UpdateTray();
        }
    }

    private void UpdateTray() =>
        _tray.Update(_viewModel.PhaseLabel, _viewModel.ProfileName, _viewModel.ToggleLabel, _viewModel.CanToggle);

    /// <summary>
    /// The event arrives on a background thread, so the view model call is queued on the UI
    /// dispatcher; it is not awaited, and the handler returns at once.
    /// </summary>
    private void OnNetworkAddressChanged(object? sender, EventArgs e) =>
        Dispatcher.InvokeAsync(_viewModel.NotifyNetworkChangedAsync);

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        // IsVisible skips windows that are already hidden, such as on the start-minimized path;
        // while the session is ending, the minimized window is left as it is.
        if (WindowState == WindowState.Minimized && IsVisible && _viewModel.MinimizeToTray && !App.IsSessionEnding)
            HideToTray();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Only a user close with CloseToTray on becomes a hide; an explicit exit or a session end
        // closes the window for real.
        if (!_exiting && !App.IsSessionEnding && _viewModel.CloseToTray)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        _viewModel.Dispose();
        _tray.Dispose();
        // DisposeAsync cannot be awaited in this synchronous override, so its ValueTask is turned
        // into a Task and discarded, and closing does not wait for it.
        _ = _agent.DisposeAsync().AsTask();
        base.OnClosed(e);
    }

    private void HideToTray()
    {
        Hide();
        ShowInTaskbar = false;
        // The tray shows its background notice every time the window is hidden this way.
        _tray.ShowBackgroundNotice();
    }

    private void ExitApplication()
    {
        // Must be set before Close, or OnClosing would cancel the close and hide the window
        // instead.
        _exiting = true;
        Close();
        // After the window has closed, the application is ended explicitly.
        Application.Current.Shutdown();
    }

    private static void OpenInBrowser(string url)
    {
        // Empty or whitespace URLs are ignored without any message.
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            // UseShellExecute hands the URL to the shell, which opens it with the default handler;
            // without it, the URL would be treated as a path to an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            // Failures are only logged; no error is set on the view model.
            AppLog.Warning("A link could not be opened in the browser.", exception);
        }
    }

    private async Task CreateDiagnosticsAsync(bool fromTray)
    {
        // A tray notice with the diagnostics path appears only when collection succeeded and the
        // request came from the tray; the settings button shows no tray notice.
        if (await _viewModel.CreateDiagnosticsAsync() && fromTray)
            _tray.ShowStatusNotice("Диагностика собрана", _viewModel.DiagnosticsPath, DesktopTrayNoticeKind.Info);
    }

    // VPN
    private async void ConnectConfig_Click(object sender, RoutedEventArgs e) => await _viewModel.ConnectSelectedConfigAsync();

    private async void Disconnect_Click(object sender, RoutedEventArgs e) => await _viewModel.DisconnectAsync();

    private async void ImportProfile_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A null result from the picker does nothing; a picked profile is connected straight
            // away.
            if (await ProfilePicker.PickAsync() is { } profile)
                await _viewModel.ConnectProfileAsync(profile);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // Only data, I/O and access errors are caught and shown as the view model's error
            // text; other exception types are not caught here.
            _viewModel.ErrorMessage = exception.Message;
        }
    }

    private async void RoutingFlag_Click(object sender, RoutedEventArgs e) => await _viewModel.SaveRoutingSettingsAsync();

    /// <summary>
    /// The routing window shares this view model and blocks until it is closed.
    /// </summary>
    private void OpenRouting_Click(object sender, RoutedEventArgs e) => new RoutingWindow(_viewModel) { Owner = this }.ShowDialog();

    private async void SaveRoom_Click(object sender, RoutedEventArgs e) => await _viewModel.SaveQwdttRoomAsync();

    private async void RefreshConfigs_Click(object sender, RoutedEventArgs e) => await _viewModel.RefreshConfigsAsync();

    // Account
    private async void NewCaptcha_Click(object sender, RoutedEventArgs e) => await _viewModel.LoadCaptchaAsync();

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // The password is read from the PasswordBox itself and cleared only on success, so a
        // failed attempt can be retried without retyping.
        if (await _viewModel.SignInAsync(PasswordInput.Password))
            PasswordInput.Clear();
    }

    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        if (await _viewModel.RegisterAsync(PasswordInput.Password))
            PasswordInput.Clear();
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e) => await _viewModel.SignOutAsync();

    private async void LinkTelegram_Click(object sender, RoutedEventArgs e)
    {
        // The deep link is opened only after the view model reports that creating it succeeded.
        if (await _viewModel.CreateTelegramLinkAsync())
            OpenInBrowser(_viewModel.TelegramDeepLink);
    }

    // Purchases
    private async void BuyPlan_Click(object sender, RoutedEventArgs e) => await OpenPaymentAsync(_viewModel.BuyPlanAsync());

    private async void Renew_Click(object sender, RoutedEventArgs e) => await OpenPaymentAsync(_viewModel.RenewSelectedConfigAsync());

    private async void BuyAddon_Click(object sender, RoutedEventArgs e) => await OpenPaymentAsync(_viewModel.BuyQwdttAddonAsync());

    /// <summary>
    /// Each purchase handler passes in a view model task that is already running; the payment URL
    /// is opened only when that task returns true.
    /// </summary>
    private async Task OpenPaymentAsync(Task<bool> created)
    {
        if (await created)
            OpenInBrowser(_viewModel.PaymentUrl);
    }

    /// <summary>
    /// Opens the payment URL currently held by the view model again.
    /// </summary>
    private void OpenPayment_Click(object sender, RoutedEventArgs e) => OpenInBrowser(_viewModel.PaymentUrl);

    private async void CheckPayment_Click(object sender, RoutedEventArgs e) => await _viewModel.CheckPaymentAsync();

    // Notifications
    private async void RefreshNotifications_Click(object sender, RoutedEventArgs e) => await _viewModel.LoadNotificationsAsync();

    private async void MarkNotificationsRead_Click(object sender, RoutedEventArgs e) => await _viewModel.MarkNotificationsReadAsync();

    private async void DeleteReadNotifications_Click(object sender, RoutedEventArgs e) => await _viewModel.DeleteReadNotificationsAsync();

    // Support
    private async void RefreshTickets_Click(object sender, RoutedEventArgs e) => await _viewModel.LoadSupportTicketsAsync();

    private async void Tickets_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A selection change that leaves no ticket selected loads nothing.
        if (_viewModel.SelectedTicket is not null)
            await _viewModel.OpenSelectedTicketAsync();
    }

    private async void CreateTicket_Click(object sender, RoutedEventArgs e) => await _viewModel.CreateTicketAsync();

    private async void Reply_Click(object sender, RoutedEventArgs e) => await _viewModel.ReplyAsync();

    private async void CloseTicket_Click(object sender, RoutedEventArgs e) => await _viewModel.SetTicketClosedAsync(true);

    private async void ReopenTicket_Click(object sender, RoutedEventArgs e) => await _viewModel.SetTicketClosedAsync(false);

    private async void UploadAttachment_Click(object sender, RoutedEventArgs e)
    {
        // One existing file at a time; cancelling the dialog uploads nothing.
        var dialog = new OpenFileDialog { Title = "Выберите файл", CheckFileExists = true, Multiselect = false };
        if (dialog.ShowDialog(this) == true)
            await _viewModel.UploadAttachmentAsync(dialog.FileName);
    }

    private async void DownloadAttachment_Click(object sender, RoutedEventArgs e)
    {
        // With no attachment selected, the handler returns before any dialog appears; the
        // attachment's own file name is offered as the save name.
        if (_viewModel.SelectedAttachment is not { } attachment) return;
        var dialog = new SaveFileDialog { Title = "Сохранить вложение", FileName = attachment.FileName };
        if (dialog.ShowDialog(this) == true)
            await _viewModel.DownloadAttachmentAsync(dialog.FileName);
    }

    // Settings
    private async void Diagnostics_Click(object sender, RoutedEventArgs e) => await CreateDiagnosticsAsync(fromTray: false);

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e) => await _viewModel.CheckForUpdateAsync();

    private async void DownloadUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The installer is started only when the download reports success.
        if (!await _viewModel.DownloadUpdateAsync()) return;
        try
        {
            Process.Start(new ProcessStartInfo(_viewModel.UpdatePath) { UseShellExecute = true });
            // The app exits right after the installer starts; if starting it throws,
            // ExitApplication is skipped and the error is logged and shown.
            ExitApplication();
        }
        catch (Exception exception)
        {
            AppLog.Warning("The downloaded installer could not be started.", exception);
            _viewModel.ErrorMessage = exception.Message;
        }
    }
}
