/*
 * Tests start-up, connecting and disconnecting, network-change notices, saved preferences and the
 * diagnostics bundle. The connection tests run the service program and read back what its replies
 * put into Phase, ProfileName, HealthDetail and Notice. The first test also covers the state after
 * the service has been stopped, when the pipe can no longer be reached.
 */
using BelriRel.App.Models;
using BelriRel.App.Services;
using BelriRel.App.ViewModels;

namespace BelriRel.App.Tests;

public sealed class StartAndVpnTests
{
    /// <summary>
    /// Contains both sections that the service's awg check looks for. The check ignores case.
    /// </summary>
    private const string AwgConfig = "[Interface]\nPrivateKey = a\nAddress = 10.1.2.3/32\n\n[Peer]\nPublicKey = b\nEndpoint = vpn.example.invalid:51820\n";

    [Fact]
    public async Task Start_ShowsAccountAndServiceState_OrThatTheServiceCannotBeReached()
    {
        await using var agent = new AccountAgentClient();
        // The service runs only inside this block. After Dispose kills it, the second view model
        // must find the pipe gone.
        using (await ServiceStandIn.StartAsync())
        {
            using var viewModel = Harness.NewViewModel(agent);
            await viewModel.StartAsync();

            Assert.False(viewModel.IsSignedIn);
            Assert.Equal("Вход не выполнен", viewModel.AccountLabel);
            Assert.NotNull(viewModel.CaptchaImage);
            Assert.True(viewModel.ServiceAvailable);
            // A fresh service starts in the stopped phase with an empty profile.
            Assert.Equal("stopped", viewModel.Phase);
            Assert.Equal("Отключено", viewModel.PhaseLabel);
        }

        using var withoutService = Harness.NewViewModel(agent);
        await withoutService.StartAsync();
        Assert.False(withoutService.ServiceAvailable);
        Assert.False(withoutService.CanToggle);
        Assert.Equal("Служба BELRIREL недоступна", withoutService.PhaseLabel);
    }

    [Fact]
    public async Task ImportedProfile_ConnectsWithNoticeAndTrayState_AndTheTrayToggleDisconnectsAndReconnects()
    {
        using var service = await ServiceStandIn.StartAsync();
        await using var agent = new AccountAgentClient();
        using var viewModel = Harness.NewViewModel(agent);
        var notices = new List<DesktopTrayNoticeEventArgs>();
        viewModel.TrayNoticeRequested += (_, notice) => notices.Add(notice);
        await viewModel.StartAsync();

        Assert.True(await viewModel.ConnectProfileAsync(new ImportedProfile(Guid.NewGuid().ToString("N"), "home-router", AwgConfig, "awg")),
            viewModel.ErrorMessage);
        Assert.Equal("connected", viewModel.Phase);
        Assert.Equal(("Подключено", "home-router", "Отключить", true),
            (viewModel.PhaseLabel, viewModel.ProfileName, viewModel.ToggleLabel, viewModel.CanToggle));
        // The service builds the detail as "Режим awg, MTU 1280, ...", using the MTU it settled on
        // for the connection.
        Assert.Contains("MTU 1280", viewModel.HealthDetail);
        // Exactly one tray notice so far, and it carries the profile name.
        Assert.Equal("home-router", Assert.Single(notices).Message);

        Assert.True(await viewModel.ToggleConnectionAsync());
        Assert.Equal(("stopped", "Подключить"), (viewModel.Phase, viewModel.ToggleLabel));
        // Disconnecting raises a second notice, of the Warning kind.
        Assert.Equal(DesktopTrayNoticeKind.Warning, notices[^1].Kind);

        // With notifications off, reconnecting adds no notice, so the count stays at two.
        viewModel.ShowConnectionNotifications = false;
        // The toggle is expected to reconnect the last profile, home-router.
        Assert.True(await viewModel.ToggleConnectionAsync());
        Assert.Equal(("connected", "home-router"), (viewModel.Phase, viewModel.ProfileName));
        Assert.Equal(2, notices.Count);
    }

