using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Dallazo.Core.Storage;

/// <summary>
/// Shared column conversions for the SQLite stores: timestamps are TEXT in the round-trip "O"
/// format (always UTC, so text order is time order), enums and flags are INTEGER, and a null
/// value is written as SQL NULL.
/// </summary>
internal static class SqliteStoreExtensions
{
    public static string ToDbText(this DateTimeOffset value) =>
        value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    public static void Bind(this SqliteCommand command, string name, object? value) =>
        command.Parameters.AddWithValue(name, value switch
        {
            null => DBNull.Value,
            DateTimeOffset time => time.ToDbText(),
            Guid id => id.ToString(),
            bool flag => flag ? 1 : 0,
            Enum member => Convert.ToInt64(member, CultureInfo.InvariantCulture),
            _ => value,
        });

    /// <summary>
    /// INSERT of every column (bound as $column), updating the existing row in place on an id
    /// conflict. An update, unlike INSERT OR REPLACE, deletes nothing, so no cascade fires.
    /// </summary>
    public static string UpsertSql(string table, IReadOnlyList<string> columns) =>
        $"INSERT INTO {table} ({string.Join(", ", columns)}) " +
        $"VALUES ({string.Join(", ", columns.Select(c => "$" + c))}) " +
        $"ON CONFLICT(id) DO UPDATE SET {string.Join(", ", columns.Where(c => c != "id").Select(c => $"{c} = excluded.{c}"))}";

    /// <summary>Runs the command and maps every row it returns.</summary>
    public static async Task<IReadOnlyList<T>> ReadAllAsync<T>(
        this SqliteCommand command, Func<SqliteDataReader, T> map, CancellationToken cancellationToken)
    {
        var rows = new List<T>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(map(reader));
        }
        return rows;
    }

    public static string? GetStringOrNull(this SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }

    public static long? GetInt64OrNull(this SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetInt64(ordinal);
    }

    public static int? GetInt32OrNull(this SqliteDataReader reader, string column) =>
        (int?)reader.GetInt64OrNull(column);

    public static double? GetDoubleOrNull(this SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetDouble(ordinal);
    }

    public static string GetString(this SqliteDataReader reader, string column) =>
        reader.GetString(reader.GetOrdinal(column));

    public static Guid GetGuid(this SqliteDataReader reader, string column) =>
        Guid.Parse(reader.GetString(column));

    public static bool GetBool(this SqliteDataReader reader, string column) =>
        reader.GetInt64(reader.GetOrdinal(column)) != 0;

    public static int GetInt32(this SqliteDataReader reader, string column) =>
        (int)reader.GetInt64(reader.GetOrdinal(column));

    public static double GetDouble(this SqliteDataReader reader, string column) =>
        reader.GetDouble(reader.GetOrdinal(column));

    public static DateTimeOffset? GetTimeOrNull(this SqliteDataReader reader, string column) =>
        reader.GetStringOrNull(column) is { } text
            ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
            : null;

    /// <summary>JSON columns go through System.Text.Json with its default options.</summary>
    public static T? GetJsonOrNull<T>(this SqliteDataReader reader, string column) where T : class =>
        reader.GetStringOrNull(column) is { } json ? JsonSerializer.Deserialize<T>(json) : null;

    public static DateTimeOffset GetTime(this SqliteDataReader reader, string column) =>
        reader.GetTimeOrNull(column)!.Value;
}
