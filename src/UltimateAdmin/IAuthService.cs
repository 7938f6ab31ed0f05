using System;
using System.Threading;
using System.Threading.Tasks;
using WinMemoryCleaner.UltimateAdmin.Models;

namespace WinMemoryCleaner.UltimateAdmin;

/// <summary>
/// Servicio encargado de gestionar la autenticación con providers OAuth.
/// </summary>
public interface IAuthService
{
    /// <summary>
    /// Indica si el usuario actual tiene una sesión válida.
    /// </summary>
    bool IsAuthenticated { get; }

    /// <summary>
    /// Indica si falta completar el teléfono en el perfil.
    /// </summary>
    bool NeedsPhone { get; }

    /// <summary>
    /// Información del usuario autenticado actualmente.
    /// </summary>
    UserInfoDto? CurrentUser { get; }

    /// <summary>
    /// Evento que se dispara cuando cambia el estado de autenticación.
    /// </summary>
    event Action<bool>? AuthStateChanged;

    /// <summary>
    /// Inicia sesión mediante OAuth con el proveedor indicado.
    /// </summary>
    Task<bool> LoginWithOAuthAsync(string provider, CancellationToken ct = default);

    /// <summary>
    /// Autentica directamente a un usuario proporcionando sus datos del proveedor OAuth.
    /// </summary>
    Task<bool> ExchangeDirectAsync(string provider, string email, string name, string? avatar = null, CancellationToken ct = default);

    /// <summary>
    /// Actualiza el número de teléfono del usuario actual.
    /// </summary>
    Task<bool> UpdatePhoneAsync(string phone, string countryCode, string shortname, CancellationToken ct = default);

    /// <summary>
    /// Obtiene la lista de países activos.
    /// </summary>
    Task<System.Collections.Generic.List<CountryDto>> GetActiveCountriesAsync(CancellationToken ct = default);

    /// <summary>
    /// Cierra la sesión.
    /// </summary>
    void Logout();

    /// <summary>
    /// Comprueba la validez de la sesión actual.
    /// </summary>
    Task CheckCurrentSessionAsync();
}
