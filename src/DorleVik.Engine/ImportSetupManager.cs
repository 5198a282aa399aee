/*
 * Copies import setups between databases and JSON files as loosely typed column dictionaries
 * rather than fixed models. ExtractSetupAsync reads the ImportSetups row and its ImportSetupFields
 * rows through a generic SELECT * helper, turning DBNull into null, and wraps them in an
 * ImportSetupProfile. SaveToFileAsync and LoadFromFileAsync move that profile to and from JSON
 * using one shared options object. LoadSetupAsync writes a profile back inside a single
 * transaction: the setup row is inserted without its identity column, and the ID the database
 * returns replaces the old one in every field row. GetAllSetupsAsync is a separate read-only
 * listing.
 */
using System.Data.Common;
using System.Text.Json;
using DorleVik.Engine.Models;
using System.Text.Json.Serialization;

namespace DorleVik.Engine;

/// <summary>
/// Manages import setup profiles — extract, load, list, and export/import JSON.
/// </summary>
public class ImportSetupManager
{
    private readonly IDatabaseProvider _provider;
    private readonly bool _isPostgres;

    public ImportSetupManager(IDatabaseProvider provider, bool isPostgres)
    {
        _provider = provider;
        _isPostgres = isPostgres;
    }

    /// <summary>
    /// Doubles any embedded closing quote or bracket so that a name cannot end the quoting early.
    /// For example, a]b becomes [a]]b]. This matters because column names here come from dictionary
    /// keys, which may have been loaded from JSON.
    /// </summary>
    private string Q(string name) => _isPostgres ? $"\"{name.Replace("\"", "\"\"")}\"" : $"[{name.Replace("]", "]]")}]";

    /// <summary>
    /// Save and load share these options. Because nulls are never ignored, null columns are written
    /// as explicit nulls and come back as keys, which keeps the full column set on reload.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Converters = { new ObjectToInferredTypesConverter() }
    };

    /// <summary>
    /// Lists all import setups in the database.
    /// Returns summary info: ID, Name, TypeName, FileType, Delimiter, FieldCount.
    /// </summary>
    public async Task<List<ImportSetupSummary>> GetAllSetupsAsync(DbConnection connection)
    {
        var results = new List<ImportSetupSummary>();

        await using var cmd = connection.CreateCommand();
        // The LEFT JOIN keeps setups whose type has no ImportTypes row, and the correlated COUNT
        // gives 0 for a setup with no fields. Results are sorted by setup name.
        cmd.CommandText = $"""
            SELECT s.{Q("ImpSetupID")}, s.{Q("Name")}, t.{Q("Name")} AS TypeName,
                   s.{Q("FileType")}, s.{Q("Delimiter")}, s.{Q("DataStartLine")},
                   s.{Q("UserCreated")}, s.{Q("TextQualifier")},
                   (SELECT COUNT(*) FROM {Q("ImportSetupFields")} f
                    WHERE f.{Q("ImpSetupID")} = s.{Q("ImpSetupID")}) AS FieldCount
            FROM {Q("ImportSetups")} s
            LEFT JOIN {Q("ImportTypes")} t ON s.{Q("ImpTypeID")} = t.{Q("ImpTypeID")}
            ORDER BY s.{Q("Name")}
            """;

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Values are read by ordinal in SELECT order. The typed getters expect an int ID,
            // smallint FileType and DataStartLine, and a bit UserCreated. Nullable text columns
            // are checked first.
            results.Add(new ImportSetupSummary
            {
                ImpSetupID = reader.GetInt32(0),
                Name = reader.GetString(1),
                TypeName = reader.IsDBNull(2) ? "" : reader.GetString(2),
                FileType = reader.GetInt16(3),
                Delimiter = reader.IsDBNull(4) ? null : reader.GetString(4),
                DataStartLine = reader.GetInt16(5),
                UserCreated = reader.GetBoolean(6),
                TextQualifier = reader.IsDBNull(7) ? null : reader.GetString(7),
                FieldCount = Convert.ToInt32(reader.GetValue(8)),
            });
        }

        return results;
    }

    /// <summary>
    /// Extracts an import setup profile from the database for a given ImpSetupID.
    /// </summary>
    public async Task<ImportSetupProfile> ExtractSetupAsync(
        DbConnection connection, int impSetupId, string? sourceServer, string? sourceDatabase)
    {
        // Read the setup row
        var setupRows = await ReadWhereAsync(connection, "ImportSetups", "ImpSetupID", impSetupId);
        // An unknown ID throws rather than returning an empty profile.
        if (setupRows.Count == 0)
            throw new InvalidOperationException($"Import setup {impSetupId} not found.");

        var setup = setupRows[0];

        // Get import type name from lookup
        string typeName = "";
        // A missing or non-positive type ID skips the lookup and leaves the type name empty.
        var typeId = setup.TryGetValue("ImpTypeID", out var typeIdValue) ? Convert.ToInt32(typeIdValue) : 0;
        if (typeId > 0)
        {
            var typeRows = await ReadWhereAsync(connection, "ImportTypes", "ImpTypeID", typeId);
            if (typeRows.Count > 0 && typeRows[0].TryGetValue("Name", out var tn))
                typeName = tn?.ToString() ?? "";
        }

        // Read the field rows
        var fieldRows = await ReadWhereAsync(connection, "ImportSetupFields", "ImpSetupID", impSetupId);

        // Setup and Fields keep every column exactly as read, including the source ImpSetupID and
        // ImpSetupFieldID. LoadSetupAsync drops or replaces those keys.
        var profile = new ImportSetupProfile
        {
            SourceServer = sourceServer,
            SourceDatabase = sourceDatabase,
            SetupName = setup.TryGetValue("Name", out var name) ? name?.ToString() ?? "" : "",
            ImportTypeName = typeName,
            FieldCount = fieldRows.Count,
            Setup = setup,
            Fields = fieldRows
        };

        return profile;
    }

    /// <summary>
    /// Loads an import setup profile into the database, creating a new ImportSetups row
    /// with all child ImportSetupFields rows in one transaction: a failing row leaves none behind.
    /// </summary>
    public async Task<int> LoadSetupAsync(DbConnection connection,
        ImportSetupProfile profile, string? newName = null)
    {
        // Insert setup
        var setupData = new Dictionary<string, object?>(profile.Setup);
        // setupData is a copy, so setting a new name does not change profile.Setup.
        if (newName != null)
            setupData["Name"] = newName;

        // With await using, the transaction is disposed on exit. If an insert throws before
        // CommitAsync, disposal rolls back the setup row and any fields already inserted.
        await using var txn = await connection.BeginTransactionAsync();
        // The key ImpSetupID is left out by a case-insensitive match, so the database assigns a
        // fresh ID.
        var newSetupId = await InsertAndGetIdentityAsync(connection, txn, "ImportSetups", setupData, "ImpSetupID");

        // Insert fields
        foreach (var field in profile.Fields)
        {
            var fieldData = new Dictionary<string, object?>(field);
            // Points each copied field row at the new setup in place of the source setup.
            fieldData["ImpSetupID"] = newSetupId;
            // Remove matches the key exactly, so only a column named ImpSetupFieldID is dropped
            // and left for the database to generate.
            fieldData.Remove("ImpSetupFieldID");

            await InsertRowAsync(connection, txn, "ImportSetupFields", fieldData);
        }

        // The new setup ID is returned only after the setup and all of its fields are committed.
        await txn.CommitAsync();
        return newSetupId;
    }

    /// <summary>
    /// Exports an import setup profile to a JSON file.
    /// </summary>
    public static async Task SaveToFileAsync(ImportSetupProfile profile, string filePath)
    {
        // Uses the shared options, so the file is indented and includes null columns.
        var json = JsonSerializer.Serialize(profile, JsonOptions);
        await File.WriteAllTextAsync(filePath, json);
    }

    /// <summary>
    /// Loads an import setup profile from a JSON file.
    /// </summary>
    public static async Task<ImportSetupProfile> LoadFromFileAsync(string filePath)
    {
        var json = await File.ReadAllTextAsync(filePath);
        // A JSON literal null deserializes to null and is turned into an exception here. Errors
        // reading the file or parsing the JSON propagate unchanged.
        return JsonSerializer.Deserialize<ImportSetupProfile>(json, JsonOptions)
            ?? throw new InvalidOperationException("Failed to deserialize import setup profile.");
    }

    //-------------------------------------------------------------------------
    // Generic table operations
    //-------------------------------------------------------------------------

    /// <summary>
    /// Reads all rows from a table where a column matches a value.
    /// Returns rows as Dictionary with raw ADO.NET column values.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> ReadWhereAsync(
        DbConnection connection, string tableName, string columnName, object value)
    {
        var rows = new List<Dictionary<string, object?>>();

        await using var cmd = connection.CreateCommand();
        // Table and column names go through the escaping Q, while the filter value is passed as a
        // parameter.
        cmd.CommandText = $"SELECT * FROM {Q(tableName)} WHERE {Q(columnName)} = @filterVal";
        var p = cmd.CreateParameter();
        p.ParameterName = "@filterVal";
        p.Value = value;
        cmd.Parameters.Add(p);

        await using var reader = await cmd.ExecuteReaderAsync();
        // Column names are captured once before reading, and every row gets one key per column.
        // DBNull becomes null, so absent values serialize as JSON null.
        var columns = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i)).ToList();
        while (await reader.ReadAsync())
        {
            var row = new Dictionary<string, object?>();
            foreach (var col in columns)
            {
                var val = reader[col];
                row[col] = val == DBNull.Value ? null : val;
            }
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Inserts a row and returns the generated identity value.
    /// </summary>
    private async Task<int> InsertAndGetIdentityAsync(DbConnection connection, DbTransaction txn, string tableName,
        Dictionary<string, object?> row, string identityColumn)
    {
        // Exclude identity column from insert
        var columns = row.Keys.Where(k => !k.Equals(identityColumn, StringComparison.OrdinalIgnoreCase)).ToList();
        var colList = string.Join(", ", columns.Select(c => Q(c)));
        // Parameter names are positional and pair with the filtered columns by index. For example,
        // the keys ImpSetupID, Name and ImpTypeID produce the column list Name, ImpTypeID and the
        // parameters @p0, @p1.
        var paramList = string.Join(", ", columns.Select((_, i) => $"@p{i}"));

        await using var cmd = connection.CreateCommand();
        // The command must be enlisted in the transaction. SQL Server rejects commands on a
        // connection with a pending transaction unless they are.
        cmd.Transaction = txn;
        if (_isPostgres)
            cmd.CommandText = $"INSERT INTO {Q(tableName)} ({colList}) VALUES ({paramList}) RETURNING {Q(identityColumn)}";
        else
            cmd.CommandText = $"INSERT INTO {Q(tableName)} ({colList}) VALUES ({paramList}); SELECT SCOPE_IDENTITY();";

        for (var i = 0; i < columns.Count; i++)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = $"@p{i}";
            p.Value = row[columns[i]] ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }

        var result = await cmd.ExecuteScalarAsync();
        // The returned ID is converted from either SCOPE_IDENTITY()'s decimal or PostgreSQL's
        // integer.
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// Inserts a row without identity.
    /// </summary>
    private async Task InsertRowAsync(DbConnection connection, DbTransaction txn, string tableName, Dictionary<string, object?> row)
    {
        // Every key becomes a column, so the caller must already have removed any column the
        // database generates.
        var columns = row.Keys.ToList();
        var colList = string.Join(", ", columns.Select(c => Q(c)));
        var paramList = string.Join(", ", columns.Select((_, i) => $"@p{i}"));

        await using var cmd = connection.CreateCommand();
        cmd.Transaction = txn;
        cmd.CommandText = $"INSERT INTO {Q(tableName)} ({colList}) VALUES ({paramList})";

        for (var i = 0; i < columns.Count; i++)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = $"@p{i}";
            p.Value = row[columns[i]] ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }

        await cmd.ExecuteNonQueryAsync();
    }
}
