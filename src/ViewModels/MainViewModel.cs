using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using BelriRel.App.Models;
using BelriRel.App.Services;

namespace BelriRel.App.ViewModels;

/// <summary>
/// The main window's state and actions. It touches no WPF or Windows Forms type: the window
/// keeps dialogs, the browser, the installer and the tray, and calls the methods here.
/// </summary>
internal sealed class MainViewModel : INotifyPropertyChanged, IDisposable
{
    private static readonly TimeSpan ServicePollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan PaymentPollInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// 120 attempts at 5 seconds each means a new payment is polled for about 10 minutes.
    /// </summary>
    private const int PaymentPollAttempts = 120;

    private readonly AccountAgentClient _agent;
    private readonly ISupportClient _support;
    private readonly ControlPipeClient _service;
    private readonly DesktopPreferencesService _preferences;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Allows one service call at a time, so the poll and the user's actions apply their replies in
    /// turn.
    /// </summary>
    private readonly SemaphoreSlim _serviceGate = new(1, 1);
    private ImportedProfile? _lastProfile;
    /// <summary>
    /// Stays false until the first state is applied, so no tray notice is shown for the state found
    /// at start.
    /// </summary>
    private bool _stateSeen;
    /// <summary>
    /// The revision last received with the room link; it is sent back when the link is saved.
    /// </summary>
    private string _qwdttRoomRevision = string.Empty;
    private List<string> _smartRoutes = new();

    private string _statusMessage = string.Empty;
    private string _errorMessage = string.Empty;
    private bool _serviceAvailable;
    private string _phase = string.Empty;
    private string _phaseLabel = "Проверка службы…";
    private string _profileName = string.Empty;
    private string _lastError = string.Empty;
    private string _notice = string.Empty;
    private string _healthDetail = string.Empty;
    private bool _closeToTray;
    private bool _minimizeToTray;
    private bool _showConnectionNotifications;
    private bool _launchAtSignIn;
    private string _diagnosticsPath = string.Empty;
    private bool _isSignedIn;
    private string _email = string.Empty;
    private string _loginEmail = string.Empty;
    private string _captchaCode = string.Empty;
    private byte[]? _captchaImage;
    private string _telegramStatus = string.Empty;
    private string _telegramCommand = string.Empty;
    private string _telegramDeepLink = string.Empty;
    private VpnConfigItem? _selectedConfig;
    private string _qwdttRoomLink = string.Empty;
    private bool _smartRoutingEnabled;
    private bool _splitTunnelingEnabled;
    private bool _bypassEnabled;
    private SplitAppItem? _selectedSplitApplication;
    private string _routesSummary = string.Empty;
    private ProductPlan? _selectedPlan;
    private string _newConfigName = string.Empty;
    private bool _buyWithQwdtt;
    private RenewalOption? _selectedRenewalOption;
    private string _paymentUrl = string.Empty;
    private string _pendingPaymentId = string.Empty;
    private string _paymentStatus = string.Empty;
    private int _unreadCount;
    private SupportTicketItem? _selectedTicket;
    private SupportTicketItem? _currentTicket;
    private SupportAttachmentItem? _selectedAttachment;
    private SupportCategoryOption _newTicketCategory;
    private string _newTicketSubject = string.Empty;
    private string _newTicketMessage = string.Empty;
    private string _replyMessage = string.Empty;
    private int _supportUnreadCount;
    private bool _updateAvailable;
    private string _updateVersion = string.Empty;
    private int _updateProgress;
    private string _updateProgressMessage = string.Empty;
    private string _updatePath = string.Empty;

    public MainViewModel(AccountAgentClient agent, ControlPipeClient service, DesktopPreferencesService preferences)
    {
        _agent = agent;
        // The same agent serves as the support client; support calls go through the interface.
        _support = agent;
        _service = service;
        _preferences = preferences;

        // Tray options come from the stored snapshot. Launch at sign-in is read from the system
        // setting itself.
        var snapshot = preferences.Load();
        _closeToTray = snapshot.CloseToTray;
        _minimizeToTray = snapshot.MinimizeToTray;
        _showConnectionNotifications = snapshot.ShowConnectionNotifications;
        _launchAtSignIn = preferences.IsLaunchAtSignInEnabled();

        // Labels come from SupportTicketItem.CategoryLabel, so the picker shows the same names as
        // the ticket list. The first category is the default.
        SupportCategories = new[] { "connection", "config", "payment", "account", "application", "other" }
            .Select(id => new SupportCategoryOption(id, new SupportTicketItem { Category = id }.CategoryLabel))
            .ToList();
        _newTicketCategory = SupportCategories[0];
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<DesktopTrayNoticeEventArgs>? TrayNoticeRequested;

    /// <summary>
    /// ToString(3) gives major.minor.build; "0.0.0" is used when the assembly has no version. The
    /// value is sent with update checks and tickets.
    /// </summary>
    public string AppVersion { get; set; } =
        typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public string StatusMessage { get => _statusMessage; private set => Set(ref _statusMessage, value); }
    public string ErrorMessage { get => _errorMessage; set => Set(ref _errorMessage, value); }

    // VPN service
    public bool ServiceAvailable
    {
        get => _serviceAvailable;
        // CanToggle depends on this value, so it is raised only when this value changes.
        private set { if (Set(ref _serviceAvailable, value)) OnPropertyChanged(nameof(CanToggle)); }
    }

    public string Phase
    {
        get => _phase;
        private set
        {
            if (!Set(ref _phase, value)) return;
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(ToggleLabel));
        }
    }

