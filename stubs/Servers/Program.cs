// Stand-in for the outside HTTP servers the program calls, on 127.0.0.1 only (see StandInServers).
// Start: dotnet run --project stubs/Servers -- --urls http://127.0.0.1:5199
using StandIn.Servers;

var app = StandInServers.Create(args);
app.Run();
