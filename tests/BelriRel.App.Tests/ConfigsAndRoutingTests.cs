/*
 * Covers the configs and routing parts of the view model: connecting the selected account config,
 * buying and using the bypass add-on, saving the room link with a revision check, and editing
 * split-tunnel applications and smart routes. The tests that connect start the service process
 * through ServiceStandIn. The service's connect reply puts the mode, the MTU and the counts of
 * smartRoutes and splitApps entries into the health detail. The other tests use only the account
 * client and a fresh settings file.
 */
using BelriRel.App.Models;
using BelriRel.App.Services;

namespace BelriRel.App.Tests;

public sealed class ConfigsAndRoutingTests
{
    [Fact]
    public async Task SelectedConfig_ConnectsWithItsConfigText_AndRefreshReloadsTheList()
    {
        using var service = await ServiceStandIn.StartAsync();
        await using var agent = new AccountAgentClient();
        using var viewModel = await Harness.SignedInAsync(agent);

        Assert.True(await viewModel.RefreshConfigsAsync(), viewModel.ErrorMessage);
        Assert.Equal("Конфиги обновлены.", viewModel.StatusMessage);
        // The trial config made at registration is named Пробный доступ, and it is the one
        // selected after the refresh.
        Assert.Equal("Пробный доступ", viewModel.SelectedConfig!.DisplayName);

        Assert.True(await viewModel.ConnectSelectedConfigAsync(), viewModel.ErrorMessage);
        Assert.Equal(("connected", "Пробный доступ"), (viewModel.Phase, viewModel.ProfileName));
        // The service builds the detail as "Режим " followed by the mode, so this shows that the
        // config went out in awg mode.
        Assert.StartsWith("Режим awg", viewModel.HealthDetail);
    }

    [Fact]
    public async Task Bypass_IsRefusedForAConfigWithoutIt_AndConnectsTheQwdttProfileOnceTheAddonIsPaid()
    {
        using var service = await ServiceStandIn.StartAsync();
        await using var agent = new AccountAgentClient();
        using var viewModel = await Harness.SignedInAsync(agent);
        // With bypass switched on, connecting needs the qwdtt part of the config, which the trial
        // config does not have yet.
        viewModel.BypassEnabled = true;

        Assert.False(await viewModel.ConnectSelectedConfigAsync());
        Assert.Equal("Обход БС не подключён для этого конфига.", viewModel.ErrorMessage);

        Assert.True(viewModel.SelectedConfig!.CanBuyQwdttAddon);
        Assert.True(await viewModel.BuyQwdttAddonAsync(), viewModel.ErrorMessage);
        // The purchase tests show that a check made before this line leaves the payment pending.
        // Writing the id to the paid-payments file first lets the next check complete the add-on.
        Harness.MarkPaid(viewModel.PendingPaymentId);
        Assert.True(await viewModel.CheckPaymentAsync(), viewModel.ErrorMessage);
        Assert.True(viewModel.SelectedConfig!.HasQwdtt);

        Assert.True(await viewModel.ConnectSelectedConfigAsync(), viewModel.ErrorMessage);
        // The profile name is the config name joined with " · Обход БС". The detail starts with
        // "Режим qwdtt", so the service accepted the qwdtt config, which it requires to parse as a
        // JSON object.
        Assert.Equal("Пробный доступ · Обход БС", viewModel.ProfileName);
        Assert.StartsWith("Режим qwdtt", viewModel.HealthDetail);
    }

    [Fact]
    public async Task QwdttRoom_IsSaved_AndASaveAtAStaleRevisionIsRefused()
    {
        await using var agent = new AccountAgentClient();
        using var first = await Harness.SignedInAsync(agent);
        // This second view model on the same client loads the room before the first one saves, so
        // it holds the older revision.
        using var second = Harness.NewViewModel(agent);
        Assert.True(await second.LoadQwdttRoomAsync());

        first.QwdttRoomLink = "https://rooms.example.org/family";
        Assert.True(await first.SaveQwdttRoomAsync(), first.ErrorMessage);
        Assert.True(await first.LoadQwdttRoomAsync());
        Assert.Equal("https://rooms.example.org/family", first.QwdttRoomLink);

        second.QwdttRoomLink = "https://rooms.example.org/other";
        // This save is refused because the revision it loaded is no longer current. The expected
        // message contains уже изменилась.
        Assert.False(await second.SaveQwdttRoomAsync());
        Assert.Contains("уже изменилась", second.ErrorMessage);
    }

