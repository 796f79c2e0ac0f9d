// Starts the stand-in for the legacy SQL Server (see TdsServer.cs):
//   dotnet run --project stubs/LegacySqlServer -- <sqlite file> [port]
// A new file first gets the tables of legacy-schema.sql; the file is then served until stopped.
using LegacySqlServer;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: LegacySqlServer <sqlite file> [port]");
    return 1;
}

if (!File.Exists(args[0]))
{
    TdsServer.CreateDatabase(args[0]);
}

using var server = new TdsServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 14330);
server.Start();
Console.WriteLine($"Legacy SQL Server stand-in listening on localhost:{server.Port}, serving {args[0]}");
await Task.Delay(Timeout.Infinite);
return 0;