    public string PhaseLabel { get => _phaseLabel; private set => Set(ref _phaseLabel, value); }
    public string ProfileName { get => _profileName; private set => Set(ref _profileName, value); }
    public string LastError { get => _lastError; private set => Set(ref _lastError, value); }
    public string Notice { get => _notice; private set => Set(ref _notice, value); }
    public string HealthDetail { get => _healthDetail; private set => Set(ref _healthDetail, value); }
    /// <summary>
    /// "connecting" counts as connected, so the toggle disconnects an attempt that is still in
    /// progress.
    /// </summary>
    public bool IsConnected => Phase is "connected" or "connecting";
    public string ToggleLabel => IsConnected ? "Отключить" : "Подключить";
    public bool CanToggle => ServiceAvailable;

    // Preferences and diagnostics
    public bool CloseToTray
    {
        get => _closeToTray;
        set { if (Set(ref _closeToTray, value)) SavePreference(() => _preferences.SaveCloseToTray(value)); }
    }

    public bool MinimizeToTray
    {
        get => _minimizeToTray;
        set { if (Set(ref _minimizeToTray, value)) SavePreference(() => _preferences.SaveMinimizeToTray(value)); }
    }

    public bool ShowConnectionNotifications
    {
        get => _showConnectionNotifications;
        set { if (Set(ref _showConnectionNotifications, value)) SavePreference(() => _preferences.SaveConnectionNotifications(value)); }
    }

    public bool LaunchAtSignIn
    {
        get => _launchAtSignIn;
        set
        {
            // The field changes only if the system setting was written. PropertyChanged is raised
            // either way, so a bound control falls back to the stored value after a failure.
            if (SavePreference(() => _preferences.SetLaunchAtSignIn(value)))
                _launchAtSignIn = value;
            OnPropertyChanged();
        }
    }

    public string DiagnosticsPath { get => _diagnosticsPath; private set => Set(ref _diagnosticsPath, value); }

    // Account
    public bool IsSignedIn
    {
        get => _isSignedIn;
        private set
        {
            if (!Set(ref _isSignedIn, value)) return;
            OnPropertyChanged(nameof(IsSignedOut));
            OnPropertyChanged(nameof(AccountLabel));
        }
    }

    public bool IsSignedOut => !IsSignedIn;
    public string Email { get => _email; private set { if (Set(ref _email, value)) OnPropertyChanged(nameof(AccountLabel)); } }
    public string AccountLabel => IsSignedIn ? "Вход выполнен: " + Email : "Вход не выполнен";
    public string LoginEmail { get => _loginEmail; set => Set(ref _loginEmail, value); }
    public string CaptchaCode { get => _captchaCode; set => Set(ref _captchaCode, value); }
    public byte[]? CaptchaImage { get => _captchaImage; private set => Set(ref _captchaImage, value); }
    public string TelegramStatus { get => _telegramStatus; private set => Set(ref _telegramStatus, value); }
    public string TelegramCommand { get => _telegramCommand; private set => Set(ref _telegramCommand, value); }
    public string TelegramDeepLink { get => _telegramDeepLink; private set => Set(ref _telegramDeepLink, value); }

    // Configs, Обход БС and routing
    public ObservableCollection<VpnConfigItem> Configs { get; } = new();

    public VpnConfigItem? SelectedConfig
    {
        get => _selectedConfig;
        set
        {
            // A new config resets the renewal choice to that config's first option, or null if it
            // has none.
            if (Set(ref _selectedConfig, value))
                SelectedRenewalOption = value?.RenewalOptions.FirstOrDefault();
        }
    }

    public string QwdttRoomLink { get => _qwdttRoomLink; set => Set(ref _qwdttRoomLink, value); }
    public bool SmartRoutingEnabled { get => _smartRoutingEnabled; set => Set(ref _smartRoutingEnabled, value); }
    public bool SplitTunnelingEnabled { get => _splitTunnelingEnabled; set => Set(ref _splitTunnelingEnabled, value); }
    public bool BypassEnabled { get => _bypassEnabled; set => Set(ref _bypassEnabled, value); }
    public ObservableCollection<SplitAppItem> SplitApplications { get; } = new();
    public SplitAppItem? SelectedSplitApplication { get => _selectedSplitApplication; set => Set(ref _selectedSplitApplication, value); }
    public IReadOnlyList<string> SmartRoutes => _smartRoutes;
    public string RoutesSummary { get => _routesSummary; private set => Set(ref _routesSummary, value); }

