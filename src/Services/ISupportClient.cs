/*
 * Declares the support ticket operations: listing and fetching tickets, creating a ticket with
 * optional context, replying, closing or reopening, and moving attachments between the ticket and
 * a local file path. Every method takes a cancellation token and returns a generic AgentResponse
 * instead of typed ticket data, so callers must read the result from that response.
 */
using BelriRel.App.Models;

namespace BelriRel.App.Services;

internal interface ISupportClient
{
    Task<AgentResponse> GetSupportTicketsAsync(CancellationToken token);

    Task<AgentResponse> GetSupportTicketAsync(string ticketId, CancellationToken token);

    Task<AgentResponse> CreateSupportTicketAsync(
        string? category,
        string? subject,
        string message,
        string? currentVersion,
        string? configId,
        string? diagnostics,
        CancellationToken token);

    Task<AgentResponse> ReplySupportTicketAsync(string ticketId, string message, CancellationToken token);

    Task<AgentResponse> SetSupportTicketClosedAsync(string ticketId, bool closed, CancellationToken token);

    Task<AgentResponse> UploadSupportAttachmentAsync(string ticketId, string filePath, CancellationToken token);

    Task<AgentResponse> DownloadSupportAttachmentAsync(string attachmentId, string savePath, CancellationToken token);
}
