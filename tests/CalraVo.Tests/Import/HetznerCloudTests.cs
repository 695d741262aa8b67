using System.Net;
using System.Text.Json.Nodes;
using CalraVo.Client.Import;
using HetznerCloud.StandIn;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace CalraVo.Tests.Import;

/// <summary>The Hetzner Cloud stand-in on 127.0.0.1 and a free port, serving three servers two to a page, with the
/// program's Hetzner setting pointed at it.</summary>
public sealed class HetznerStandInFixture : IAsyncLifetime
{
    public const string Token = "test-token-0123456789";
    private readonly string serversFile = Path.GetTempFileName();
    private WebApplication? app;

    public async ValueTask InitializeAsync()
    {
        var servers = new JsonArray(
            Server(1, "web", "203.0.113.5", "2001:db8:1::/64"),
            Server(2, "db", null, "2001:db8:2::/64"),
            Server(3, "cache", "203.0.113.7", null));
        await File.WriteAllTextAsync(serversFile, servers.ToJsonString());
        app = await HetznerCloudStandIn.StartAsync(["--urls", "http://127.0.0.1:0", "--Token", Token, "--ServersFile", serversFile, "--MaxPerPage", "2"]);
        Environment.SetEnvironmentVariable(HetznerCloudClient.ApiSetting, app.Urls.First() + "/v1/");
    }

    private static JsonObject Server(long id, string name, string? ipv4, string? ipv6) => new()
    {
        ["id"] = id,
        ["name"] = name,
        ["status"] = "running",
        ["public_net"] = new JsonObject
        {
            ["ipv4"] = ipv4 is null ? null : new JsonObject { ["ip"] = ipv4 },
            ["ipv6"] = ipv6 is null ? null : new JsonObject { ["ip"] = ipv6 },
        },
        ["private_net"] = new JsonArray(),
        ["server_type"] = new JsonObject { ["name"] = "cx22" },
        ["labels"] = new JsonObject { ["env"] = "test" },
    };

    public async ValueTask DisposeAsync()
    {
        Environment.SetEnvironmentVariable(HetznerCloudClient.ApiSetting, null);
        if (app is not null) await app.DisposeAsync();
        File.Delete(serversFile);
    }
}

public sealed class HetznerCloudTests(HetznerStandInFixture fixture) : IClassFixture<HetznerStandInFixture>
{
    [Fact]
    public async Task ListsEveryServerAcrossThePages()
    {
        var listed = await new HetznerCloudClient().ListServersAsync(" " + HetznerStandInFixture.Token + "\n", TestContext.Current.CancellationToken);

        Assert.Equal(["web", "db", "cache"], listed.Servers.Select(server => server.Name));
        Assert.Empty(listed.Warnings);
        var db = listed.Servers[1];
        Assert.Equal("2001:db8:2::1", db.Resolve(HetznerAddressKind.PublicIPv4)!.Value);
        var secret = db.ToSecret(db.Resolve(HetznerAddressKind.PublicIPv6)!, "root", 22);
        Assert.Equal(("db", "2001:db8:2::1", "root"), (secret.Label, secret.Hostname, secret.Username));
        Assert.Contains("server 2, cx22", secret.Notes);
    }

    [Fact]
    public async Task RefusesABadToken()
    {
        var refused = await Assert.ThrowsAsync<HetznerCloudException>(
            () => new HetznerCloudClient().ListServersAsync("wrong-token", TestContext.Current.CancellationToken));

        Assert.Equal((HttpStatusCode.Unauthorized, "unauthorized", true), (refused.StatusCode, refused.Code, refused.IsTokenProblem));
    }
}