    // Purchases
    public ObservableCollection<ProductPlan> Plans { get; } = new();
    public ProductPlan? SelectedPlan { get => _selectedPlan; set => Set(ref _selectedPlan, value); }
    public string NewConfigName { get => _newConfigName; set => Set(ref _newConfigName, value); }
    public bool BuyWithQwdtt { get => _buyWithQwdtt; set => Set(ref _buyWithQwdtt, value); }
    public RenewalOption? SelectedRenewalOption { get => _selectedRenewalOption; set => Set(ref _selectedRenewalOption, value); }
    public string PaymentUrl { get => _paymentUrl; private set => Set(ref _paymentUrl, value); }
    public string PendingPaymentId { get => _pendingPaymentId; private set => Set(ref _pendingPaymentId, value); }
    public string PaymentStatus { get => _paymentStatus; private set => Set(ref _paymentStatus, value); }

    // Notifications
    public ObservableCollection<NotificationItem> Notifications { get; } = new();
    public int UnreadCount { get => _unreadCount; private set => Set(ref _unreadCount, value); }

    // Support
    public IReadOnlyList<SupportCategoryOption> SupportCategories { get; }
    public ObservableCollection<SupportTicketItem> SupportTickets { get; } = new();
    public ObservableCollection<SupportMessageItem> SupportMessages { get; } = new();
    public ObservableCollection<SupportAttachmentItem> SupportAttachments { get; } = new();
    public SupportTicketItem? SelectedTicket { get => _selectedTicket; set => Set(ref _selectedTicket, value); }
    public SupportTicketItem? CurrentTicket { get => _currentTicket; private set => Set(ref _currentTicket, value); }
    public SupportAttachmentItem? SelectedAttachment { get => _selectedAttachment; set => Set(ref _selectedAttachment, value); }
    public SupportCategoryOption NewTicketCategory { get => _newTicketCategory; set => Set(ref _newTicketCategory, value); }
    public string NewTicketSubject { get => _newTicketSubject; set => Set(ref _newTicketSubject, value); }
    public string NewTicketMessage { get => _newTicketMessage; set => Set(ref _newTicketMessage, value); }
    public string ReplyMessage { get => _replyMessage; set => Set(ref _replyMessage, value); }
    public int SupportUnreadCount { get => _supportUnreadCount; private set => Set(ref _supportUnreadCount, value); }

    // App update
    public bool UpdateAvailable { get => _updateAvailable; private set => Set(ref _updateAvailable, value); }
    public string UpdateVersion { get => _updateVersion; private set => Set(ref _updateVersion, value); }
    public int UpdateProgress { get => _updateProgress; private set => Set(ref _updateProgress, value); }
    public string UpdateProgressMessage { get => _updateProgressMessage; private set => Set(ref _updateProgressMessage, value); }
    public string UpdatePath { get => _updatePath; private set => Set(ref _updatePath, value); }

    /// <summary>Reads the service's and the agent's state, loads the account and starts polling.</summary>
    public async Task StartAsync()
    {
        // Order matters. Service state comes first, and the account state then decides between
        // loading the account and loading a captcha. Each RunAsync step reports its own error and
        // never throws, so a failed step does not stop the later ones.
        await RefreshServiceStateAsync();
        await RunAsync(async token => ApplyAccountState(await _agent.GetStateAsync(token)));
        await LoadRoutesAsync();
        if (IsSignedIn)
            await LoadAccountAsync();
        else
            await LoadCaptchaAsync();
        await CheckForUpdateAsync();
        // PendingPaymentId can be set here only by ApplyAccountState, from an unpaid payment the
        // agent remembers.
        if (!string.IsNullOrWhiteSpace(PendingPaymentId))
            PaymentStatus = "Есть неоплаченный платёж: проверьте оплату.";
        // Not awaited. The poll runs until Dispose cancels _lifetime.
        _ = PollServiceAsync(_lifetime.Token);
    }

    private async Task LoadAccountAsync()
    {
        await LoadConfigsAsync();
        await LoadProductsAsync();
        await LoadNotificationsAsync();
        await LoadSupportTicketsAsync();
        await LoadQwdttRoomAsync();
        await LoadTelegramAsync();
    }

    // ----- VPN service -----

    public async Task RefreshServiceStateAsync()
    {
        try
        {
            await CallServiceAsync(_service.GetStateAsync, _lifetime.Token);
        }
        catch (Exception exception)
        {
            // Failures after Dispose are not shown.
            if (_lifetime.IsCancellationRequested) return;
            ServiceAvailable = false;
            PhaseLabel = "Служба BELRIREL недоступна";
            LastError = exception.Message;
        }
    }

    public Task<bool> ConnectProfileAsync(ImportedProfile profile) =>
        RunAsync(token => ConnectCoreAsync(profile, token));

    public Task<bool> DisconnectAsync() =>
        RunAsync(token => CallServiceAsync(_service.DisconnectAsync, token));

