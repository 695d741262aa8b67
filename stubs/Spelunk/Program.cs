// Stands in for Spelunk (the third-party server platform): run it with
//   dotnet run --project stubs/Spelunk -- --urls http://127.0.0.1:5080 --SshPort=2222 --AuthorizedKeysFile=<sshd's file> --Servers=<guid>[,<guid>]
var app = await Spelunk.StandIn.SpelunkStandIn.StartAsync(args);
Console.WriteLine("Spelunk stand-in listening on " + string.Join(", ", app.Urls));
await app.WaitForShutdownAsync();
