namespace WinMemoryCleaner.UltimateAdmin;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Cliente base para consumir la API de administración.
/// </summary>
public interface IUltimateAdminClient
{
    /// <summary>
    /// Base URL de la API.
    /// </summary>
    string BaseUrl { get; }

    /// <summary>
    /// Identificador de la instalación actual.
    /// </summary>
    string InstallationId { get; }

    /// <summary>
    /// Huella digital del dispositivo.
    /// </summary>
    string DeviceFingerprint { get; }

    /// <summary>
    /// Establece el token de acceso para las peticiones de la API.
    /// </summary>
    void SetAccessToken(string token);

    /// <summary>
    /// Obtiene el token de acceso actual.
    /// </summary>
    string? GetAccessToken();

    /// <summary>
    /// Realiza una petición GET.
    /// </summary>
    Task<T?> GetAsync<T>(string endpoint, CancellationToken ct = default);

    /// <summary>
    /// Realiza una petición POST.
    /// </summary>
    Task<TResponse?> PostAsync<TRequest, TResponse>(string endpoint, TRequest payload, CancellationToken ct = default);

    /// <summary>
    /// Realiza una petición POST y devuelve si tuvo éxito.
    /// </summary>
    Task<bool> PostAsync<TRequest>(string endpoint, TRequest payload, CancellationToken ct = default);
}