    /// <summary>
    /// Reconnects the last profile the service accepted, if there is one. Otherwise the selected
    /// config is fetched again.
    /// </summary>
    public Task<bool> ToggleConnectionAsync() =>
        IsConnected ? DisconnectAsync()
        : _lastProfile is { } profile ? ConnectProfileAsync(profile)
        : ConnectSelectedConfigAsync();

    public async Task NotifyNetworkChangedAsync()
    {
        try
        {
            // An empty id is sent when no uplink is found.
            await CallServiceAsync(token => _service.NotifyNetworkChangedAsync(CurrentUplinkId(), token), _lifetime.Token);
        }
        catch (Exception exception) when (!_lifetime.IsCancellationRequested)
        {
            // Only logged. ErrorMessage is left alone, so a background network event never
            // replaces the user's error text.
            AppLog.Warning("The network change could not be reported to the service.", exception);
        }
    }

    private async Task ConnectCoreAsync(ImportedProfile profile, CancellationToken token)
    {
        // Copies are taken, so later edits to the route or application lists do not change what
        // this call sends. When a feature is off, an empty list is sent.
        var routes = SmartRoutingEnabled ? _smartRoutes.ToList() : new List<string>();
        var apps = SplitTunnelingEnabled ? SplitApplications.ToList() : new List<SplitAppItem>();
        await CallServiceAsync(t => _service.ConnectAsync(profile, CurrentUplinkId(), routes, apps, t), token);
        // Set only after the service accepted the profile. A failed connect keeps the previous
        // profile for the toggle.
        _lastProfile = profile;
    }

    private async Task CallServiceAsync(Func<CancellationToken, Task<ServiceState>> call, CancellationToken token)
    {
        // WaitAsync stays outside the try. If the wait is cancelled, nothing was taken, so nothing
        // is released.
        await _serviceGate.WaitAsync(token);
        try
        {
            ApplyState(await call(token));
        }
        finally
        {
            _serviceGate.Release();
        }
    }

    private void ApplyState(ServiceState state)
    {
        // Compared before Phase is assigned below; after that it would always be false.
        var changed = state.Phase != Phase;
        // Any successful reply marks the service available again after an outage.
        ServiceAvailable = true;
        Phase = state.Phase;
        ProfileName = state.Profile.Name;
        LastError = state.LastError;
        Notice = state.Notice;
        HealthDetail = state.Health.Detail;
        // An unknown phase is shown as the raw string the service sent.
        PhaseLabel = state.Phase switch
        {
            "connected" => "Подключено",
            "connecting" => "Подключение…",
            "disconnecting" => "Отключение…",
            "stopped" => "Отключено",
            "error" or "failed" => "Ошибка",
            _ => state.Phase
        };

        // Notices appear only when the phase changes and only after the first state. "connecting"
        // and "disconnecting" produce none.
        if (changed && _stateSeen && ShowConnectionNotifications)
        {
            var notice = state.Phase switch
            {
                "connected" => new DesktopTrayNoticeEventArgs("BELRIREL подключён", ProfileName, DesktopTrayNoticeKind.Info),
                "stopped" => new DesktopTrayNoticeEventArgs("BELRIREL отключён", "VPN-соединение закрыто.", DesktopTrayNoticeKind.Warning),
                "error" or "failed" => new DesktopTrayNoticeEventArgs("Ошибка BELRIREL", LastError, DesktopTrayNoticeKind.Error),
                _ => null
            };
            if (notice is not null)
                TrayNoticeRequested?.Invoke(this, notice);
        }
        _stateSeen = true;
    }

    /// <summary>The interface that carries the default route: what the service binds the tunnel to.</summary>
    internal static string CurrentUplinkId()
    {
        try
        {
            // Takes the first adapter that is up, is not loopback or tunnel, and has a gateway, in
            // enumeration order. Returns an empty string when none matches.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up
                                  && adapter.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                .FirstOrDefault(adapter => adapter.GetIPProperties().GatewayAddresses.Count > 0)?.Id ?? string.Empty;
        }
        catch (NetworkInformationException exception)
        {
            AppLog.Warning("Network interfaces could not be read.", exception);
            return string.Empty;
        }
    }

