/*
 * Shared setup for the app tests. Harness builds MainViewModel over the real clients and signs a
 * fresh account in. ServiceStandIn runs the service program for one test and waits until its
 * control pipe answers. A module initializer fixes the captcha and the paid-payments file through
 * environment variables before any test runs. Test parallelization is off, so at most one service
 * process serves the fixed pipe name at a time.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BelriRel.App.Services;
using BelriRel.App.ViewModels;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelriRel.App.Tests;

/// <summary>Builds the view model as MainWindow does, over the real clients and the stand-ins.</summary>
internal static class Harness
{
    public const string Captcha = "4321";
    public const string Password = "secret-password";
    /// <summary>
    /// A new file name per test run, made from a Guid, so payment ids marked paid in an earlier run
    /// are not seen.
    /// </summary>
    public static readonly string PaidPaymentsFile = Path.Combine(Path.GetTempPath(), $"belrirel-paid-{Guid.NewGuid():N}.txt");

    /// <summary>
    /// Runs when the test assembly loads, so the variables are set before any test creates a
    /// client.
    /// </summary>
    [ModuleInitializer]
    internal static void FixStandInForTests()
    {
        Environment.SetEnvironmentVariable("BELRIREL_STUB_CAPTCHA", Captcha);
        Environment.SetEnvironmentVariable("BELRIREL_STUB_PAID_PAYMENTS", PaidPaymentsFile);
    }

    /// <summary>
    /// Each call without a path gets its own settings file. Preferences carry over between view
    /// models only when a test passes the same path.
    /// </summary>
    public static MainViewModel NewViewModel(AccountAgentClient agent, string? settingsPath = null) =>
        new(agent, new ControlPipeClient(), new DesktopPreferencesService(
            settingsPath ?? Path.Combine(Path.GetTempPath(), $"belrirel-settings-{Guid.NewGuid():N}.json"),
            Path.Combine(AppContext.BaseDirectory, "BelriRel.App.exe")));

    public static async Task<MainViewModel> SignedInAsync(AccountAgentClient agent)
    {
        var viewModel = NewViewModel(agent);
        // A random address, so each run registers a new account.
        viewModel.LoginEmail = $"user-{Guid.NewGuid():N}@example.org";
        viewModel.CaptchaCode = Captcha;
        Assert.True(await viewModel.RegisterAsync(Password), viewModel.ErrorMessage);
        return viewModel;
    }

    /// <summary>The billing stand-in's test hook: the payment counts as paid from now on.</summary>
    public static void MarkPaid(string paymentId) => File.AppendAllLines(PaidPaymentsFile, new[] { paymentId });
}

/// <summary>Runs the VPN service stand-in on the control pipe for one test.</summary>
internal sealed class ServiceStandIn : IDisposable
{
    private readonly Process _process;

    private ServiceStandIn(Process process) => _process = process;

    public static async Task<ServiceStandIn> StartAsync()
    {
        var name = OperatingSystem.IsWindows() ? "BelriRel.Service.exe" : "BelriRel.Service";
        var process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, name))
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        })!;
        var service = new ServiceStandIn(process);
        // Polls the pipe with GetStateAsync, 100 ms apart. Attempts 0 to 19 are caught and
        // retried, so the 21st failure, after about two seconds, reaches the test.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await new ControlPipeClient().GetStateAsync(CancellationToken.None);
                return service;
            }
            catch (Exception) when (attempt < 20)
            {
                await Task.Delay(100);
            }
        }
    }

    public void Dispose()
    {
        // Kills the whole process tree and waits for it to exit, so the pipe is gone before the
        // next test starts its own service or expects to find none.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
