// Stands in for the Hetzner Cloud API, the part CalraVo's Hetzner import reads: GET /v1/servers,
// answered a page at a time with meta.pagination, behind a bearer-token check that answers a
// wrong or missing token with Hetzner's 401 error envelope.
//
// Settings (command line or environment): Token (the project token it accepts), ServersFile (a
// JSON array of server objects in the API's own shape, the project's servers), MaxPerPage (the
// largest page it serves, default 50 as Hetzner's).
using System.Text.Json.Nodes;

namespace HetznerCloud.StandIn;

public static class HetznerCloudStandIn
{
    /// <summary>Builds and starts the stand-in; pass <c>--urls http://127.0.0.1:0</c> for a free port,
    /// then read the bound address from <c>app.Urls</c>.</summary>
    public static async Task<WebApplication> StartAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        var config = app.Configuration;
        var token = config["Token"] ?? throw new InvalidOperationException("Set Token, the API token the stand-in accepts.");
        var maxPerPage = config.GetValue("MaxPerPage", 50);
        var serversFile = config["ServersFile"];
        var servers = serversFile is null
            ? new JsonArray()
            : JsonNode.Parse(await File.ReadAllTextAsync(serversFile))?.AsArray() ?? new JsonArray();

        app.MapGet("/v1/servers", (HttpRequest request) =>
        {
            if (request.Headers.Authorization.ToString() != "Bearer " + token)
            {
                return Error(StatusCodes.Status401Unauthorized, "unauthorized", "unable to authenticate");
            }

            var page = int.TryParse(request.Query["page"], out var p) && p > 0 ? p : 1;
            var perPage = int.TryParse(request.Query["per_page"], out var n) && n > 0 ? Math.Min(n, maxPerPage) : 25;
            var lastPage = Math.Max(1, (servers.Count + perPage - 1) / perPage);
            var pageServers = new JsonArray([.. servers.Skip((page - 1) * perPage).Take(perPage).Select(server => server?.DeepClone())]);

            return Results.Json(new JsonObject
            {
                ["servers"] = pageServers,
                ["meta"] = new JsonObject
                {
                    ["pagination"] = new JsonObject
                    {
                        ["page"] = page,
                        ["per_page"] = perPage,
                        ["previous_page"] = page > 1 ? page - 1 : null,
                        ["next_page"] = page < lastPage ? page + 1 : null,
                        ["last_page"] = lastPage,
                        ["total_entries"] = servers.Count,
                    },
                },
            });
        });

        await app.StartAsync();
        return app;
    }

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, statusCode: status);
}
