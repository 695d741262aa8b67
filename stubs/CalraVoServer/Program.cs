// Stands in for the CalraVo server and its OIDC identity provider: run it with
//   dotnet run --project stubs/CalraVoServer -- --urls http://127.0.0.1:5090
// and give the program http://127.0.0.1:5090 as its server address.
var app = await CalraVoServer.StandIn.CalraVoServerStandIn.StartAsync(args);
Console.WriteLine("CalraVo server stand-in listening on " + string.Join(", ", app.Urls));
await app.WaitForShutdownAsync();
