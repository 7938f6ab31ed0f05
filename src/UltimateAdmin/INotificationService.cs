using System;
using System.Threading;
using System.Threading.Tasks;
using WinMemoryCleaner.UltimateAdmin.Models;

namespace WinMemoryCleaner.UltimateAdmin;

/// <summary>
/// Servicio de Notificaciones.
/// </summary>
public interface INotificationService
{
    /// <summary>
    /// Evento lanzado al recibir una notificación.
    /// </summary>
    event Action<NotificationDto>? NotificationReceived;

    Task CheckNotificationsAsync(CancellationToken ct = default);
    Task InteractAsync(string notificationId, string eventType);
    bool ExecuteAction(string actionUrl);
    /// <summary>
    /// Pair each StartPolling with StopPolling; this interface is not IDisposable, so nothing else
    /// ends polling.
    /// </summary>
    void StartPolling();
    void StopPolling();
}
