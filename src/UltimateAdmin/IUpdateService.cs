using System;
using System.Threading;
using System.Threading.Tasks;
using WinMemoryCleaner.UltimateAdmin.Models;

namespace WinMemoryCleaner.UltimateAdmin;

/// <summary>
/// Cliente interno de actualizaciones.
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// Consulta si hay una actualización disponible.
    /// </summary>
    Task<CheckUpdateResponse?> CheckForUpdateAsync(CancellationToken ct = default);

    /// <summary>
    /// Descarga e instala la actualización.
    /// </summary>
    Task<bool> DownloadAndInstallUpdateAsync(CheckUpdateResponse updateInfo, Action<int>? progressCallback = null, CancellationToken ct = default);
}
