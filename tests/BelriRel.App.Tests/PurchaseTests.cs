/*
 * Tests buying a plan, renewing a config, and refusing a purchase when no plan is chosen. A
 * payment stays pending until Harness.MarkPaid writes its id to the paid-payments file, so each
 * test checks the payment once before and once after marking it. A second view model on the same
 * client shows that the pending payment survives a restart.
 */
using BelriRel.App.Services;

namespace BelriRel.App.Tests;

public sealed class PurchaseTests
{
    [Fact]
    public async Task PlanPurchase_StaysPendingUntilPaid_SurvivesARestart_AndThenCreatesTheConfig()
    {
        await using var agent = new AccountAgentClient();
        using var viewModel = await Harness.SignedInAsync(agent);
        viewModel.SelectedPlan = viewModel.Plans.First(plan => plan.QwdttAvailable);
        viewModel.NewConfigName = "Дом";
        viewModel.BuyWithQwdtt = true;

        Assert.True(await viewModel.BuyPlanAsync(), viewModel.ErrorMessage);
        Assert.StartsWith("https://", viewModel.PaymentUrl);
        // Before the payment is marked paid, the check succeeds but the status stays Ожидает
        // оплаты and no new config appears.
        Assert.True(await viewModel.CheckPaymentAsync());
        Assert.Equal("Ожидает оплаты", viewModel.PaymentStatus);
        Assert.Single(viewModel.Configs);

        using var restarted = Harness.NewViewModel(agent);
        await restarted.StartAsync();
        // StartAsync on a new view model is expected to pick up the same pending payment id.
        Assert.Equal(viewModel.PendingPaymentId, restarted.PendingPaymentId);

        Harness.MarkPaid(restarted.PendingPaymentId);
        Assert.True(await restarted.CheckPaymentAsync(), restarted.ErrorMessage);
        // Payment clears the pending id and adds the config named Дом with the bypass add-on,
        // since BuyWithQwdtt was set.
        Assert.Equal(("Оплачено", string.Empty), (restarted.PaymentStatus, restarted.PendingPaymentId));
        var bought = Assert.Single(restarted.Configs, config => config.DisplayName == "Дом");
        Assert.True(bought.HasQwdtt);
        Assert.Contains(restarted.Notifications, notification => notification.Title == "Оплата получена");
    }

    [Fact]
    public async Task Renewal_ExtendsTheConfigOncePaid()
    {
        await using var agent = new AccountAgentClient();
        using var viewModel = await Harness.SignedInAsync(agent);
        var daysBefore = viewModel.SelectedConfig!.DaysLeft;
        viewModel.SelectedRenewalOption = viewModel.SelectedConfig.RenewalOptions.First(option => option.Days == 30);

        Assert.True(await viewModel.RenewSelectedConfigAsync(), viewModel.ErrorMessage);
        Assert.True(await viewModel.CheckPaymentAsync());
        // The renewal changes nothing while it is unpaid. After payment, 7 days left would become
        // 37.
        Assert.Equal(daysBefore, viewModel.SelectedConfig!.DaysLeft);

        Harness.MarkPaid(viewModel.PendingPaymentId);
        Assert.True(await viewModel.CheckPaymentAsync(), viewModel.ErrorMessage);
        Assert.Equal(daysBefore + 30, viewModel.SelectedConfig!.DaysLeft);
    }

    [Fact]
    public async Task PurchaseWithoutAChosenPlan_IsRefusedWithAMessage()
    {
        await using var agent = new AccountAgentClient();
        using var viewModel = Harness.NewViewModel(agent);

        Assert.False(await viewModel.BuyPlanAsync());
        Assert.Equal("Выберите тариф.", viewModel.ErrorMessage);
        // No payment is started, so the pending id stays empty.
        Assert.Empty(viewModel.PendingPaymentId);
    }
}
