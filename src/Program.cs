using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Npgsql;

internal partial class Program
{
    /// <summary>
    /// Reads appsettings.json from beside the program, with environment variables over it, and
    /// runs the stages in the order their reference checks need.
    /// </summary>
    internal static async Task Main()
    {
        IConfiguration configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false)
            .AddEnvironmentVariables()
            .Build();

        await using var mssqlConnection = new SqlConnection(configuration.GetConnectionString("LegacySqlServer"));
        await using var pgsqlConnection = new NpgsqlConnection(configuration.GetConnectionString("TargetPostgres"));
        await mssqlConnection.OpenAsync();
        await pgsqlConnection.OpenAsync();
        await using var invalidFkWriter = new StreamWriter(configuration["InvalidReferenceReportPath"]!);

        await MigrateLogisticsAsync(pgsqlConnection, mssqlConnection, invalidFkWriter);
        await MigratePlanningAndQualityAsync(pgsqlConnection, mssqlConnection, invalidFkWriter);
        var (parcelCount, skippedParcelCount) = await MigrateParcelsAsync(pgsqlConnection, mssqlConnection, invalidFkWriter);
        Console.WriteLine($"Migrated {parcelCount} parcels, skipped {skippedParcelCount}.");
        await MigrateInventoryAsync(mssqlConnection, pgsqlConnection, invalidFkWriter);

        string? sqlScriptPath = configuration["SqlScriptPath"];
        if (!string.IsNullOrWhiteSpace(sqlScriptPath))
        {
            await RunSqlScriptToLogAsync(sqlScriptPath, pgsqlConnection, configuration["SqlScriptLogPath"]!);
        }
    }

    /// <summary>
    /// Same inputs always give the same key, and the key is always negative.
    /// </summary>
    internal static long ComputeHashKey(params object[] parts)
    {
        // A null part counts as an empty string, so null and "" give the same key.
        string material = string.Join("|", parts.Select(part => part?.ToString() ?? string.Empty));
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        long value = Math.Abs(BitConverter.ToInt64(hash, 0));
        // Zero has no negative form, so it maps to -1.
        return value == 0 ? -1 : -value;
    }

    /// <summary>
    /// Writes one tab-separated line of the invalid-reference report: target table, legacy row
    /// id, column, offending value and reason.
    /// </summary>
    internal static Task LogInvalidReferenceAsync(StreamWriter writer, string tableName, object legacyId, string columnName, object value, string reason) =>
        writer.WriteLineAsync(string.Join("\t", tableName, Convert.ToString(legacyId, CultureInfo.InvariantCulture), columnName, Convert.ToString(value, CultureInfo.InvariantCulture), reason));

    /// <summary>
    /// Null and DBNull give null; any other value is converted, so a bit flag gives 0 or 1.
    /// </summary>
    internal static int? ToNullableInt(object value) =>
        value is null or DBNull ? null : Convert.ToInt32(value, CultureInfo.InvariantCulture);

    internal static long? ToNullableLong(object value) =>
        value is null or DBNull ? null : Convert.ToInt64(value, CultureInfo.InvariantCulture);

    /// <summary>
    /// For legacy values that may arrive as text: anything that does not read as a whole number
    /// gives null.
    /// </summary>
    internal static int? ParseNullableInt(object value) =>
        int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : null;

    /// <summary>
    /// A legacy date and time gives its Unix time in seconds, read as UTC; a number is taken as a
    /// Unix time already.
    /// </summary>
    internal static long? UnixTimeToLong(object value) => value switch
    {
        null or DBNull => null,
        DateTime dateTime => new DateTimeOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc)).ToUnixTimeSeconds(),
        _ => Convert.ToInt64(value, CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// The legacy parcel code when it has one; otherwise the contract code with the plot number,
    /// or, where either is missing (a soft-deleted contract has no code), "PARCEL-" and the id.
    /// </summary>
    internal static string BuildParcelCode(object maThuaRuong, string? contractCode, int parcelId, object soHieuKeUoc)
    {
        string? legacyCode = Convert.ToString(maThuaRuong, CultureInfo.InvariantCulture)?.Trim();
        if (!string.IsNullOrEmpty(legacyCode))
        {
            return legacyCode;
        }

        string? plotNo = Convert.ToString(soHieuKeUoc, CultureInfo.InvariantCulture)?.Trim();
        return !string.IsNullOrWhiteSpace(contractCode) && !string.IsNullOrEmpty(plotNo)
            ? $"{contractCode}-{plotNo}"
            : $"PARCEL-{parcelId}";
    }

    /// <summary>
    /// The plot number when the legacy row has one, else the parcel code.
    /// </summary>
    internal static string BuildParcelName(object soHieuKeUoc, string parcelCode)
    {
        string? plotNo = Convert.ToString(soHieuKeUoc, CultureInfo.InvariantCulture)?.Trim();
        return string.IsNullOrEmpty(plotNo) ? parcelCode : plotNo;
    }
}
