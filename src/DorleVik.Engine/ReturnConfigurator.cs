/*
 * Finds state-level return definitions that a company does not yet have in ReturnsActive, and adds
 * them. DiscoverMissingReturnsAsync reads the company's current RetIDs and merges the given states
 * with each location's state. For every state it queries supported, unexpired definitions and
 * keeps those with county and city both zero that are not already held or already picked.
 * ConfigureReturnsAsync then uses one transaction to recheck each candidate, insert its
 * ReturnsActive row and run five stored procedures for it. Identifiers are quoted with double
 * quotes or brackets according to the constructor flag.
 */
using System.Data.Common;
using DorleVik.Engine.Models;

namespace DorleVik.Engine;

public class ReturnConfigurator
{
    private readonly IDatabaseProvider _provider;
    private readonly bool _isPostgres;
    private const string Log = "ReturnConfigurator";

    public ReturnConfigurator(IDatabaseProvider provider, bool isPostgres)
    {
        _provider = provider;
        _isPostgres = isPostgres;
    }

    /// <summary>
    /// Wraps a name as an identifier, e.g. RetID becomes "RetID" when the flag is set and [RetID]
    /// otherwise; the name is not escaped, and every call here passes a literal.
    /// </summary>
    private string Q(string name)
    {
        if (_isPostgres)
            return "\"" + name + "\"";
        return "[" + name + "]";
    }

    /// <summary>
    /// Discover which returns are missing and return their params.
    /// </summary>
    public async Task<List<ReturnParams>> DiscoverMissingReturnsAsync(DbConnection conn, int cmpId, List<short> geoStates, List<LocationParams> locations)
    {
        var existingRetIds = await QueryExistingRetIdsAsync(conn, cmpId);
        var missing = new List<ReturnParams>();
        // Seeding the set with the existing IDs lets one check skip returns the company already
        // has and also stop a RetID from being added twice if it comes back for more than one
        // state.
        var addedRetIds = new HashSet<int>(existingRetIds);

        // The set removes repeats, so geoStates [5] with locations in states 5 and 7 leads to two
        // definition queries, not three.
        var allGeoStates = new HashSet<short>(geoStates);
        foreach (var loc in locations)
            allGeoStates.Add(loc.GeoState);

        foreach (var geoState in allGeoStates)
        {
            var allReturns = await QueryAllReturnDefinitionsAsync(conn, geoState);
            // Only state-wide definitions qualify; any row with a nonzero county or city is
            // ignored.
            foreach (var def in allReturns.Where(d => d.GeoCounty == 0 && d.GeoCity == 0))
            {
                if (addedRetIds.Contains(def.RetID))
                    continue;

                missing.Add(BuildReturnParams(def));
                addedRetIds.Add(def.RetID);
            }
        }

        NatLog.Trace(Log, $"Discovered {missing.Count} missing return(s) for CmpID={cmpId} across {allGeoStates.Count} state(s)");
        return missing;
    }

