// Stands in for the Hetzner Cloud API (GET /v1/servers): run it with
//   dotnet run --project stubs/HetznerCloud -- --urls http://127.0.0.1:5091 --Token=<token> --ServersFile=<servers.json>
// and start CalraVo with CALRAVO_HETZNER_API=http://127.0.0.1:5091/v1/
var app = await HetznerCloud.StandIn.HetznerCloudStandIn.StartAsync(args);
Console.WriteLine("Hetzner Cloud stand-in listening on " + string.Join(", ", app.Urls));
await app.WaitForShutdownAsync();