    [Fact]
    public async Task ConfigWithoutPeer_IsRefusedWithTheServiceMessage()
    {
        using var service = await ServiceStandIn.StartAsync();
        await using var agent = new AccountAgentClient();
        using var viewModel = Harness.NewViewModel(agent);

        // A missing [Peer] makes the service throw InvalidDataException. Its handler returns that
        // as ok false, with a message naming both [Interface] and [Peer].
        Assert.False(await viewModel.ConnectProfileAsync(new ImportedProfile("x", "broken", "[Interface]\nPrivateKey = a\n", "awg")));
        Assert.Contains("[Peer]", viewModel.ErrorMessage);
        // The exception is thrown before the service's state is replaced, so the state still reads
        // stopped.
        await viewModel.RefreshServiceStateAsync();
        Assert.Equal("stopped", viewModel.Phase);
    }

    [Fact]
    public async Task NetworkChange_ReachesTheService()
    {
        using var service = await ServiceStandIn.StartAsync();
        await using var agent = new AccountAgentClient();
        using var viewModel = Harness.NewViewModel(agent);

        // The service's network_changed reply keeps the current state and sets the notice to "Сеть
        // изменилась, интерфейс: " followed by the uplink id that was sent.
        await viewModel.NotifyNetworkChangedAsync();

        Assert.StartsWith("Сеть изменилась", viewModel.Notice);
        // The notice ends with the id from CurrentUplinkId, which shows the request carried that
        // id.
        Assert.EndsWith(MainViewModel.CurrentUplinkId(), viewModel.Notice);
    }

    [Fact]
    public async Task Preferences_AreSavedAndReadBack_AndLaunchAtSignInErrorIsShown()
    {
        var settings = Path.Combine(Path.GetTempPath(), $"belrirel-settings-{Guid.NewGuid():N}.json");
        await using var agent = new AccountAgentClient();
        using (var viewModel = Harness.NewViewModel(agent, settings))
        {
            Assert.True(viewModel.CloseToTray && viewModel.MinimizeToTray && viewModel.ShowConnectionNotifications);
            viewModel.CloseToTray = false;
            viewModel.ShowConnectionNotifications = false;
            // Off Windows, turning on launch at sign-in is expected to fail, stay false and show
            // an error.
            if (!OperatingSystem.IsWindows())
            {
                viewModel.LaunchAtSignIn = true;
                Assert.False(viewModel.LaunchAtSignIn);
                Assert.NotEmpty(viewModel.ErrorMessage);
            }
        }

        using var reopened = Harness.NewViewModel(agent, settings);
        // Only the changed values are saved. MinimizeToTray keeps its default of true.
        Assert.Equal((false, true, false), (reopened.CloseToTray, reopened.MinimizeToTray, reopened.ShowConnectionNotifications));
        File.Delete(settings);
    }

    [Fact]
    public async Task Diagnostics_CreatesTheBundleAndShowsItsPath()
    {
        // The bundle goes to the desktop folder, which a Linux machine may not have.
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop"));
        await using var agent = new AccountAgentClient();
        using var viewModel = Harness.NewViewModel(agent);

        Assert.True(await viewModel.CreateDiagnosticsAsync(), viewModel.ErrorMessage);

        // The path is expected to name a zip file whose entries include diagnostics.txt.
        Assert.True(File.Exists(viewModel.DiagnosticsPath));
        Assert.Contains(viewModel.DiagnosticsPath, viewModel.StatusMessage);
        using (var zip = System.IO.Compression.ZipFile.OpenRead(viewModel.DiagnosticsPath))
            Assert.Contains(zip.Entries, entry => entry.Name == "diagnostics.txt");
        File.Delete(viewModel.DiagnosticsPath);
    }
}
