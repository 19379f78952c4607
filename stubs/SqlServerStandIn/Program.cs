// Stand-in for Microsoft SQL Server (which cannot run on these machines); not part of the library.
// Usage: dotnet run --project stubs/SqlServerStandIn -- PORT [SQLITE_FILE]
using SqlServerStandIn;

if (args.Length < 1 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: SqlServerStandIn PORT [SQLITE_FILE]");
    return 2;
}
StandInServer server = new StandInServer(port, args.Length > 1 ? args[1] : null);
server.Start();
Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + server.Port + ", SQLite file " + server.File);
Thread.Sleep(Timeout.Infinite);
return 0;
