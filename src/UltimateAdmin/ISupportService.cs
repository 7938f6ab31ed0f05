using System.Threading;
using System.Threading.Tasks;
using WinMemoryCleaner.UltimateAdmin.Models;

namespace WinMemoryCleaner.UltimateAdmin;

/// <summary>
/// Servicio reutilizable para Centro de Ayuda.
/// </summary>
public interface ISupportService
{
    /// <summary>
    /// Obtiene lista de tickets del usuario.
    /// </summary>
    Task<System.Collections.Generic.List<TicketDto>> GetTicketsAsync(CancellationToken ct = default);

    /// <summary>
    /// Crea un nuevo ticket.
    /// </summary>
    Task<TicketDto?> CreateTicketAsync(string subject, string message, string category = "General", string priority = "medium", CancellationToken ct = default);

    /// <summary>
    /// Envía un mensaje a un ticket.
    /// </summary>
    Task<TicketMessageDto?> SendMessageAsync(string ticketId, string message, CancellationToken ct = default);
}
