using WinMemoryCleaner.UltimateAdmin;
using WinMemoryCleaner.UltimateAdmin.Models;

namespace WinMemoryCleaner.Tests;

public class AdminApiClientTests
{
    [Fact]
    public async Task SignInByExchangeThenPhoneThenSessionCheck()
    {
        await using var server = await AdminServer.StartAsync();
        var client = server.NewClient();
        var auth = new AuthService(client);
        var changes = new List<bool>();
        auth.AuthStateChanged += changes.Add;

        Assert.True(await auth.ExchangeDirectAsync("google", "ann@example.test", "Ann Lee"));
        Assert.True(auth.IsAuthenticated);
        Assert.True(auth.NeedsPhone);

        Assert.Contains(await auth.GetActiveCountriesAsync(), c => c.Shortname == "IN" && c.Phonecode == 91);
        Assert.True(await auth.UpdatePhoneAsync("9876543210", "+91", "IN"));
        Assert.False(auth.NeedsPhone);

        // A new start with the kept token restores the signed-in user from the server.
        var restored = new AuthService(client);
        await restored.CheckCurrentSessionAsync();
        Assert.Equal("ann@example.test", restored.CurrentUser?.Email);
        Assert.Equal("+91 9876543210", restored.CurrentUser?.Phone);

        auth.Logout();
        Assert.False(auth.IsAuthenticated);
        Assert.Null(client.GetAccessToken());
        Assert.Equal(new[] { true, true, false }, changes);
    }

    [Fact]
    public async Task SessionCheckWithARefusedTokenSignsOut()
    {
        await using var server = await AdminServer.StartAsync();
        var client = server.NewClient();
        client.SetAccessToken("not-a-token-the-server-issued");
        var auth = new AuthService(client);
        bool? lastState = null;
        auth.AuthStateChanged += s => lastState = s;

        await auth.CheckCurrentSessionAsync();

        Assert.False(auth.IsAuthenticated);
        Assert.Null(client.GetAccessToken());
        Assert.False(lastState);
    }

    [Fact]
    public async Task SupportTicketIsCreatedListedAndRepliedTo()
    {
        await using var server = await AdminServer.StartAsync();
        var client = server.NewClient();
        var support = new SupportService(client);

        // Signed out: the server refuses, and the refusal is raised rather than shown as no tickets.
        await Assert.ThrowsAsync<HttpRequestException>(() => support.GetTicketsAsync());
        Assert.Null(await support.CreateTicketAsync("Slow PC", "It is slow."));

        Assert.True(await new AuthService(client).ExchangeDirectAsync("google", "bob@example.test", "Bob"));
        Assert.Empty(await support.GetTicketsAsync());
        Assert.Null(await support.CreateTicketAsync(" ", "No subject"));
        Assert.Null(await support.CreateTicketAsync("No message", ""));

        var ticket = await support.CreateTicketAsync("Slow PC", "It is slow after boot.");
        Assert.NotNull(ticket);
        Assert.Equal("open", ticket!.Status);
        Assert.StartsWith("TKT-", ticket.TicketNumber);

        var reply = await support.SendMessageAsync(ticket.Id, "Still slow today.");
        Assert.Equal("Still slow today.", reply?.Message);
        Assert.Equal("Bob", reply?.SenderName);

        var listed = Assert.Single(await support.GetTicketsAsync());
        Assert.Equal(ticket.Id, listed.Id);
        Assert.Equal(new[] { "It is slow after boot.", "Still slow today." }, listed.Messages.Select(m => m.Message));
        Assert.Null(await support.SendMessageAsync("no-such-ticket", "Hello"));
    }

    [Fact]
    public async Task InstallationRegistersThenSendsHeartbeats()
    {
        await using var server = await AdminServer.StartAsync();
        var client = server.NewClient();
        var installation = new InstallationService(client);

        // Heartbeats count for known installations only.
        Assert.False(await installation.SendHeartbeatAsync());
        Assert.True(await installation.RegisterAsync());
        Assert.True(await installation.SendHeartbeatAsync());

        var registered = server.State.Installations[client.InstallationId];
        Assert.Equal(client.DeviceFingerprint, registered.Fingerprint);
        Assert.Equal(1, registered.Heartbeats);
    }

    [Fact]
    public async Task UpdateCheckOffersOnlyANewerVersionAndRefusesABadChecksum()
    {
        using var folder = new TempFolder();
        string release = folder.File("Setup.exe", TimeSpan.Zero, 4096);
        string current = DeviceIdentity.GetClientVersion();

        await using (var same = await AdminServer.StartAsync(current, release))
        {
            var check = await new UpdateService(same.NewClient()).CheckForUpdateAsync();
            Assert.False(check?.UpdateAvailable);
        }

        await using var newer = await AdminServer.StartAsync("99.1.0", release);
        var updates = new UpdateService(newer.NewClient());
        var update = await updates.CheckForUpdateAsync();
        Assert.True(update?.UpdateAvailable);
        Assert.Equal("99.1.0", update!.Version);
        Assert.Equal("4096", update.FileSizeBytes);
        Assert.Equal(newer.State.Release!.Sha256, update.ChecksumSha256);

        // The download URL is relative to the active API's host; a file that does not match its checksum, or that
        // comes with none, is not run.
        Environment.SetEnvironmentVariable(ApiRoutes.ApiBaseVariable, newer.ApiBase);
        try
        {
            foreach (var checksum in new[] { new string('0', 64), null })
            {
                update.ChecksumSha256 = checksum;
                Assert.False(await updates.DownloadAndInstallUpdateAsync(update));
                Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "TorroTraerUpdate", "TorroTraer_Setup_v99.1.0.exe")));
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable(ApiRoutes.ApiBaseVariable, null);
        }
    }

    [Fact]
    public void VersionsCompareNumberByNumber()
    {
        Assert.True(ApiRoutes.IsNewerVersion("1.10.0", "1.9.9"));
        Assert.False(ApiRoutes.IsNewerVersion("1.0", "1.0.0"));
        Assert.False(ApiRoutes.IsNewerVersion("0.9", "1.0.0"));
        Assert.False(ApiRoutes.IsNewerVersion("beta", "1.0.0"));
    }

    [Fact]
    public async Task NotificationIsReceivedOnceAndItsInteractionRecorded()
    {
        await using var server = await AdminServer.StartAsync();
        var client = server.NewClient();
        var notifications = new NotificationService(client);
        var received = new List<NotificationDto>();
        notifications.NotificationReceived += received.Add;

        await notifications.CheckNotificationsAsync();
        await notifications.CheckNotificationsAsync();
        Assert.Equal(new[] { "welcome", "survey" }, received.Select(n => n.Id));

        await notifications.InteractAsync("welcome", "click");
        var interaction = Assert.Single(server.State.Interactions);
        Assert.Equal(("welcome", client.InstallationId, "click"), (interaction.NotificationId, interaction.InstallationId, interaction.EventType));

        // After the interaction, the server no longer sends it to this installation.
        var later = new NotificationService(client);
        var laterReceived = new List<string>();
        later.NotificationReceived += n => laterReceived.Add(n.Id);
        await later.CheckNotificationsAsync();
        Assert.Equal(new[] { "survey" }, laterReceived);

        // A notification's action opens web links only.
        Assert.False(notifications.ExecuteAction("file:///etc/passwd"));
        Assert.False(notifications.ExecuteAction("javascript:alert(1)"));
        Assert.False(notifications.ExecuteAction("not a link"));
    }
}
