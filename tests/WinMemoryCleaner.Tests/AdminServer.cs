using AdminApi;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using WinMemoryCleaner.UltimateAdmin;

namespace WinMemoryCleaner.Tests;

/// <summary>The admin API replacement from stubs/, started in-process on a free loopback port.</summary>
public sealed class AdminServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private AdminServer(WebApplication app, AdminState state, string apiBase)
    {
        _app = app;
        State = state;
        ApiBase = apiBase;
    }

    public AdminState State { get; }
    public string ApiBase { get; }

    public static async Task<AdminServer> StartAsync(string? releaseVersion = null, string? releaseFile = null)
    {
        var state = new AdminState(releaseVersion, releaseFile);
        // Port 0 lets the system pick a free loopback port, so parallel or repeated runs do not
        // clash over a fixed one.
        var app = AdminApiServer.Create("http://127.0.0.1:0", state);
        await app.StartAsync();
        // The bound address with its real port is known only once the server has started, so this
        // read must follow StartAsync.
        string address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new AdminServer(app, state, address + AdminApiServer.ApiPath);
    }

    public UltimateAdminClient NewClient() => new UltimateAdminClient(ApiBase);

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
