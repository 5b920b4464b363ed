/*
 * Tests the account part of the main view model, each test over its own AccountAgentClient:
 * registering, signing out and in again, refused sign-ins, Telegram linking, and a cancelled
 * request followed by a new one. Most tests begin with Harness.SignedInAsync, which registers a
 * random e-mail with the fixed captcha and password. The last test calls the client directly,
 * without a view model.
 */
using BelriRel.App.Services;

namespace BelriRel.App.Tests;

public sealed class AccountTests
{
    [Fact]
    public async Task Register_SignOut_AndSignInAgain()
    {
        await using var agent = new AccountAgentClient();
        using var viewModel = await Harness.SignedInAsync(agent);
        var email = viewModel.LoginEmail;

        Assert.True(viewModel.IsSignedIn);
        Assert.Equal("Вход выполнен: " + email, viewModel.AccountLabel);
        // Registration alone is expected to leave exactly one config, and that config must be a
        // trial.
        Assert.True(Assert.Single(viewModel.Configs).IsTrial);

        Assert.True(await viewModel.SignOutAsync());
        Assert.False(viewModel.IsSignedIn);
        Assert.Empty(viewModel.Configs);
        // After sign-out a captcha image must be shown again, because the next sign-in needs a
        // code.
        Assert.NotNull(viewModel.CaptchaImage);

        viewModel.CaptchaCode = Harness.Captcha;
        Assert.True(await viewModel.SignInAsync(Harness.Password), viewModel.ErrorMessage);
        Assert.Equal((true, email), (viewModel.IsSignedIn, viewModel.Email));
        Assert.Single(viewModel.Configs);
    }

    [Fact]
    public async Task WrongCaptchaAndWrongPassword_AreRefusedWithTheAgentMessage_AndANewCaptchaIsShown()
    {
        await using var agent = new AccountAgentClient();
        using var viewModel = await Harness.SignedInAsync(agent);
        Assert.True(await viewModel.SignOutAsync());
        var captchas = 0;
        // Counts CaptchaImage change notifications. Each refused sign-in should raise exactly one,
        // so the count goes to 1 and then to 2.
        viewModel.PropertyChanged += (_, e) => captchas += e.PropertyName == nameof(viewModel.CaptchaImage) ? 1 : 0;

        viewModel.CaptchaCode = "0000";
        Assert.False(await viewModel.SignInAsync(Harness.Password));
        Assert.Equal("Неверный код с картинки.", viewModel.ErrorMessage);
        Assert.Equal(1, captchas);
        // After a refusal the typed code is expected to be cleared, so the user enters the code
        // for the new picture.
        Assert.Empty(viewModel.CaptchaCode);

        viewModel.CaptchaCode = Harness.Captcha;
        Assert.False(await viewModel.SignInAsync("wrong-password"));
        Assert.Equal("Неверный e-mail или пароль.", viewModel.ErrorMessage);
        Assert.Equal(2, captchas);
        Assert.False(viewModel.IsSignedIn);
    }

    [Fact]
    public async Task TelegramLink_ShowsTheCommandAndTheDeepLink()
    {
        await using var agent = new AccountAgentClient();
        using var viewModel = await Harness.SignedInAsync(agent);
        Assert.Equal("Telegram не привязан", viewModel.TelegramStatus);

        Assert.True(await viewModel.CreateTelegramLinkAsync(), viewModel.ErrorMessage);

        // The code is the last space-separated word of the command, the text after "/link ". The
        // deep link must end with the same code.
        var code = viewModel.TelegramCommand.Split(' ')[^1];
        Assert.StartsWith("/link ", viewModel.TelegramCommand);
        Assert.EndsWith(code, viewModel.TelegramDeepLink);
        Assert.StartsWith("https://", viewModel.TelegramDeepLink);
    }

    [Fact]
    public async Task RequestCancelledBeforeTheAgentReplies_LeavesNoStaleReplyForTheNextRequest()
    {
        await using var agent = new AccountAgentClient();
        using var cancellation = new CancellationTokenSource();
        // The request is started and then cancelled before it is awaited. The RegisterAsync that
        // follows on the same client must get its own reply, not the reply left over from this
        // request.
        var pending = agent.GetStateAsync(cancellation.Token);
        cancellation.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => pending);

        var response = await agent.RegisterAsync($"user-{Guid.NewGuid():N}@example.org", Harness.Password, Harness.Captcha, CancellationToken.None);
        Assert.True(response.Ok);
    }
}
