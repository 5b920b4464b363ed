/*
 * Runs a helper executable, BelriRel.Agent.exe from the application directory, as a child process
 * and exchanges one JSON object per line with it over standard input and output. Each public
 * method fills an AgentRequest with a method name and its fields and hands it to SendAsync.
 * SendAsync lets one request at a time use the pipe, applies a per-request timeout and retries
 * selected methods once on transport errors. SendOnceAsync writes the line, relays progress lines
 * and returns the final reply, while EnsureStarted launches or reuses the process and ResetProcess
 * kills it so the next request starts fresh. DisposeAsync cancels pending work and stops the
 * process.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using BelriRel.App.Models;

namespace BelriRel.App.Services;

internal sealed class AccountAgentClient : ISupportClient, IAsyncDisposable
{
    /// <summary>
    /// Admits a single request at a time, because all requests share one stdin/stdout pair and
    /// replies are read in order; it is held across the whole exchange, retries included.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards _process, _writer and _reader, which ResetProcess may touch from another thread, such
    /// as a timed-out request or DisposeAsync, while a request is under way.
    /// </summary>
    private readonly object _processSync = new();
    /// <summary>
    /// Cancelled by DisposeAsync and linked into every request token, so in-flight waits end at
    /// shutdown.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Web defaults give camelCase property names, and replies are also matched case-insensitively.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Default limit for a request, covering both the wait for the gate and the exchange;
    /// RefreshConfigsAsync and GetQwdttProfileAsync pass three minutes, attachments two and the
    /// update download twenty-two.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan SupportAttachmentTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan UpdateRequestTimeout = TimeSpan.FromMinutes(22);
    private Process? _process;
    private StreamWriter? _writer;
    private StreamReader? _reader;
    /// <summary>
    /// Set to 1 once by DisposeAsync through Interlocked.Exchange and read with Volatile.Read in
    /// ThrowIfDisposed.
    /// </summary>
    private int _disposed;

    public Task<AgentResponse> GetStateAsync(CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "state" }, token);

    /// <summary>
    /// The create flag selects the method name: true sends telegram_link and false sends telegram,
    /// and only telegram is on the retry list.
    /// </summary>
    public Task<AgentResponse> GetTelegramAsync(bool create, CancellationToken token) =>
        SendAsync(new AgentRequest { Method = create ? "telegram_link" : "telegram" }, token);

    public Task<AgentResponse> GetCaptchaAsync(CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "captcha" }, token);

    public Task<AgentResponse> LoginAsync(string email, string password, string captcha, CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "login", Email = email, Password = password, Captcha = captcha }, token);

    public Task<AgentResponse> RegisterAsync(string email, string password, string captcha, CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "register", Email = email, Password = password, Captcha = captcha }, token);

    public Task<AgentResponse> GetConfigsAsync(CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "configs" }, token);

    public Task<AgentResponse> RefreshConfigsAsync(CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "configs", Refresh = true }, token, TimeSpan.FromMinutes(3));

    public Task<AgentResponse> GetConfigAsync(string configId, CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "config", ConfigId = configId }, token);

    public Task<AgentResponse> GetQwdttProfileAsync(string configId, CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "qwdtt_profile", ConfigId = configId }, token, TimeSpan.FromMinutes(3));

    public Task<AgentResponse> GetQwdttRoomAsync(CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "qwdtt_room" }, token);

    public Task<AgentResponse> SaveQwdttRoomAsync(string link, string revision, CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "qwdtt_room_save", RoomLink = link, RoomRevision = revision }, token);

    public Task<AgentResponse> GetProductsAsync(CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "products" }, token);

    public Task<AgentResponse> CreatePaymentAsync(ProductPlan plan, string configName, bool qwdttEnabled, CancellationToken token) =>
        SendAsync(new AgentRequest
        {
            Method = "create_payment",
            Plan = plan,
            ConfigName = configName,
            QwdttEnabled = qwdttEnabled
        }, token);

    public Task<AgentResponse> CreateRenewalPaymentAsync(string configId, int days, CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "create_renewal_payment", ConfigId = configId, Days = days }, token);

    public Task<AgentResponse> CreateAddonPaymentAsync(string configId, string addonId, CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "create_addon_payment", ConfigId = configId, AddonId = addonId }, token);

    public Task<AgentResponse> GetPaymentStatusAsync(string paymentId, CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "payment_status", PaymentId = paymentId }, token);

    public Task<AgentResponse> GetNotificationsAsync(CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "notifications" }, token);

    /// <summary>
    /// Blank ids are dropped and duplicates removed with ordinal comparison, so ["a", " ", "a",
    /// "A"] is sent as ["a", "A"]; the sequence is materialized here, before the request waits for
    /// the gate.
    /// </summary>
    public Task<AgentResponse> MarkNotificationsReadAsync(IEnumerable<string> notificationIds, CancellationToken token) =>
        SendAsync(new AgentRequest
        {
            Method = "mark_notifications_read",
            NotificationIds = notificationIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList()
        }, token);

    /// <summary>
    /// Sends the keys in the NotificationIds field, filtered and deduplicated the same way as in
    /// MarkNotificationsReadAsync.
    /// </summary>
    public Task<AgentResponse> DeleteReadNotificationsAsync(IEnumerable<string> notificationKeys, CancellationToken token) =>
        SendAsync(new AgentRequest
        {
            Method = "delete_read_notifications",
            NotificationIds = notificationKeys.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList()
        }, token);

    public Task<AgentResponse> GetSupportTicketsAsync(CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "support_tickets" }, token);

    public Task<AgentResponse> GetSupportTicketAsync(string ticketId, CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "support_ticket", TicketId = ticketId }, token);

    public Task<AgentResponse> CreateSupportTicketAsync(
        string? category,
        string? subject,
        string message,
        string? currentVersion,
        string? configId,
        string? diagnostics,
        CancellationToken token) =>
        SendAsync(new AgentRequest
        {
            Method = "create_support_ticket",
            SupportCategory = category,
            SupportSubject = subject,
            SupportMessage = message,
            CurrentVersion = currentVersion,
            ConfigId = configId,
            Diagnostics = diagnostics
        }, token);

    public Task<AgentResponse> ReplySupportTicketAsync(string ticketId, string message, CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "reply_support_ticket", TicketId = ticketId, SupportMessage = message }, token);

    public Task<AgentResponse> SetSupportTicketClosedAsync(string ticketId, bool closed, CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "set_support_ticket_closed", TicketId = ticketId, SupportClosed = closed }, token);

    public Task<AgentResponse> UploadSupportAttachmentAsync(string ticketId, string filePath, CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "upload_support_attachment", TicketId = ticketId, SupportFilePath = filePath }, token, SupportAttachmentTimeout);

    public Task<AgentResponse> DownloadSupportAttachmentAsync(string attachmentId, string savePath, CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "download_support_attachment", AttachmentId = attachmentId, SupportSavePath = savePath }, token, SupportAttachmentTimeout);

    public Task<AgentResponse> GetRoutesAsync(bool refresh, CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "routes", Refresh = refresh }, token);

    public Task<AgentResponse> SaveRoutingAsync(
        bool smartEnabled,
        bool splitEnabled,
        bool bypassEnabled,
        IEnumerable<SplitAppItem> splitApps,
        CancellationToken token) =>
        SendAsync(new AgentRequest
        {
            Method = "save_routing",
            SmartEnabled = smartEnabled,
            SplitEnabled = splitEnabled,
            BypassEnabled = bypassEnabled,
            SplitApps = splitApps.ToList()
        }, token);

    public Task<AgentResponse> LogoutAsync(CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "logout" }, token);

    public Task<AgentResponse> GetAppUpdateAsync(string? currentVersion, CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "app_update", CurrentVersion = currentVersion }, token);

    /// <summary>
    /// The only call that passes a progress sink; intermediate progress lines from the agent are
    /// reported to it until the final reply arrives.
    /// </summary>
    public Task<AgentResponse> DownloadAppUpdateAsync(IProgress<AgentProgress> progress, CancellationToken token) =>
        SendAsync(new AgentRequest { Method = "download_update" }, token, UpdateRequestTimeout, progress);

    private async Task<AgentResponse> SendAsync(
        AgentRequest request,
        CancellationToken token,
        TimeSpan? requestTimeout = null,
        IProgress<AgentProgress>? progress = null)
    {
        ThrowIfDisposed();
        using var timeout = new CancellationTokenSource(requestTimeout ?? RequestTimeout);
        // One token ends the request on caller cancellation, shutdown or timeout, and the catch
        // filters below check which source fired to choose the exception.
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(token, _shutdown.Token, timeout.Token);
        var requestToken = linkedCancellation.Token;
        var acquired = false;
        try
        {
            await _gate.WaitAsync(requestToken);
            acquired = true;
            // Listed methods get a second attempt on a fresh process after a transport failure;
            // the same request object, with the same Id and Version, is sent again.
            var attempts = CanRetry(request) ? 2 : 1;
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                try
                {
                    return await SendOnceAsync(request, requestToken, progress);
                }
                catch (Exception exception) when (IsTransportFailure(exception))
                {
                    // Killing the process discards any half-written request or unread reply, so
                    // EnsureStarted launches a new one for the next attempt.
                    ResetProcess();
                    if (attempt + 1 >= attempts)
                        throw;
                }
            }

            throw new IOException("Процесс аккаунта не выполнил запрос.");
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !token.IsCancellationRequested && !_shutdown.IsCancellationRequested)
        {
            // Only a timeout reaches here, not caller or shutdown cancellation; the agent may
            // still be working on the request, so it is killed before TimeoutException is
            // reported.
            ResetProcess();
            throw new TimeoutException("Компонент аккаунта BELRIREL не ответил вовремя.");
        }
        catch (OperationCanceledException) when (acquired && token.IsCancellationRequested)
        {
            // Caller cancellation after the gate was taken may leave this request's reply unread
            // in the pipe, so the process is reset. Cancellation while still waiting for the gate
            // skips the reset, and shutdown cancellation passes through untouched because
            // DisposeAsync resets the process itself.
            ResetProcess();
            throw;
        }
        finally
        {
            // Released only if this call took the gate, so a wait cancelled before acquiring it
            // does not over-release the semaphore.
            if (acquired)
                _gate.Release();
        }
    }

    private async Task<AgentResponse> SendOnceAsync(
        AgentRequest request,
        CancellationToken token,
        IProgress<AgentProgress>? progress)
    {
        ThrowIfDisposed();
        // Reuses the running process or starts one; this may throw FileNotFoundException, which is
        // not retried.
        var (writer, reader) = EnsureStarted();
        // The request is serialized onto a single line; WriteLine adds the newline that frames it,
        // and Flush pushes it past the writer's buffer to the agent.
        var line = JsonSerializer.Serialize(request, _json);
        await writer.WriteLineAsync(line.AsMemory(), token);
        await writer.FlushAsync(token);

        AgentResponse response;
        while (true)
        {
            // Reads until a non-progress line arrives; an empty or null line, as when the agent
            // closes its output, becomes an IOException and counts as a transport failure.
            var responseLine = await reader.ReadLineAsync(token);
            if (string.IsNullOrWhiteSpace(responseLine))
                throw new IOException("Процесс аккаунта завершился без ответа.");
            response = JsonSerializer.Deserialize<AgentResponse>(responseLine, _json)
                       ?? throw new IOException("Процесс аккаунта вернул пустой ответ.");
            // A reply must carry the request's Version and Id; a mismatch means the pipe is out of
            // step and is handled as a transport failure.
            if (response.Version != request.Version || !string.Equals(response.Id, request.Id, StringComparison.Ordinal))
                throw new IOException("Процесс аккаунта вернул ответ от другого запроса.");
            // Progress lines are forwarded with the percent clamped, so 130 becomes 100 and -5
            // becomes 0, and the loop then waits for the next line.
            if (!response.Progress)
                break;
            progress?.Report(new AgentProgress(
                Math.Clamp(response.ProgressPercent, 0, 100),
                response.ProgressMessage.Trim()));
        }

        // An error reply ends the call with InvalidOperationException, carrying the agent's Error
        // text or a default message; this is not a transport failure, so it is never retried and
        // the process is kept.
        if (!response.Ok)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(response.Error) ? "Запрос аккаунта отклонён." : response.Error);

        return response;
    }

    /// <summary>
    /// Compared in lower case. Login, register, logout, telegram_link, the payment-creating calls,
    /// ticket creation, replies and closing, attachments, routing saves and notification changes
    /// are absent and are sent only once.
    /// </summary>
    private static bool CanRetry(AgentRequest request) => request.Method.ToLowerInvariant() is
        "state" or "telegram" or "products" or "captcha" or "configs" or "config" or "routes" or "qwdtt_profile"
        or "notifications" or "qwdtt_room" or "app_update" or "qwdtt_room_save" or "support_tickets" or "download_update" or "payment_status" or "support_ticket";

    /// <summary>
    /// The pattern reads as: not FileNotFoundException, and either IOException or JsonException.
    /// FileNotFoundException derives from IOException and is excluded, so a missing agent
    /// executable is reported at once instead of retried. Timeouts and cancellation are not
    /// transport failures.
    /// </summary>
    private static bool IsTransportFailure(Exception exception) =>
        exception is not FileNotFoundException && exception is IOException or JsonException;

    private (StreamWriter Writer, StreamReader Reader) EnsureStarted()
    {
        lock (_processSync)
        {
            ThrowIfDisposed();
            // Reused only while the process is alive and both streams are set; any other state
            // goes through a full reset first.
            if (_process is { HasExited: false } && _writer != null && _reader != null)
                return (_writer, _reader);

            ResetProcessUnsafe();
            var path = Path.Combine(AppContext.BaseDirectory, "BelriRel.Agent.exe");
            if (!File.Exists(path))
                throw new FileNotFoundException("Компонент аккаунта BELRIREL не установлен.", path);

            // BOM-less UTF-8 keeps a byte-order mark out of the first JSON line written to or read
            // from the agent.
            var startInfo = new ProcessStartInfo(path)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false)
            };
            _process = Process.Start(startInfo)
                       ?? throw new IOException("Не удалось запустить компонент аккаунта.");
            _writer = _process.StandardInput;
            _reader = _process.StandardOutput;
            // Standard error is redirected and drained into an empty handler so the agent cannot
            // stall on a full stderr pipe; its text is discarded.
            _process.ErrorDataReceived += static (_, _) =>
            {
            };
            _process.BeginErrorReadLine();
            return (_writer, _reader);
        }
    }

    private void ResetProcess()
    {
        lock (_processSync)
            ResetProcessUnsafe();
    }

    /// <summary>
    /// Caller must hold _processSync. Fields are cleared before cleanup, so even if killing or
    /// disposing fails, EnsureStarted sees no process and starts a new one.
    /// </summary>
    private void ResetProcessUnsafe()
    {
        var process = _process;
        _process = null;
        var writer = _writer;
        _writer = null;
        var reader = _reader;
        _reader = null;

        if (process is { HasExited: false })
        {
            try
            {
                // Kills the whole tree so any child processes the agent started do not outlive it.
                process.Kill(entireProcessTree: true);
            }
            catch
            {
                // Already exited.
            }
        }

        // Each dispose has its own try, so a failure in one does not leave the others undisposed.
        try { writer?.Dispose(); } catch { }
        try { reader?.Dispose(); } catch { }
        try { process?.Dispose(); } catch { }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds, and the flag makes later SendAsync and EnsureStarted calls
        // throw ObjectDisposedException.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Cancelling first wakes any request waiting on the gate or the pipe, and killing the
        // process makes any pending read fail.
        _shutdown.Cancel();
        ResetProcess();

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        var acquired = false;
        try
        {
            // Waits up to three seconds for an in-flight request to finish its cleanup, then
            // resets again while holding the gate, so no request can still be using a process.
            await _gate.WaitAsync(timeout.Token);
            acquired = true;
            ResetProcess();
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            // The process has already been killed; do not wait indefinitely during shutdown.
        }
        finally
        {
            if (acquired)
            {
                // The semaphore and shutdown source are disposed only when the gate was obtained;
                // after the three-second timeout they are left for the in-flight request, which
                // still releases the gate in its finally block.
                _gate.Release();
                _gate.Dispose();
                _shutdown.Dispose();
            }
        }
    }

    private void ThrowIfDisposed()
    {
        // The volatile read sees the flag set by DisposeAsync on another thread.
        if (Volatile.Read(ref _disposed) != 0)
            throw new ObjectDisposedException(nameof(AccountAgentClient));
    }
}
