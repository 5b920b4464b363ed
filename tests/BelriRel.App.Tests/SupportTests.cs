/*
 * Tests notifications and support tickets on a freshly registered account. It covers marking
 * notifications read and deleting them, the ticket lifecycle from creation through reply, closing
 * and reopening, an attachment round trip, and refusing a ticket with no message.
 */
using BelriRel.App.Services;

namespace BelriRel.App.Tests;

public sealed class SupportTests
{
    [Fact]
    public async Task Notifications_AreMarkedRead_ThenTheReadOnesDeleted()
    {
        await using var agent = new AccountAgentClient();
        using var viewModel = await Harness.SignedInAsync(agent);
        // A new account starts with exactly one unread notification, labelled НОВОЕ.
        Assert.Equal(1, viewModel.UnreadCount);
        Assert.Equal("НОВОЕ", Assert.Single(viewModel.Notifications).StatusLabel);

        Assert.True(await viewModel.MarkNotificationsReadAsync(), viewModel.ErrorMessage);
        Assert.Equal(0, viewModel.UnreadCount);
        Assert.True(Assert.Single(viewModel.Notifications).IsRead);

        // Once it is marked read, deleting the read notifications removes that single
        // notification.
        Assert.True(await viewModel.DeleteReadNotificationsAsync(), viewModel.ErrorMessage);
        Assert.Empty(viewModel.Notifications);
    }

    [Fact]
    public async Task Ticket_IsCreatedRepliedClosedRefusingReplies_AndReopened()
    {
        await using var agent = new AccountAgentClient();
        using var viewModel = await Harness.SignedInAsync(agent);
        // Six categories with distinct labels are expected.
        Assert.Equal(6, viewModel.SupportCategories.Select(category => category.Label).Distinct().Count());
        viewModel.NewTicketCategory = viewModel.SupportCategories.First(category => category.Id == "payment");
        viewModel.NewTicketSubject = "Не прошла оплата";
        viewModel.NewTicketMessage = "Деньги списаны, конфига нет.";

        Assert.True(await viewModel.CreateTicketAsync(), viewModel.ErrorMessage);
        var ticket = Assert.Single(viewModel.SupportTickets);
        Assert.Equal(("Оплата", "Не прошла оплата"), (ticket.CategoryLabel, ticket.DisplaySubject));
        // The first message of a new ticket carries diagnostics that include the app version line.
        Assert.Contains("Версия: " + viewModel.AppVersion, Assert.Single(viewModel.SupportMessages).Diagnostics);

        viewModel.ReplyMessage = "Номер платежа 42.";
        Assert.True(await viewModel.ReplyAsync(), viewModel.ErrorMessage);
        Assert.Equal("Номер платежа 42.", viewModel.SupportMessages[^1].DisplayBody);

        Assert.True(await viewModel.SetTicketClosedAsync(true), viewModel.ErrorMessage);
        Assert.True(viewModel.CurrentTicket!.IsClosed);
        viewModel.ReplyMessage = "Ещё вопрос.";
        // A closed ticket refuses replies with a message containing Обращение закрыто.
        Assert.False(await viewModel.ReplyAsync());
        Assert.Contains("Обращение закрыто", viewModel.ErrorMessage);

        Assert.True(await viewModel.SetTicketClosedAsync(false), viewModel.ErrorMessage);
        // After reopening, a reply goes through again. The first message, the earlier reply and
        // this one make three.
        Assert.True(await viewModel.ReplyAsync(), viewModel.ErrorMessage);
        Assert.Equal(3, viewModel.SupportMessages.Count);
    }

    [Fact]
    public async Task Attachment_IsUploadedAndDownloadedWithTheSameBytes()
    {
        await using var agent = new AccountAgentClient();
        using var viewModel = await Harness.SignedInAsync(agent);
        // No category or subject is set here. The test expects creation to succeed with only a
        // message.
        viewModel.NewTicketMessage = "Скриншот ошибки во вложении.";
        Assert.True(await viewModel.CreateTicketAsync(), viewModel.ErrorMessage);
        var source = Path.Combine(Path.GetTempPath(), $"belrirel-{Guid.NewGuid():N}.bin");
        var saved = source + ".saved";
        // 5000 bytes, each the index times 7 cut to a byte; for example, index 40 gives 280,
        // stored as 24. Since 7 and 256 share no factor, indices 0 to 255 already produce all 256
        // byte values.
        var bytes = Enumerable.Range(0, 5000).Select(index => (byte)(index * 7)).ToArray();
        await File.WriteAllBytesAsync(source, bytes);

        Assert.True(await viewModel.UploadAttachmentAsync(source), viewModel.ErrorMessage);
        Assert.Equal(Path.GetFileName(source), viewModel.SelectedAttachment!.FileName);
        // Downloads the selected attachment, the one just uploaded, to the .saved path.
        Assert.True(await viewModel.DownloadAttachmentAsync(saved), viewModel.ErrorMessage);

        Assert.Equal(bytes, await File.ReadAllBytesAsync(saved));
        File.Delete(source);
        File.Delete(saved);
    }

    [Fact]
    public async Task TicketWithAnEmptyMessage_IsRefused()
    {
        await using var agent = new AccountAgentClient();
        using var viewModel = await Harness.SignedInAsync(agent);
        viewModel.NewTicketSubject = "Без текста";

        // A subject alone is not enough. The test expects the refusal message and no ticket.
        Assert.False(await viewModel.CreateTicketAsync());
        Assert.Equal("Опишите проблему в сообщении.", viewModel.ErrorMessage);
        Assert.Empty(viewModel.SupportTickets);
    }
}
