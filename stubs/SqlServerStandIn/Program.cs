// SQL Server stand-in: a small TDS server that Microsoft.Data.SqlClient connects to on a loopback
// port (no encryption), which runs each request on PostgreSQL - every SQL Server database a
// PostgreSQL database of the same name - translating the T-SQL this project sends. It exists only
// so the project's database jobs can run and be tested where no SQL Server can be had.
using System.Net;
using System.Net.Sockets;
using Npgsql;
using SqlServerStandIn;

// Reads the settings, installs the kit into PostgreSQL before any client can connect, then serves
// each accepted connection on its own task until Ctrl+C or process exit cancels the shared token.
var options = Options.Parse(args);
await Kit.InstallAsync(options);
var listener = new TcpListener(IPAddress.Loopback, options.Port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{options.Port} (PostgreSQL on {options.PgHost}:{options.PgPort}).");
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Cancel();
try
{
    while (!stop.IsCancellationRequested)
    {
        var client = await listener.AcceptTcpClientAsync(stop.Token);
        client.NoDelay = true;
        _ = Task.Run(async () =>
        {
            using (client)
                await new Session(client.GetStream(), options).RunAsync(stop.Token);
        });
    }
}
catch (OperationCanceledException)
{
}
listener.Stop();

namespace SqlServerStandIn
{
    /// <summary>Where the stand-in listens, the login it accepts and the PostgreSQL server behind it.</summary>
    public sealed class Options
    {
        /// <summary>
        /// Defaults to 14333 rather than SQL Server's usual 1433, so a client must name the port in
        /// its connection string.
        /// </summary>
        public int Port = 14333;
        public string PgHost = "127.0.0.1";
        public int PgPort = 54329;
        public string PgUser = "postgres";
        public string User = "sa";
        public string Password = "stand-in";
        public string? LogFile;
        public bool Verbose = Environment.GetEnvironmentVariable("STANDIN_VERBOSE") == "1";
        private readonly object _logGate = new();

        public static Options Parse(string[] args)
        {
            var o = new Options();
            string? Env(string name) => Environment.GetEnvironmentVariable(name);
            o.Port = int.Parse(Env("STANDIN_PORT") ?? "14333");
            o.PgPort = int.Parse(Env("STANDIN_PG_PORT") ?? "54329");
            o.PgHost = Env("STANDIN_PG_HOST") ?? o.PgHost;
            o.User = Env("STANDIN_USER") ?? o.User;
            o.Password = Env("STANDIN_PASSWORD") ?? o.Password;
            o.LogFile = Env("STANDIN_LOG");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": o.Port = int.Parse(args[i + 1]); break;
                    case "--pg-port": o.PgPort = int.Parse(args[i + 1]); break;
                    case "--log": o.LogFile = args[i + 1]; break;
                }
            }
            return o;
        }

        public string PgConnectionString(string database, bool pooling = true) => new NpgsqlConnectionStringBuilder
        {
            Host = PgHost, Port = PgPort, Username = PgUser, Database = database, SearchPath = "dbo,tsql",
            Timezone = "UTC", Pooling = pooling, IncludeErrorDetail = true, CommandTimeout = 0,
        }.ConnectionString;

        public void Log(string line)
        {
            if (LogFile == null) return;
            lock (_logGate) File.AppendAllText(LogFile, $"{DateTime.Now:HH:mm:ss.fff} {line}\n");
        }
    }

    /// <summary>Puts the kit (Kit.sql) into template1, master and every database already there.</summary>
    public static class Kit
    {
        public static async Task InstallAsync(Options o)
        {
            string sql;
            using (var s = typeof(Kit).Assembly.GetManifestResourceStream("Kit.sql")!)
            using (var reader = new StreamReader(s))
                sql = await reader.ReadToEndAsync();
            var databases = new List<string>();
            await using (var c = new NpgsqlConnection(o.PgConnectionString("template1", pooling: false)))
            {
                await c.OpenAsync();
                await using (var cmd = new NpgsqlCommand(sql, c)) await cmd.ExecuteNonQueryAsync();
                await using (var cmd = new NpgsqlCommand("SELECT datname FROM pg_database WHERE NOT datistemplate AND datname <> 'postgres'", c))
                await using (var r = await cmd.ExecuteReaderAsync())
                    while (await r.ReadAsync()) databases.Add(r.GetString(0));
            }
            if (!databases.Contains("master"))
            {
                await using var c = new NpgsqlConnection(o.PgConnectionString("postgres", pooling: false));
                await c.OpenAsync();
                await using var cmd = new NpgsqlCommand("CREATE DATABASE master TEMPLATE template1", c);
                await cmd.ExecuteNonQueryAsync();
            }
            foreach (var db in databases)
            {
                await using var c = new NpgsqlConnection(o.PgConnectionString(db, pooling: false));
                await c.OpenAsync();
                await using var cmd = new NpgsqlCommand(sql, c);
                await cmd.ExecuteNonQueryAsync();
            }
        }
    }
}
