/*
 * Builds the throwaway environment that each test runs in and removes it afterwards. StartAsync
 * creates a uniquely named PostgreSQL database and loads target-schema.sql into it. It then
 * creates a fresh SQLite legacy file, serves that file through a TdsServer on a free port, opens a
 * SqlClient connection through the server and opens the report writer in a temp folder. Tests seed
 * rows straight into the SQLite file or the target, call a stage, and read the report while the
 * writer is still open. DisposeAsync closes the writer and connections, stops the server and drops
 * the database.
 */
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using Dapper;
using LegacySqlServer;
using Microsoft.Data.Sqlite;
using Npgsql;

/// <summary>
/// One migration run as Main joins it: the real SqlConnection to the SQL Server stand-in over a
/// SQLite file of its own, the real NpgsqlConnection to a new database holding
/// sql/target-schema.sql, and a real report writer.
/// </summary>
internal sealed class MigrationRun : IAsyncDisposable
{
    /// <summary>
    /// TEST_POSTGRES overrides the admin connection, and the default names neither a database nor a
    /// password.
    /// </summary>
    private static readonly string AdminConnectionString =
        Environment.GetEnvironmentVariable("TEST_POSTGRES") ?? "Host=localhost;Port=5432;Username=postgres";

    /// <summary>
    /// The "N" format gives only lower-case hex digits, so the name can go unquoted into CREATE and
    /// DROP DATABASE without PostgreSQL's case folding changing it.
    /// </summary>
    private readonly string databaseName = "datamigrator_test_" + Guid.NewGuid().ToString("N");
    private readonly string folder = Directory.CreateTempSubdirectory("datamigrator-test").FullName;
    private TdsServer server = null!;
    private SqliteConnection legacyFile = null!;

    public NpgsqlConnection Target { get; private set; } = null!;
    public SqlConnection Legacy { get; private set; } = null!;
    public StreamWriter Report { get; private set; } = null!;
    public string ReportPath => Path.Combine(folder, "invalid-references.tsv");
    public string LegacyConnectionString => $"Server=localhost,{server.Port};Database=legacy;User ID=migrator;Password=migrator;Encrypt=false";
    public string TargetConnectionString => new NpgsqlConnectionStringBuilder(AdminConnectionString) { Database = databaseName }.ToString();

    public static async Task<MigrationRun> StartAsync()
    {
        var run = new MigrationRun();
        await using (var admin = new NpgsqlConnection(AdminConnectionString))
        {
            await admin.ExecuteAsync($"CREATE DATABASE {run.databaseName}");
        }

        run.Target = new NpgsqlConnection(run.TargetConnectionString);
        await run.Target.OpenAsync();
        await run.Target.ExecuteAsync(await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "target-schema.sql")));

        string legacyPath = Path.Combine(run.folder, "legacy.db");
        TdsServer.CreateDatabase(legacyPath);
        // This connection is used only to seed rows, writing to the SQLite file directly rather
        // than through the TDS server; Dapper opens and closes it around each insert.
        run.legacyFile = new SqliteConnection($"Data Source={legacyPath}");
        // Port 0 lets the system pick a free port. LegacyConnectionString reads that port back
        // from the listener, so it only holds the real port once Start has run.
        run.server = new TdsServer(legacyPath, 0);
        run.server.Start();
        run.Legacy = new SqlConnection(run.LegacyConnectionString);
        await run.Legacy.OpenAsync();
        run.Report = new StreamWriter(run.ReportPath);
        return run;
    }

    /// <summary>Inserts rows, all of one anonymous type, into a legacy table.</summary>
    public Task LegacyRowsAsync(string table, params object[] rows) => InsertAsync(legacyFile, table, rows);

    /// <summary>Inserts rows, all of one anonymous type, into a target table.</summary>
    public Task TargetRowsAsync(string table, params object[] rows) => InsertAsync(Target, table, rows);

    /// <summary>Runs one of Program's private stages by name.</summary>
    public static Task PrivateStage(string name, params object[] arguments) =>
        (Task)typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, arguments)!;

    /// <summary>The report's lines, each cut to table|legacy id|column|value.</summary>
    public async Task<string[]> ReportAsync()
    {
        await Report.FlushAsync();
        // The flush puts buffered lines on disk, and FileShare.ReadWrite is needed because Report
        // still holds the file open for writing.
        using var reader = new StreamReader(new FileStream(ReportPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        string text = await reader.ReadToEndAsync();
        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => string.Join("|", line.Split('\t').Take(4)))
            .ToArray();
    }

    public async ValueTask DisposeAsync()
    {
        await Report.DisposeAsync();
        Legacy.Dispose();
        server.Dispose();
        legacyFile.Dispose();
        await Target.DisposeAsync();
        await using var admin = new NpgsqlConnection(AdminConnectionString);
        await admin.ExecuteAsync($"DROP DATABASE IF EXISTS {databaseName} WITH (FORCE)");
    }

    private static Task InsertAsync(IDbConnection connection, string table, object[] rows)
    {
        // Column names come from the first row's properties, so every row must have the same
        // property names, and an empty rows array throws here. Dapper runs the INSERT once per
        // row.
        string[] columns = rows[0].GetType().GetProperties().Select(property => property.Name).ToArray();
        string sql = $"INSERT INTO {table} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", columns.Select(column => "@" + column))})";
        return connection.ExecuteAsync(sql, rows);
    }
}
