// Stand-in for SQL Server, for machines where SQL Server can't be had: a TCP server that speaks
// the part of TDS 7.4 that System.Data.SqlClient uses for MelsaTro Tools and runs the SQL on an
// in-memory SQLite database. Not part of the product.
//
// Usage: SqlServerStandIn [schema.sql] [host] [port]   (defaults: no schema, localhost, 1433)
namespace SqlServerStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        var host = args.Length > 1 ? args[1] : "localhost";
        var port = args.Length > 2 ? int.Parse(args[2]) : 1433;

        using var server = new TdsServer();
        if (args.Length > 0)
            server.Engine.RunScript(File.ReadAllText(args[0]));

        port = server.Start(host, port);
        Console.WriteLine($"SQL Server stand-in listening on {host}:{port}");
        Thread.Sleep(Timeout.Infinite);
    }
}