    private async Task PollServiceAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Waits first, because StartAsync has just refreshed. Cancellation during the wait
                // ends the loop.
                await Task.Delay(ServicePollInterval, token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // RefreshServiceStateAsync catches its own errors, so the loop keeps running while the
            // service is down.
            await RefreshServiceStateAsync();
        }
    }

    // ----- Preferences and diagnostics -----

    private bool SavePreference(Action save)
    {
        // Returns false on failure after logging it and showing the message. Callers decide
        // whether to keep the new value.
        try
        {
            save();
            return true;
        }
        catch (Exception exception)
        {
            AppLog.Warning("A desktop preference could not be saved.", exception);
            ErrorMessage = exception.Message;
            return false;
        }
    }

    public Task<bool> CreateDiagnosticsAsync() => RunAsync(async token =>
    {
        DiagnosticsPath = await DiagnosticBundleService.CreateAsync(token);
        StatusMessage = "Диагностика сохранена: " + DiagnosticsPath;
    });

    // ----- Account -----

    public Task<bool> LoadCaptchaAsync() => RunAsync(FetchCaptchaAsync);

    public Task<bool> SignInAsync(string password) => SignInCoreAsync(password, register: false);

    public Task<bool> RegisterAsync(string password) => SignInCoreAsync(password, register: true);

    /// <summary>
    /// Email and captcha are trimmed; the password is passed as given.
    /// </summary>
    private Task<bool> SignInCoreAsync(string password, bool register) => RunAsync(async token =>
    {
        AgentResponse response;
        try
        {
            response = register
                ? await _agent.RegisterAsync(LoginEmail.Trim(), password, CaptchaCode.Trim(), token)
                : await _agent.LoginAsync(LoginEmail.Trim(), password, CaptchaCode.Trim(), token);
        }
        catch (InvalidOperationException)
        {
            // A rejected attempt uses up the captcha, so a new one is loaded before the error is
            // rethrown to RunAsync. If this fetch fails, its exception replaces the original one.
            // Other exception types leave the old captcha in place.
            await FetchCaptchaAsync(token);
            throw;
        }
        ApplyAccountState(response);
        await LoadAccountAsync();
    });

    public Task<bool> SignOutAsync() => RunAsync(async token =>
    {
        await _agent.LogoutAsync(token);
        // Local state is cleared only after LogoutAsync succeeds. A failed logout leaves
        // everything as it was. Plans and routing settings are kept.
        IsSignedIn = false;
        Email = string.Empty;
        PendingPaymentId = string.Empty;
        PaymentStatus = TelegramStatus = TelegramCommand = TelegramDeepLink = QwdttRoomLink = string.Empty;
        CurrentTicket = null;
        // The non-generic IList lets one loop clear collections of different item types.
        foreach (var list in new System.Collections.IList[] { Configs, Notifications, SupportTickets, SupportMessages, SupportAttachments })
            list.Clear();
        UnreadCount = SupportUnreadCount = 0;
        await FetchCaptchaAsync(token);
    });

    private async Task FetchCaptchaAsync(CancellationToken token)
    {
        var response = await _agent.GetCaptchaAsync(token);
        // Convert.FromBase64String throws FormatException on bad input. The old answer no longer
        // fits the new image, so it is cleared.
        CaptchaImage = Convert.FromBase64String(response.CaptchaImage);
        CaptchaCode = string.Empty;
    }

    private void ApplyAccountState(AgentResponse response)
    {
        IsSignedIn = response.Authenticated;
        Email = response.Email;
        // A payment is treated as pending only if it has an id and its status is not paid.
        // Otherwise PendingPaymentId is left as it was, not cleared.
        if (!string.IsNullOrWhiteSpace(response.LastPaymentId)
            && !new PaymentStatusInfo { Status = response.LastPaymentStatus }.Paid)
        {
            PendingPaymentId = response.LastPaymentId;
            PaymentUrl = response.LastPaymentUrl;
        }
    }

    public Task<bool> LoadTelegramAsync() =>
        RunAsync(async token => ApplyTelegram((await _agent.GetTelegramAsync(false, token)).Telegram));

    public Task<bool> CreateTelegramLinkAsync() =>
        RunAsync(async token => ApplyTelegram((await _agent.GetTelegramAsync(true, token)).Telegram));

    private void ApplyTelegram(TelegramLinkResponse? telegram)
    {
        // A null section leaves the shown Telegram values unchanged.
        if (telegram is null) return;
        var account = telegram.Account;
        TelegramStatus = account.Linked ? "Telegram привязан: " + account.MaskedId : "Telegram не привязан";
        TelegramCommand = account.Command;
        TelegramDeepLink = account.DeepLink;
    }

    // ----- Configs, Обход БС and routing -----

    public Task<bool> LoadConfigsAsync() =>
        RunAsync(async token => ReplaceConfigs((await _agent.GetConfigsAsync(token)).Configs));

    public Task<bool> RefreshConfigsAsync() => RunAsync(async token =>
    {
        var response = await _agent.RefreshConfigsAsync(token);
        ReplaceConfigs(response.Configs);
        // ConfigRefresh may be null. Configs are replaced even when errors were reported, and the
        // errors are shown one per line.
        var errors = response.ConfigRefresh?.Errors ?? new List<string>();
        if (errors.Count > 0)
            ErrorMessage = string.Join(Environment.NewLine, errors);
        else
            StatusMessage = "Конфиги обновлены.";
    });

    private void ReplaceConfigs(List<VpnConfigItem> configs)
    {
        // Read before Replace, because the old item leaves the collection. The same EffectiveId is
        // selected again, otherwise the first config, or null if the list is empty.
        var selectedId = SelectedConfig?.EffectiveId;
        Replace(Configs, configs);
        SelectedConfig = Configs.FirstOrDefault(config => config.EffectiveId == selectedId) ?? Configs.FirstOrDefault();
    }

    public Task<bool> ConnectSelectedConfigAsync() => RunAsync(async token =>
    {
        var config = RequireConfig();
        // With bypass on, the "qwdtt" profile text is fetched and the name gets the "· Обход БС"
        // suffix. Otherwise the "awg" profile is fetched. Both use the same EffectiveId.
        var profile = BypassEnabled
            ? new ImportedProfile(config.EffectiveId, config.DisplayName + " · Обход БС",
                (await _agent.GetQwdttProfileAsync(config.EffectiveId, token)).ConfigText, "qwdtt")
            : new ImportedProfile(config.EffectiveId, config.DisplayName,
                (await _agent.GetConfigAsync(config.EffectiveId, token)).ConfigText, "awg");
        await ConnectCoreAsync(profile, token);
    });

    private VpnConfigItem RequireConfig() =>
        SelectedConfig ?? throw new InvalidOperationException("Выберите конфиг.");

    public Task<bool> LoadQwdttRoomAsync() =>
        RunAsync(async token => ApplyRoom((await _agent.GetQwdttRoomAsync(token)).QwdttRoom));

    public Task<bool> SaveQwdttRoomAsync() => RunAsync(async token =>
    {
        // The revision last loaded goes with the link, and the reply replaces both.
        ApplyRoom((await _agent.SaveQwdttRoomAsync(QwdttRoomLink.Trim(), _qwdttRoomRevision, token)).QwdttRoom);
        StatusMessage = "Ссылка на комнату Обхода БС сохранена.";
    });

    private void ApplyRoom(QwdttRoomResponse? room)
    {
        if (room is null) return;
        QwdttRoomLink = room.Room.Url;
        _qwdttRoomRevision = room.Room.Revision;
    }

    public Task<bool> LoadRoutesAsync() => RunAsync(async token =>
    {
        var response = await _agent.GetRoutesAsync(false, token);
        SmartRoutingEnabled = response.SmartEnabled;
        SplitTunnelingEnabled = response.SplitEnabled;
        BypassEnabled = response.BypassEnabled;
        // Overwrites unsaved local edits to the toggles and the application list.
        Replace(SplitApplications, response.SplitApps);
        ApplyRoutes(response);
    });

    /// <summary>
    /// Unlike LoadRoutesAsync, this leaves the toggles and the application list as they are.
    /// </summary>
    public Task<bool> RefreshSmartRoutesAsync() =>
        RunAsync(async token => ApplyRoutes(await _agent.GetRoutesAsync(true, token)));

    private void ApplyRoutes(AgentResponse response)
    {
        // A copy is kept. SmartRoutes returns the list itself and has no setter, so the change is
        // raised by hand.
        _smartRoutes = response.Routes.ToList();
        OnPropertyChanged(nameof(SmartRoutes));
        // For example: "Маршрутов: 42 · версия 7". A local time is appended when RoutesUpdated is
        // set, and an offline marker when the list was served from cache.
        var updated = response.RoutesUpdated is { } time ? $" · {time.ToLocalTime():dd.MM.yyyy HH:mm}" : string.Empty;
        RoutesSummary = $"Маршрутов: {_smartRoutes.Count} · версия {response.RoutesVersion}{updated}"
                        + (response.RoutesOffline ? " · сохранённый список (нет связи)" : string.Empty);
    }

    public void AddSplitApplication(string path)
    {
        // A path already in the list, ignoring case, is ignored, and the existing entry is not
        // selected.
        if (SplitApplications.Any(app => string.Equals(app.Path, path, StringComparison.OrdinalIgnoreCase)))
            return;
        var application = new SplitAppItem { Path = path, Name = Path.GetFileNameWithoutExtension(path) };
        SplitApplications.Add(application);
        SelectedSplitApplication = application;
    }

    public void RemoveSelectedSplitApplication()
    {
        if (SelectedSplitApplication is { } application)
            SplitApplications.Remove(application);
    }

    /// <summary>
    /// Connecting reads the current toggles directly, so saving here is only needed for them to
    /// persist with the agent.
    /// </summary>
    public Task<bool> SaveRoutingSettingsAsync() => RunAsync(async token =>
    {
        await _agent.SaveRoutingAsync(SmartRoutingEnabled, SplitTunnelingEnabled, BypassEnabled, SplitApplications, token);
        StatusMessage = "Настройки маршрутизации сохранены.";
    });

    // ----- Purchases -----

    public Task<bool> LoadProductsAsync() =>
        RunAsync(async token => Replace(Plans, (await _agent.GetProductsAsync(token)).Plans));

    public Task<bool> BuyPlanAsync() => StartPaymentAsync(token =>
    {
        var plan = SelectedPlan ?? throw new InvalidOperationException("Выберите тариф.");
        // Qwdtt is requested only when the plan offers it, whatever the checkbox says.
        return _agent.CreatePaymentAsync(plan, NewConfigName.Trim(), BuyWithQwdtt && plan.QwdttAvailable, token);
    });

    public Task<bool> RenewSelectedConfigAsync() => StartPaymentAsync(token =>
    {
        var option = SelectedRenewalOption ?? throw new InvalidOperationException("Выберите срок продления.");
        return _agent.CreateRenewalPaymentAsync(RequireConfig().EffectiveId, option.Days, token);
    });

    public Task<bool> BuyQwdttAddonAsync() =>
        StartPaymentAsync(token => _agent.CreateAddonPaymentAsync(RequireConfig().EffectiveId, "qwdtt", token));

    private Task<bool> StartPaymentAsync(Func<CancellationToken, Task<AgentResponse>> create) => RunAsync(async token =>
    {
        var payment = (await create(token)).Payment ?? throw new InvalidOperationException("Платёж не создан.");
        // Assigned before polling starts. Any loop waiting on an earlier payment stops at its next
        // check, because it only runs while PendingPaymentId still matches its own id.
        PendingPaymentId = payment.EffectiveId;
        PaymentUrl = payment.EffectiveUrl;
        PaymentStatus = "Ожидает оплаты";
        // Not awaited. The poll uses _lifetime, so it outlives this action and stops on Dispose.
        _ = WaitForPaymentAsync(payment.EffectiveId, _lifetime.Token);
    });

    public Task<bool> CheckPaymentAsync() => RunAsync(CheckPaymentCoreAsync);

    private async Task CheckPaymentCoreAsync(CancellationToken token)
    {
        // Captured before the await. If another payment replaces it meanwhile, the newer id is not
        // cleared below.
        var paymentId = PendingPaymentId;
        if (string.IsNullOrWhiteSpace(paymentId))
            throw new InvalidOperationException("Нет платежа, ожидающего оплаты.");
        var status = (await _agent.GetPaymentStatusAsync(paymentId, token)).PaymentStatus;
        // A missing status counts as unpaid. This returns without throwing, so RunAsync reports
        // success.
        if (status?.Paid != true)
        {
            PaymentStatus = "Ожидает оплаты";
            return;
        }

        if (PendingPaymentId == paymentId)
            PendingPaymentId = string.Empty;
        PaymentStatus = "Оплачено";
        // Configs and notifications are reloaded to show what the payment changed.
        ReplaceConfigs((await _agent.GetConfigsAsync(token)).Configs);
        ApplyNotifications(await _agent.GetNotificationsAsync(token));
    }

    private async Task WaitForPaymentAsync(string paymentId, CancellationToken token)
    {
        // Ends after 120 attempts, when PendingPaymentId changes or is cleared, or when _lifetime
        // is cancelled. A failed check is only logged, and the loop tries again.
        for (var attempt = 0; attempt < PaymentPollAttempts && PendingPaymentId == paymentId; attempt++)
        {
            try
            {
                await Task.Delay(PaymentPollInterval, token);
                if (PendingPaymentId == paymentId)
                    await CheckPaymentCoreAsync(token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                AppLog.Warning("Payment status could not be checked.", exception);
            }
        }
    }

    // ----- Notifications -----

    public Task<bool> LoadNotificationsAsync() =>
        RunAsync(async token => ApplyNotifications(await _agent.GetNotificationsAsync(token)));

    public Task<bool> MarkNotificationsReadAsync() => RunAsync(async token =>
    {
        // Sends the ids of the unread items and then reloads the list from the agent instead of
        // changing items locally.
        await _agent.MarkNotificationsReadAsync(Notifications.Where(item => !item.IsRead).Select(item => item.Id).ToList(), token);
        ApplyNotifications(await _agent.GetNotificationsAsync(token));
    });

    public Task<bool> DeleteReadNotificationsAsync() => RunAsync(async token =>
    {
        // Deletion is keyed by StorageKey, not by Id.
        await _agent.DeleteReadNotificationsAsync(Notifications.Where(item => item.IsRead).Select(item => item.StorageKey).ToList(), token);
        ApplyNotifications(await _agent.GetNotificationsAsync(token));
    });

    private void ApplyNotifications(AgentResponse response)
    {
        Replace(Notifications, response.Notifications);
        UnreadCount = response.UnreadCount;
    }

    // ----- Support -----

    public Task<bool> LoadSupportTicketsAsync() => RunAsync(ReloadTicketsAsync);

    public Task<bool> OpenSelectedTicketAsync() => RunAsync(token =>
        ReloadTicketAsync((SelectedTicket ?? throw new InvalidOperationException("Выберите обращение.")).Id, token));

    public Task<bool> CreateTicketAsync() => RunAsync(async token =>
    {
        var response = await _support.CreateSupportTicketAsync(
            NewTicketCategory.Id,
            NewTicketSubject.Trim(),
            NewTicketMessage.Trim(),
            AppVersion,
            SelectedConfig?.EffectiveId,
            DiagnosticsSummary(),
            token);
        // The draft is cleared as soon as the ticket exists, before the reloads that follow can
        // fail.
        NewTicketSubject = NewTicketMessage = string.Empty;
        // Opens the new ticket first, then refreshes the list so its unread count is current.
        await ReloadTicketAsync((response.SupportTicket ?? throw new InvalidOperationException("Обращение не создано.")).Id, token);
        await ReloadTicketsAsync(token);
    });

    public Task<bool> ReplyAsync() => RunAsync(async token =>
    {
        var ticketId = RequireCurrentTicket().Id;
        await _support.ReplySupportTicketAsync(ticketId, ReplyMessage.Trim(), token);
        ReplyMessage = string.Empty;
        await ReloadTicketAsync(ticketId, token);
    });

    public Task<bool> SetTicketClosedAsync(bool closed) => RunAsync(async token =>
    {
        var ticketId = RequireCurrentTicket().Id;
        await _support.SetSupportTicketClosedAsync(ticketId, closed, token);
        await ReloadTicketAsync(ticketId, token);
        await ReloadTicketsAsync(token);
    });

    public Task<bool> UploadAttachmentAsync(string filePath) => RunAsync(async token =>
    {
        var ticketId = RequireCurrentTicket().Id;
        await _support.UploadSupportAttachmentAsync(ticketId, filePath, token);
        await ReloadTicketAsync(ticketId, token);
    });

    public Task<bool> DownloadAttachmentAsync(string savePath) => RunAsync(async token =>
    {
        var attachment = SelectedAttachment ?? throw new InvalidOperationException("Выберите вложение.");
        var response = await _support.DownloadSupportAttachmentAsync(attachment.Id, savePath, token);
        StatusMessage = "Вложение сохранено: " + response.DownloadPath;
    });

    private SupportTicketItem RequireCurrentTicket() =>
        CurrentTicket ?? throw new InvalidOperationException("Откройте обращение.");

    private async Task ReloadTicketsAsync(CancellationToken token)
    {
        var response = await _support.GetSupportTicketsAsync(token);
        Replace(SupportTickets, response.SupportTickets);
        SupportUnreadCount = response.SupportUnreadCount;
    }

    private async Task ReloadTicketAsync(string ticketId, CancellationToken token)
    {
        var response = await _support.GetSupportTicketAsync(ticketId, token);
        CurrentTicket = response.SupportTicket;
        Replace(SupportMessages, response.SupportMessages);
        Replace(SupportAttachments, response.SupportAttachments);
        // Selects the first attachment, or null when there are none.
        SelectedAttachment = SupportAttachments.FirstOrDefault();
    }

    /// <summary>
    /// Passed through AppLog.Sanitize before it is attached to a ticket.
    /// </summary>
    private string DiagnosticsSummary() => AppLog.Sanitize(
        $"Версия {AppVersion}; служба: {PhaseLabel}; профиль: {ProfileName}; ошибка: {LastError}; " +
        $"умная маршрутизация: {SmartRoutingEnabled}; раздельное туннелирование: {SplitTunnelingEnabled}; Обход БС: {BypassEnabled}");

    // ----- App update -----

    public Task<bool> CheckForUpdateAsync() => RunAsync(async token =>
    {
        var update = (await _agent.GetAppUpdateAsync(AppVersion, token)).AppUpdate;
        UpdateAvailable = update?.Available == true;
        // The null-forgiving operator holds here, because UpdateAvailable is true only when update
        // is non-null.
        UpdateVersion = UpdateAvailable ? update!.Version : string.Empty;
    });

    public Task<bool> DownloadUpdateAsync() => RunAsync(async token =>
    {
        var progress = new InlineProgress(report =>
        {
            UpdateProgress = report.Percent;
            UpdateProgressMessage = report.Message;
        });
        UpdatePath = (await _agent.DownloadAppUpdateAsync(progress, token)).UpdatePath;
        StatusMessage = "Обновление загружено: " + UpdatePath;
    });

    /// <summary>Reports on the reading thread, so the progress is shown before the download's result.</summary>
    private sealed class InlineProgress(Action<AgentProgress> report) : IProgress<AgentProgress>
    {
        /// <summary>
        /// Unlike Progress&lt;T&gt;, nothing is posted to the captured context. Property changes
        /// are raised on the thread that reports.
        /// </summary>
        public void Report(AgentProgress value) => report(value);
    }

    // ----- Plumbing -----

    private async Task<bool> RunAsync(Func<CancellationToken, Task> action)
    {
        // Each action clears the previous error first. Failures come back as false and never as
        // exceptions, and after Dispose they are not shown.
        ErrorMessage = string.Empty;
        try
        {
            await action(_lifetime.Token);
            return true;
        }
        catch (Exception exception)
        {
            if (_lifetime.IsCancellationRequested) return false;
            AppLog.Warning("A desktop action failed.", exception);
            ErrorMessage = exception.Message;
            return false;
        }
    }

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        // Clears and then adds one item at a time, so each add raises its own CollectionChanged.
        target.Clear();
        foreach (var item in items)
            target.Add(item);
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values raise nothing. The return value lets setters raise dependent properties
        // only on a real change. Arrays such as CaptchaImage are compared by reference.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public void Dispose()
    {
        // Calling this more than once is harmless. Cancelling stops both polling loops and
        // silences failures still in flight.
        if (_lifetime.IsCancellationRequested) return;
        _lifetime.Cancel();
    }
}