    /// <summary>
    /// Discover missing state-level returns and configure them in a single transaction.
    /// </summary>
    public async Task<ReturnConfigurationResult> ConfigureReturnsAsync(DbConnection conn, int cmpId, List<short> geoStates, List<LocationParams> locations)
    {
        // Discovery runs before the transaction starts, which is why each return is checked again
        // inside it.
        var missing = await DiscoverMissingReturnsAsync(conn, cmpId, geoStates, locations);

        var configured = 0;
        var skipped = 0;

        // Every command below is enlisted in this transaction, and the commit comes only after all
        // returns are done. Any exception rolls back the whole batch and is rethrown, so a failure
        // on one return leaves none of them configured.
        await using var txn = await conn.BeginTransactionAsync();
        try
        {
            foreach (var ret in missing)
            {
                // A row added by another writer between discovery and this point is counted as
                // skipped and is not inserted again.
                if (await ReturnExistsAsync(conn, cmpId, ret.RetID, txn))
                {
                    NatLog.Trace(Log, $"Return '{ret.ReturnName}' (RetID={ret.RetID}) appeared since discovery, skipping");
                    skipped++;
                    continue;
                }

                NatLog.Trace(Log, $"Configuring return '{ret.ReturnName}' (RetID={ret.RetID}, geo={ret.GeoState}) for CmpID={cmpId}");

                // The ReturnsActive row is written first, then the procedures run in a fixed
                // order, each with the same CmpID and RetID.
                await InsertReturnActiveAsync(conn, cmpId, ret, txn);
                await ExecStoredProcAsync(conn, "RetAddRetRuleSettings", cmpId, ret.RetID, txn);
                await ExecStoredProcAsync(conn, "RetAddRetSpecSettings", cmpId, ret.RetID, txn);
                await ExecActivateSchedAsync(conn, cmpId, ret.RetID, txn);
                await ExecPpmtSettingsAsync(conn, cmpId, ret.RetID, txn);
                await ExecStoredProcAsync(conn, "RetAddSchedSpecSettings", cmpId, ret.RetID, txn);
                configured++;
            }
            await txn.CommitAsync();
        }
        catch
        {
            await txn.RollbackAsync();
            throw;
        }

        NatLog.Trace(Log, $"ConfigureReturns complete: {configured} configured, {skipped} skipped for CmpID={cmpId}");

        // Returns holds every discovered candidate, skipped ones included, so its count equals
        // Configured plus Skipped.
        return new ReturnConfigurationResult
        {
            Configured = configured,
            Skipped = skipped,
            Returns = missing
        };
    }

    /// <summary>
    /// FilingFreq falls back to 1 when the definition's default is zero or negative, e.g. 0 becomes
    /// 1 and 4 stays 4. DueDay and FYStart are fixed, and RegistrationNumber is not set here.
    /// </summary>
    private static ReturnParams BuildReturnParams(ReturnDefinitionInfo def)
    {
        return new ReturnParams
        {
            RetID = def.RetID,
            ReturnName = def.Name,
            GeoState = def.GeoState,
            FilingFreq = def.DftFilingFreq > 0 ? def.DftFilingFreq : (short)1,
            DueDay = 20,
            FYStart = 1
        };
    }

    /// <summary>
    /// Runs without a transaction; the result seeds the duplicate check in discovery.
    /// </summary>
    private async Task<HashSet<int>> QueryExistingRetIdsAsync(DbConnection conn, int cmpId)
    {
        var retIds = new HashSet<int>();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT {Q("RetID")} FROM {Q("ReturnsActive")} WHERE {Q("CmpID")} = @cmpId";
        AddParam(cmd, "@cmpId", cmpId);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            retIds.Add(reader.GetInt32(0));
        return retIds;
    }

