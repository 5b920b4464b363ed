/*
 * Sends control commands to a local service over a named pipe and returns the service state from
 * each reply. Every public method builds a ControlRequest and hands it to SendAsync. SendAsync
 * holds a one-slot semaphore, opens a new pipe connection, writes one JSON line and reads one JSON
 * line back. The reply must match the request's Version and Id and report Ok before its State is
 * returned. Waiting for the semaphore, connecting and the round trip all share one eight-second
 * deadline.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using BelriRel.App.Models;

namespace BelriRel.App.Services;

internal sealed class ControlPipeClient
{
    /// <summary>
    /// A caller queued behind another exchange uses up part of this same budget while it waits for
    /// the gate.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(8);
    private const string PipeName = "BelriRel.V3.Control";
    /// <summary>
    /// Lets only one connection and request/response pair per instance be in flight at a time; it
    /// is released in the inner finally block.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Web defaults write camelCase property names, and reading matches property names regardless
    /// of case.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    public Task<ServiceState> GetStateAsync(CancellationToken cancellationToken) =>
        SendAsync(new ControlRequest { Method = "state" }, cancellationToken);

    /// <summary>
    /// The route and app sequences are copied with ToList at call time, so later changes to the
    /// caller's collections do not reach the request.
    /// </summary>
    public Task<ServiceState> ConnectAsync(
        ImportedProfile profile,
        string uplinkId,
        IEnumerable<string> smartRoutes,
        IEnumerable<SplitAppItem> splitApps,
        CancellationToken cancellationToken) =>
        SendAsync(new ControlRequest
        {
            Method = "connect",
            Connect = new ConnectPayload
            {
                ProfileId = profile.Id,
                Name = profile.Name,
                Mode = profile.Mode,
                Config = profile.ConfigText,
                Mtu = 1280,
                UplinkId = uplinkId,
                SmartRoutes = smartRoutes.ToList(),
                SplitApps = splitApps.ToList()
            }
        }, cancellationToken);

    public Task<ServiceState> DisconnectAsync(CancellationToken cancellationToken) =>
        SendAsync(new ControlRequest { Method = "disconnect" }, cancellationToken);

    public Task<ServiceState> NotifyNetworkChangedAsync(
        string uplinkId,
        CancellationToken cancellationToken) =>
        SendAsync(new ControlRequest
        {
            Method = "network_changed",
            UplinkId = uplinkId
        }, cancellationToken);

    private async Task<ServiceState> SendAsync(ControlRequest request, CancellationToken cancellationToken)
    {
        // The linked token is cancelled by either the caller or the timer, and the catch filter
        // below tells the two cases apart.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(RequestTimeout);
        var requestToken = timeoutSource.Token;

        try
        {
            // The wait sits inside the outer try, so a timeout while queued also becomes
            // TimeoutException; the inner finally that releases the gate is entered only after the
            // wait has succeeded.
            await _gate.WaitAsync(requestToken);
            try
            {
                await using var pipe = new NamedPipeClientStream(
                    ".",
                    PipeName,
                    PipeDirection.InOut,
                    PipeOptions.Asynchronous | PipeOptions.WriteThrough);
                // Stops trying to connect after 1,500 ms, or earlier if requestToken fires.
                await pipe.ConnectAsync(1_500, requestToken);

                // Uses UTF-8 without a byte-order mark, and AutoFlush sends the line at once;
                // leaveOpen leaves closing the pipe to the pipe's own using.
                await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true)
                {
                    AutoFlush = true
                };
                using var reader = new StreamReader(pipe, Encoding.UTF8, false, leaveOpen: true);

                var requestText = JsonSerializer.Serialize(request, _json);
                await writer.WriteLineAsync(requestText.AsMemory(), requestToken);
                // Each exchange is one line out and one line in, so a null or blank line means the
                // service closed the pipe without replying.
                var line = await reader.ReadLineAsync(requestToken);
                if (string.IsNullOrWhiteSpace(line))
                {
                    throw new IOException("Служба закрыла канал управления без ответа.");
                }

                var response = JsonSerializer.Deserialize<ControlResponse>(line, _json)
                    ?? throw new IOException("Служба вернула пустой ответ.");
                // A reply whose Version or Id differs from the request is rejected, so a
                // mismatched reply is never returned as this call's state.
                if (response.Version != request.Version ||
                    !string.Equals(response.Id, request.Id, StringComparison.Ordinal))
                {
                    throw new IOException("Служба вернула ответ от другой команды.");
                }

                // A refused command surfaces as InvalidOperationException carrying the service's
                // error text, or a generic message when that text is blank.
                if (!response.Ok)
                {
                    throw new InvalidOperationException(
                        string.IsNullOrWhiteSpace(response.Error)
                            ? "Служба отклонила команду."
                            : response.Error);
                }

                return response.State;
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && timeoutSource.IsCancellationRequested)
        {
            // Reached only when the internal deadline fired and the caller did not cancel; a
            // caller's own cancellation propagates unchanged as OperationCanceledException.
            throw new TimeoutException("Служба BELRIREL не ответила вовремя.");
        }
    }
}