    [Fact]
    public async Task SplitApplications_AreAddedOnceRemovedSaved_AndReadBackWithTheFlags()
    {
        await using var agent = new AccountAgentClient();
        using var viewModel = Harness.NewViewModel(agent);
        var browser = Path.Combine(Path.GetTempPath(), "Apps", "Browser.exe");
        viewModel.AddSplitApplication(browser);
        viewModel.AddSplitApplication(Path.Combine(Path.GetTempPath(), "Apps", "Game.exe"));
        // The same path in upper case is expected to count as a duplicate, so the list stays at
        // two entries.
        viewModel.AddSplitApplication(browser.ToUpperInvariant());
        Assert.Equal(2, viewModel.SplitApplications.Count);

        // Index 1 is Game.exe, so Browser.exe is the only application left to save.
        viewModel.SelectedSplitApplication = viewModel.SplitApplications[1];
        viewModel.RemoveSelectedSplitApplication();
        viewModel.SplitTunnelingEnabled = true;
        viewModel.BypassEnabled = true;
        Assert.True(await viewModel.SaveRoutingSettingsAsync(), viewModel.ErrorMessage);

        using var reopened = Harness.NewViewModel(agent);
        Assert.True(await reopened.LoadRoutesAsync());
        // Smart routing was never switched on, so only the split and bypass flags read back as
        // true.
        Assert.Equal((false, true, true), (reopened.SmartRoutingEnabled, reopened.SplitTunnelingEnabled, reopened.BypassEnabled));
        var application = Assert.Single(reopened.SplitApplications);
        // The stored path keeps the casing of the first add. The name is the file name without
        // .exe.
        Assert.Equal((browser, "Browser"), (application.Path, application.Name));
    }

    [Fact]
    public async Task SmartRoutesAndSplitApplications_ReachTheServiceOnlyWhenTheirSwitchIsOn()
    {
        using var service = await ServiceStandIn.StartAsync();
        await using var agent = new AccountAgentClient();
        using var viewModel = Harness.NewViewModel(agent);
        // An imported awg profile that has both [Interface] and [Peer], the two sections the
        // service's connect check looks for.
        var profile = new ImportedProfile("p", "office", "[Interface]\nPrivateKey = a\n[Peer]\nPublicKey = b\n", "awg");
        Assert.True(await viewModel.RefreshSmartRoutesAsync(), viewModel.ErrorMessage);
        Assert.StartsWith($"Маршрутов: {viewModel.SmartRoutes.Count} · версия", viewModel.RoutesSummary);
        viewModel.AddSplitApplication(@"C:\Apps\Browser.exe");

        Assert.True(await viewModel.ConnectProfileAsync(profile), viewModel.ErrorMessage);
        // With both switches off, the service counts no routes and no applications, even though
        // routes are loaded and one application has been added.
        Assert.EndsWith("маршрутов: 0, приложений: 0", viewModel.HealthDetail);

        viewModel.SmartRoutingEnabled = viewModel.SplitTunnelingEnabled = true;
        Assert.True(await viewModel.ConnectProfileAsync(profile), viewModel.ErrorMessage);
        // Once both switches are on, the service counts every loaded route and the one added
        // application. For example, with 150 routes the detail ends "маршрутов: 150, приложений:
        // 1".
        Assert.EndsWith($"маршрутов: {viewModel.SmartRoutes.Count}, приложений: 1", viewModel.HealthDetail);
        Assert.NotEmpty(viewModel.SmartRoutes);
    }
}