    private async Task<List<ReturnDefinitionInfo>> QueryAllReturnDefinitionsAsync(DbConnection conn, short geoState)
    {
        var results = new List<ReturnDefinitionInfo>();
        await using var cmd = conn.CreateCommand();
        // Keeps only rows that are supported and have no end date or one later than the current
        // time. Ordering by county and city puts state-level rows first, in name order.
        cmd.CommandText = $@"SELECT {Q("RetID")}, {Q("Name")}, {Q("GeoState")}, {Q("GeoCounty")}, {Q("GeoCity")},
            {Q("DftFilingFreq")}, {Q("ValidFreq")}, {Q("Supported")}
            FROM {Q("ReturnDefinition")} WHERE {Q("GeoState")} = @gs AND {Q("Supported")} = 1 AND ({Q("EndEffDate")} IS NULL OR {Q("EndEffDate")} > GETDATE()) ORDER BY {Q("GeoCounty")}, {Q("GeoCity")}, {Q("Name")}";
        AddParam(cmd, "@gs", geoState);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            results.Add(new ReturnDefinitionInfo
            {
                RetID = reader.GetInt32(0),
                Name = reader.GetString(1).Trim(),
                GeoState = reader.GetInt16(2),
                GeoCounty = reader.GetInt16(3),
                GeoCity = reader.GetInt16(4),
                DftFilingFreq = reader.GetInt16(5),
                ValidFreq = reader.GetInt16(6),
                Supported = reader.GetBoolean(7)
            });
        }
        return results;
    }

    private async Task<bool> ReturnExistsAsync(DbConnection conn, int cmpId, int retId, DbTransaction? txn = null)
    {
        await using var cmd = conn.CreateCommand();
        if (txn != null) cmd.Transaction = txn;
        cmd.CommandText = $"SELECT COUNT(1) FROM {Q("ReturnsActive")} WHERE {Q("CmpID")} = @cmpId AND {Q("RetID")} = @retId";
        AddParam(cmd, "@cmpId", cmpId);
        AddParam(cmd, "@retId", retId);
        // Convert.ToInt32 accepts whatever numeric type the provider returns for COUNT, so any
        // matching row yields true.
        return Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
    }

    private async Task InsertReturnActiveAsync(DbConnection conn, int cmpId, ReturnParams ret, DbTransaction? txn = null)
    {
        await using var cmd = conn.CreateCommand();
        if (txn != null) cmd.Transaction = txn;
        cmd.CommandText = $@"
            INSERT INTO {Q("ReturnsActive")} ({Q("CmpID")}, {Q("RetID")}, {Q("RegNum")}, {Q("FilingFreq")}, {Q("DueDay")}, {Q("FYStart")})
            VALUES (@cmpId, @retId, @regNum, @filingFreq, @dueDay, @fyStart)";
        AddParam(cmd, "@cmpId", cmpId);
        AddParam(cmd, "@retId", ret.RetID);
        AddParam(cmd, "@regNum", (object?)ret.RegistrationNumber ?? DBNull.Value);
        AddParam(cmd, "@filingFreq", ret.FilingFreq);
        AddParam(cmd, "@dueDay", ret.DueDay);
        AddParam(cmd, "@fyStart", ret.FYStart);
        await cmd.ExecuteNonQueryAsync();
    }

    private async Task ExecStoredProcAsync(DbConnection conn, string procName, int cmpId, int retId, DbTransaction? txn = null)
    {
        await using var cmd = conn.CreateCommand();
        if (txn != null) cmd.Transaction = txn;
        // The procedure name is quoted like a table name, and the values bind by name to @qCmpID
        // and @qRetID.
        cmd.CommandText = "EXEC " + Q(procName) + " @qCmpID = @cmpId, @qRetID = @retId";
        AddParam(cmd, "@cmpId", cmpId);
        AddParam(cmd, "@retId", retId);
        await cmd.ExecuteNonQueryAsync();
    }

    private async Task ExecActivateSchedAsync(DbConnection conn, int cmpId, int retId, DbTransaction? txn = null)
    {
        await using var cmd = conn.CreateCommand();
        if (txn != null) cmd.Transaction = txn;
        // The schedule ID is always sent as 0.
        cmd.CommandText = "EXEC " + Q("RetActivateSched") + " @qCmpID = @cmpId, @qRetID = @retId, @qSchedID = 0";
        AddParam(cmd, "@cmpId", cmpId);
        AddParam(cmd, "@retId", retId);
        await cmd.ExecuteNonQueryAsync();
    }

    private async Task ExecPpmtSettingsAsync(DbConnection conn, int cmpId, int retId, DbTransaction? txn = null)
    {
        await using var cmd = conn.CreateCommand();
        if (txn != null) cmd.Transaction = txn;
        cmd.CommandText = "EXEC " + Q("RetAddRetPpmtSettings") + " @qCmpID = @cmpId, @qRetID = @retId, @qLocID = @locId";
        AddParam(cmd, "@cmpId", cmpId);
        AddParam(cmd, "@retId", retId);
        // LocID is always passed as -1.
        AddParam(cmd, "@locId", -1);
        await cmd.ExecuteNonQueryAsync();
    }

    private static void AddParam(DbCommand cmd, string name, object value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        // A null value is stored as DBNull.Value, so callers may pass null directly.
        p.Value = value ?? DBNull.Value;
        cmd.Parameters.Add(p);
    }
}

/// <summary>
/// Totals returned by ConfigureReturnsAsync, together with the candidate list it worked from.
/// </summary>
public class ReturnConfigurationResult
{
    public List<ReturnParams> Returns { get; set; } = new();
    public int Configured { get; set; }
    public int Skipped { get; set; }
}
