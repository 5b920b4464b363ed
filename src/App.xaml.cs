/*
 * Runs the WPF desktop application as a single instance per Windows session. A named mutex decides
 * whether this launch is the first. A later launch sends one byte over a session-specific named
 * pipe and shuts down, while the first instance repeatedly accepts pipe connections and brings its
 * main window forward on the UI thread. Unhandled exceptions from the dispatcher, the app domain
 * and unobserved tasks are logged. OnExit cancels the listener and releases the mutex.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BelriRel.App.Services;

namespace BelriRel.App;

public partial class App : Application
{
    /// <summary>
    /// Adding the session id gives each Windows session its own pipe, matching the session-local
    /// scope of the mutex name.
    /// </summary>
    private static readonly string ActivationPipeName =
        $"BELRIREL.V3.App.Activate.{Process.GetCurrentProcess().SessionId}";

    /// <summary>
    /// Kept in a field so the mutex lives until OnExit disposes it.
    /// </summary>
    private Mutex? _singleInstance;
    private CancellationTokenSource? _activationCancellation;
    /// <summary>
    /// Set to 0 or 1 with Interlocked, so only one error box is shown at a time.
    /// </summary>
    private int _showingUnhandledError;

    internal static bool StartMinimizedRequested { get; private set; }
    internal static bool IsSessionEnding { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Needs an exact case-insensitive match: "--MINIMIZED" counts, "--minimized=true" does
        // not.
        StartMinimizedRequested = e.Args.Any(argument =>
            string.Equals(argument, "--minimized", StringComparison.OrdinalIgnoreCase));

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        AppLog.Info("BELRIREL desktop application starting.");

        // When createdNew is false, another process in this session already holds the name.
        _singleInstance = new Mutex(true, "Local\\BELRIREL.V3.App", out var createdNew);
        if (!createdNew)
        {
            AppLog.Info("A second launch requested activation of the existing window.");
            SignalExistingInstance();
            // Returns before base.OnStartup, so a duplicate launch never starts a listener.
            Shutdown();
            return;
        }

        base.OnStartup(e);
        _activationCancellation = new CancellationTokenSource();
        // The task is discarded; its loop catches its own exceptions.
        _ = ListenForActivationAsync(_activationCancellation.Token);
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        IsSessionEnding = true;
        base.OnSessionEnding(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppLog.Info($"BELRIREL desktop application exiting with code {e.ApplicationExitCode}.");
        _activationCancellation?.Cancel();
        _activationCancellation?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    private async Task ListenForActivationAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Only one server instance exists at a time, and a new one is created on each pass
                // after the previous one is disposed. CurrentUserOnly limits clients to the same
                // user.
                await using var pipe = new NamedPipeServerStream(
                    ActivationPipeName,
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    transmissionMode: PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(token);
                // The byte's value is ignored; reading it only consumes the signal.
                pipe.ReadByte();
                // Window changes must run on the UI thread.
                await Dispatcher.InvokeAsync(ActivateMainWindow);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception)
            {
                AppLog.Warning("Existing-window activation listener failed.", exception);
                // A cancellable 200 ms pause keeps a repeatedly failing pipe from spinning the
                // loop.
                try { await Task.Delay(200, token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            }
        }
    }

    private void ActivateMainWindow()
    {
        // The app's own window type restores itself through ShowFromTray; any other window takes
        // the generic path below.
        if (MainWindow is MainWindow desktopWindow)
        {
            desktopWindow.ShowFromTray();
            return;
        }

        if (MainWindow is not { } window) return;
        if (!window.IsVisible)
        {
            window.ShowInTaskbar = true;
            window.Show();
        }
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
        // Turning Topmost on and then off raises the window above others without leaving it pinned
        // there.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }

    private static void SignalExistingInstance()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", ActivationPipeName, PipeDirection.Out);
            // Waits up to 1000 ms. On failure the error is only logged, and the caller still shuts
            // down.
            client.Connect(timeout: 1000);
            client.WriteByte(1);
            client.Flush();
        }
        catch (Exception exception)
        {
            AppLog.Warning("Could not signal the existing BELRIREL window.", exception);
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.Error("Unhandled WPF dispatcher exception.", e.Exception);
        // Marking the exception handled keeps the application running.
        e.Handled = true;

        // A nonzero previous value means a box is already open, for example during its modal loop,
        // so the exception is only logged.
        if (Interlocked.Exchange(ref _showingUnhandledError, 1) != 0) return;
        try
        {
            MessageBox.Show(
                "В интерфейсе произошла ошибка. VPN-служба продолжает работать. Подробности записаны в журнал диагностики.",
                "BELRIREL",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        catch
        {
            // Never recurse from inside an exception handler.
        }
        finally
        {
            Interlocked.Exchange(ref _showingUnhandledError, 0);
        }
    }

    private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject may not be an Exception, in which case null is logged.
        AppLog.Error(e.IsTerminating ? "Terminating application exception." : "Unhandled application exception.",
            e.ExceptionObject as Exception);
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        AppLog.Error("Unobserved background task exception.", e.Exception);
        // Marks the exception observed so the runtime does not escalate it.
        e.SetObserved();
    }
}
