using System.Threading;
using System.Threading.Tasks;

namespace WinMemoryCleaner.UltimateAdmin;

/// <summary>
/// Gestiona el registro de la instalación y los heartbeats.
/// </summary>
public interface IInstallationService
{
    /// <summary>
    /// Registra esta instalación.
    /// </summary>
    Task<bool> RegisterAsync(CancellationToken ct = default);

    /// <summary>
    /// Envía un heartbeat.
    /// </summary>
    Task<bool> SendHeartbeatAsync(CancellationToken ct = default);

    /// <summary>
    /// Inicia el temporizador de heartbeat.
    /// </summary>
    void StartHeartbeatTimer();

    /// <summary>
    /// Detiene el temporizador de heartbeat.
    /// </summary>
    void StopHeartbeatTimer();
}
