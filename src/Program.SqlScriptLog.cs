/*
 * Runs a SQL script file as one command and writes each result set to a tab-separated UTF-8 log,
 * with a numbered header, column names, one line per row and a row count.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Npgsql;

internal partial class Program
{
    private static async Task RunSqlScriptToLogAsync(string sqlFilePath, NpgsqlConnection connection, string logFilePath)
    {
        string sql = await File.ReadAllTextAsync(sqlFilePath);
        // Zero disables the timeout, so long scripts are not cut off.
        await using NpgsqlCommand command = new NpgsqlCommand(sql, connection)
        {
            CommandTimeout = 0
        };
        await using NpgsqlDataReader reader = await command.ExecuteReaderAsync();
        // Opened only after execution starts, so a failing script leaves any earlier log
        // untouched; otherwise the log is overwritten.
        await using var writer = new StreamWriter(logFilePath, false, new UTF8Encoding(false));
        int resultSetNumber = 0;
        do
        {
            // Statements returning no columns are skipped; continue goes to the NextResultAsync
            // test, so they take no set number.
            if (reader.FieldCount <= 0)
                continue;

            resultSetNumber++;
            await writer.WriteLineAsync("=================================================================");
            await writer.WriteLineAsync($"Result Set {resultSetNumber}");
            await writer.WriteLineAsync("=================================================================");
            var columnNames = Enumerable.Range(0, reader.FieldCount)
                .Select(reader.GetName)
                .ToArray();
            await writer.WriteLineAsync(string.Join("\t", columnNames));
            int rowCount = 0;
            while (await reader.ReadAsync())
            {
                rowCount++;
                var values = new string[reader.FieldCount];
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // NULL stays distinct from empty text, and line breaks and tabs become spaces
                    // so each row stays one tab-separated line.
                    values[i] = await reader.IsDBNullAsync(i)
                        ? "<NULL>"
                        : reader.GetValue(i)?.ToString()?.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ") ?? string.Empty;
                }

                await writer.WriteLineAsync(string.Join("\t", values));
            }

            await writer.WriteLineAsync($"(rows: {rowCount})");
            await writer.WriteLineAsync();
        } while (await reader.NextResultAsync());
    }
}
