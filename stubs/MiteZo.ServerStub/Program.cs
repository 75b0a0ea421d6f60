// Runs the server stand-in by hand, e.g.
//   dotnet run --project stubs/MiteZo.ServerStub -- --urls http://127.0.0.1:5080 --data <folder>
var config = new ConfigurationBuilder().AddCommandLine(args).Build();
var app = await MiteZo.ServerStub.ServerStub.StartAsync(
    config["data"] ?? "server-data", config["urls"] ?? "http://127.0.0.1:5080");
Console.WriteLine("Listening on " + string.Join(", ", app.Urls));
await app.WaitForShutdownAsync();
