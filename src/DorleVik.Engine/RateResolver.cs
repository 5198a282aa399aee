/*
 * Looks up a place's state, county, city and district rates in TaxRates, writing one query for SQL
 * Server or PostgreSQL according to a flag. ResolveAsync checks a per-instance cache keyed by
 * every argument, queries on a miss, and stores the answer even when no row matched, so a missing
 * rate costs one query.
 */
using System.Data.Common;
using DorleVik.Engine.Models;

namespace DorleVik.Engine;

/// <summary>
/// Resolves the tax rates in force for a place and tax category on a date from TaxRates. Each
/// answer is kept, since a data file asks for the same place and month many times.
/// </summary>
public class RateResolver
{
    private readonly bool _isPostgres;
    /// <summary>
    /// The date is part of the key with its time of day, so two times on one day are separate
    /// entries.
    /// </summary>
    private readonly Dictionary<(short, short, short, short, DateTime), ResolvedRate> _cache = new();
    private const string Log = "RateResolver";

    public RateResolver(bool isPostgres) => _isPostgres = isPostgres;

    public bool IsPostgres => _isPostgres;

    /// <summary>
    /// Q of TaxRates gives the name in double quotes on PostgreSQL, which keeps its mixed case, and
    /// in square brackets on SQL Server.
    /// </summary>
    private string Q(string name) => _isPostgres ? $"\"{name}\"" : $"[{name}]";

    /// <summary>
    /// The latest rate row in force on asOfDate; no row gives rates of 0.
    /// </summary>
    public async Task<ResolvedRate> ResolveAsync(DbConnection conn, short geoState, short geoCounty,
        short geoCity, short taxCatCode, DateTime asOfDate)
    {
        var key = (geoState, geoCounty, geoCity, taxCatCode, asOfDate);
        if (_cache.TryGetValue(key, out var cached)) return cached;

        var rate = new ResolvedRate
        {
            GeoState = geoState, GeoCounty = geoCounty, GeoCity = geoCity,
            TaxCatCode = taxCatCode, AsOfDate = asOfDate,
        };

        await using var cmd = conn.CreateCommand();
        // SQL Server takes TOP 1 after SELECT and PostgreSQL takes LIMIT 1 at the end; the other
        // string of each pair is empty.
        var top = _isPostgres ? "" : "TOP 1 ";
        var limit = _isPostgres ? " LIMIT 1" : "";
        // A row is in force when EffDate is on or before the date and EndEffDate is null or after
        // it, so the end date itself is excluded; the latest EffDate wins.
        cmd.CommandText = $@"SELECT {top}{Q("StateRate")}, {Q("CountyRate")}, {Q("CityRate")}, {Q("DistrictRate")}
            FROM {Q("TaxRates")}
            WHERE {Q("GeoState")} = @gs AND {Q("GeoCounty")} = @gc AND {Q("GeoCity")} = @gci
              AND {Q("TaxCatCode")} = @taxCat AND {Q("EffDate")} <= @asOf
              AND ({Q("EndEffDate")} IS NULL OR {Q("EndEffDate")} > @asOf)
            ORDER BY {Q("EffDate")} DESC{limit}";
        AddParam(cmd, "@gs", geoState);
        AddParam(cmd, "@gc", geoCounty);
        AddParam(cmd, "@gci", geoCity);
        AddParam(cmd, "@taxCat", taxCatCode);
        AddParam(cmd, "@asOf", asOfDate);

        await using (var reader = await cmd.ExecuteReaderAsync())
        {
            if (await reader.ReadAsync())
            {
                // Convert.ToSingle narrows whatever numeric type the driver returns, such as
                // decimal, to float.
                rate.StateRate = Convert.ToSingle(reader.GetValue(0));
                rate.CountyRate = Convert.ToSingle(reader.GetValue(1));
                rate.CityRate = Convert.ToSingle(reader.GetValue(2));
                rate.DistrictRate = Convert.ToSingle(reader.GetValue(3));
            }
            else
            {
                NatLog.Trace(Log, $"No rate for {geoState:D2}{geoCounty:D3}{geoCity:D4} cat {taxCatCode} on {asOfDate:yyyy-MM-dd}; using 0");
            }
        }

        _cache[key] = rate;
        return rate;
    }

    private static void AddParam(DbCommand cmd, string name, object? value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value ?? DBNull.Value;
        cmd.Parameters.Add(p);
    }
}
