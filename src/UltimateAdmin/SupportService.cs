/*
 * Provides support-ticket operations on top of the shared client: listing tickets, opening one and
 * posting a message to it. Listing throws when the client returns null, while creating and
 * messaging return null on any failure, so callers must handle two failure styles. The client adds
 * the identity headers and bearer token to each call.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WinMemoryCleaner.UltimateAdmin.Models;

namespace WinMemoryCleaner.UltimateAdmin
{
    public class SupportService : ISupportService
    {
        private readonly IUltimateAdminClient _client;

        public SupportService(IUltimateAdminClient client)
        {
            _client = client;
        }

        public async Task<List<TicketDto>> GetTicketsAsync(CancellationToken ct = default)
        {
            // The client gives a failed request back as null; it is raised, not shown as a user with no tickets.
            var response = await _client.GetAsync<List<TicketDto>>("support/tickets", ct);
            return response ?? throw new HttpRequestException("Your support tickets could not be loaded.");
        }

        /// <summary>
        /// Category and priority are sent exactly as given. These defaults match the ones on
        /// CreateTicketRequest.
        /// </summary>
        public async Task<TicketDto?> CreateTicketAsync(string subject, string message, string category = "General", string priority = "medium", CancellationToken ct = default)
        {
            try
            {
                var request = new CreateTicketRequest
                {
                    Subject = subject,
                    Message = message,
                    Category = category,
                    Priority = priority
                };

                // Null comes back for any non-success status. An unauthorized reply also clears
                // the stored access token inside the client.
                return await _client.PostAsync<CreateTicketRequest, TicketDto>("support/tickets", request, ct);
            }
            catch
            {
                return null;
            }
        }

        public async Task<TicketMessageDto?> SendMessageAsync(string ticketId, string message, CancellationToken ct = default)
        {
            try
            {
                var request = new AddMessageRequest
                {
                    Message = message
                };

                // ApiRoutes builds the route from ticketId, which is passed through without checks
                // here.
                return await _client.PostAsync<AddMessageRequest, TicketMessageDto>(ApiRoutes.SupportTicketMessages(ticketId), request, ct);
            }
            catch
            {
                return null;
            }
        }
    }
}
