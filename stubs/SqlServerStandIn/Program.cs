// Stand-in for SQL Server, not the real server: starts the TDS listener on 127.0.0.1 and runs until stopped.
using SqlServerStandIn;

int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
using var server = StandInServer.Start(port);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}");
await Task.Delay(Timeout.Infinite);
