// Stand-in for SQL Server, not the real server: starts the TDS listener on 127.0.0.1 and runs until stopped
// (Ctrl+C or SIGTERM), then deletes its database.
using System.Runtime.InteropServices;
using SqlServerStandIn;

int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
using var server = StandInServer.Start(port);
var stopped = new TaskCompletionSource();
using var onInterrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var onTerminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}");
await stopped.Task;

void Stop(PosixSignalContext context)
{
    context.Cancel = true;
    stopped.TrySetResult();
}
