using System;
using System.Data;
using System.Diagnostics.Metrics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Configuration;
using Npgsql;

using ApiHttpClient = System.Net.Http.HttpClient;

internal partial class Program
{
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
}
