/*
 * Reads lookup data for states, counties, cities, tax and deduction categories, company deductions
 * and locations, return definitions and import layouts, and turns each result row into a model
 * object. Every public method takes a DbConnection that the caller has already opened and builds
 * one command on it. It runs that command and disposes the command and the reader before it
 * returns, so the connection stays with the caller. Table and column names go through Q, which
 * picks double-quote or bracket quoting from the flag given at construction. Every caller-supplied
 * value is bound through AddParam, and text columns are trimmed as they are read.
 */
using System.Data.Common;
using DorleVik.Engine.Models;

namespace DorleVik.Engine;

public class ReferenceDataService
{
    private readonly IDatabaseProvider _provider;
    private readonly bool _isPostgres;

    /// <summary>
    /// isPostgres is fixed for the life of the instance and decides how every identifier that Q
    /// emits is quoted.
    /// </summary>
    public ReferenceDataService(IDatabaseProvider provider, bool isPostgres)
    {
        _provider = provider;
        _isPostgres = isPostgres;
    }

    /// <summary>
    /// Example: Q("StateName") gives the name in double quotes when _isPostgres is true and
    /// [StateName] otherwise. The name is wrapped as given, and every call in this class passes a
    /// literal identifier.
    /// </summary>
    private string Q(string name) => _isPostgres ? $"\"{name}\"" : $"[{name}]";

    /// <summary>
    /// Returns every State row sorted by name, and an empty table gives an empty list. GeoState
    /// must come back as a 16-bit integer for GetInt16, and none of the four columns may be NULL,
    /// because the typed getters throw on DBNull.
    /// </summary>
    public async Task<List<StateInfo>> GetStatesAsync(DbConnection conn)
    {
        var results = new List<StateInfo>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $@"SELECT {Q("GeoState")}, {Q("StateAbbr")}, {Q("StateName")}, {Q("ReturnsSupported")}
            FROM {Q("State")} ORDER BY {Q("StateName")}";

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            results.Add(new StateInfo
            {
                GeoState = reader.GetInt16(0),
                StateAbbr = reader.GetString(1).Trim(),
                StateName = reader.GetString(2).Trim(),
                ReturnsSupported = reader.GetBoolean(3)
            });
        return results;
    }

    public async Task<StateInfo?> GetStateByAbbrAsync(DbConnection conn, string abbr)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $@"SELECT {Q("GeoState")}, {Q("StateAbbr")}, {Q("StateName")}, {Q("ReturnsSupported")}
            FROM {Q("State")} WHERE {Q("StateAbbr")} = @abbr";
        // The input is trimmed and upper-cased before binding, so " ca" and "Ca" both send "CA".
        // abbr must not be null. Stored abbreviations are compared as they are, so whether a row
        // matches depends on how they are stored.
        AddParam(cmd, "@abbr", abbr.Trim().ToUpper());

        using var reader = await cmd.ExecuteReaderAsync();
        // No matching row gives null. If several rows share the abbreviation, only the first row
        // the reader returns is used, and no ORDER BY fixes which one that is.
        if (!await reader.ReadAsync()) return null;
        return new StateInfo
        {
            GeoState = reader.GetInt16(0),
            StateAbbr = reader.GetString(1).Trim(),
            StateName = reader.GetString(2).Trim(),
            ReturnsSupported = reader.GetBoolean(3)
        };
    }

    public async Task<List<CountyInfo>> GetCountiesAsync(DbConnection conn, short geoState)
    {
        var results = new List<CountyInfo>();
        using var cmd = conn.CreateCommand();
        // DISTINCT collapses rows that repeat all three selected columns. A county listed twice
        // under different names still appears twice.
        cmd.CommandText = $@"SELECT DISTINCT {Q("GeoState")}, {Q("GeoCounty")}, {Q("CountyName")}
            FROM {Q("County")} WHERE {Q("GeoState")} = @gs ORDER BY {Q("CountyName")}";
        AddParam(cmd, "@gs", geoState);

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            results.Add(new CountyInfo
            {
                GeoState = reader.GetInt16(0),
                GeoCounty = reader.GetInt16(1),
                CountyName = reader.GetString(2).Trim()
            });
        return results;
    }

    public async Task<List<CityInfo>> GetCitiesAsync(DbConnection conn, short geoState, short? geoCounty = null)
    {
        var results = new List<CityInfo>();
        using var cmd = conn.CreateCommand();
        var where = $"WHERE {Q("GeoState")} = @gs";
        // Parameters can be added before CommandText is set. @gc is added only when geoCounty has
        // a value, so the parameter list always matches the placeholders in where.
        AddParam(cmd, "@gs", geoState);

        if (geoCounty.HasValue)
        {
            where += $" AND {Q("GeoCounty")} = @gc";
            AddParam(cmd, "@gc", geoCounty.Value);
        }

        // Without geoCounty, every city in the state is returned across all its counties, sorted
        // by name only, so same-named cities from different counties sit next to each other.
        cmd.CommandText = $@"SELECT DISTINCT {Q("GeoState")}, {Q("GeoCounty")}, {Q("GeoCity")}, {Q("CityName")}
            FROM {Q("City")} {where} ORDER BY {Q("CityName")}";

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            results.Add(new CityInfo
            {
                GeoState = reader.GetInt16(0),
                GeoCounty = reader.GetInt16(1),
                GeoCity = reader.GetInt16(2),
                CityName = reader.GetString(3).Trim()
            });
        return results;
    }

    /// <summary>
    /// Returns cities in a state that are "actively" filing returns as of a given date.
    /// A city is active if a city-level, county-level or state-level row in
    /// CityReporting/CountyReporting/StateReporting spans that date.
    /// </summary>
    public async Task<List<CityInfo>> GetActiveCitiesAsync(DbConnection conn, short geoState, DateTime asOfDate)
    {
        var results = new List<CityInfo>();
        using var cmd = conn.CreateCommand();
        // Each reporting table is checked with a half-open range. A row with EffDate D1 and
        // EndEffDate D2 covers asOfDate when D1 <= asOfDate < D2, so D2 itself falls outside, and
        // a NULL EndEffDate never ends. One matching StateReporting row qualifies every city of
        // the state, and a CountyReporting row qualifies every city in that county. The EXISTS
        // tests never add rows, so DISTINCT only removes City rows that repeat all four columns.
        cmd.CommandText = $@"SELECT DISTINCT c.{Q("GeoState")}, c.{Q("GeoCounty")}, c.{Q("GeoCity")}, c.{Q("CityName")}
            FROM {Q("City")} c
            WHERE c.{Q("GeoState")} = @gs AND (
                EXISTS (SELECT 1 FROM {Q("CityReporting")} cr
                    WHERE cr.{Q("GeoState")} = c.{Q("GeoState")} AND cr.{Q("GeoCounty")} = c.{Q("GeoCounty")} AND cr.{Q("GeoCity")} = c.{Q("GeoCity")}
                    AND cr.{Q("EffDate")} <= @asOf AND (cr.{Q("EndEffDate")} IS NULL OR cr.{Q("EndEffDate")} > @asOf))
                OR EXISTS (SELECT 1 FROM {Q("CountyReporting")} cor
                    WHERE cor.{Q("GeoState")} = c.{Q("GeoState")} AND cor.{Q("GeoCounty")} = c.{Q("GeoCounty")}
                    AND cor.{Q("EffDate")} <= @asOf AND (cor.{Q("EndEffDate")} IS NULL OR cor.{Q("EndEffDate")} > @asOf))
                OR EXISTS (SELECT 1 FROM {Q("StateReporting")} sr
                    WHERE sr.{Q("GeoState")} = c.{Q("GeoState")}
                    AND sr.{Q("EffDate")} <= @asOf AND (sr.{Q("EndEffDate")} IS NULL OR sr.{Q("EndEffDate")} > @asOf))
            ) ORDER BY c.{Q("CityName")}";
        AddParam(cmd, "@gs", geoState);
        AddParam(cmd, "@asOf", asOfDate);

        using (var reader = await cmd.ExecuteReaderAsync())
            while (await reader.ReadAsync())
                results.Add(new CityInfo
                {
                    GeoState = reader.GetInt16(0),
                    GeoCounty = reader.GetInt16(1),
                    GeoCity = reader.GetInt16(2),
                    CityName = reader.GetString(3).Trim()
                });

        return results;
    }

    /// <summary>
    /// Find the first city whose name starts with the given text.
    /// </summary>
    public async Task<CityInfo?> FindCityByNameAsync(DbConnection conn, short geoState, string cityName)
    {
        using var cmd = conn.CreateCommand();
        // The first match is picked by lowest GeoCounty, then lowest GeoCity, not alphabetically.
        // With "SPRING", SPRINGDALE in county 3 wins over SPRINGFIELD in county 5.
        cmd.CommandText = $@"SELECT TOP 1 {Q("GeoState")}, {Q("GeoCounty")}, {Q("GeoCity")}, {Q("CityName")}
            FROM {Q("City")} WHERE {Q("GeoState")} = @gs AND {Q("CityName")} LIKE @name
            ORDER BY {Q("GeoCounty")}, {Q("GeoCity")}";
        AddParam(cmd, "@gs", geoState);
        // The trailing % makes this a prefix match, so " spring " becomes "SPRING%". Any % or _ in
        // the input also acts as a LIKE wildcard. An empty name becomes "%", which matches every
        // city in the state.
        AddParam(cmd, "@name", cityName.Trim().ToUpper() + "%");

        using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return null;
        return new CityInfo
        {
            GeoState = reader.GetInt16(0),
            GeoCounty = reader.GetInt16(1),
            GeoCity = reader.GetInt16(2),
            CityName = reader.GetString(3).Trim()
        };
    }

    public async Task<List<TaxCategoryInfo>> GetTaxCategoriesAsync(DbConnection conn, short geoState)
    {
        var results = new List<TaxCategoryInfo>();
        using var cmd = conn.CreateCommand();
        // Only rows whose TaxCatType is 0 or 1 are returned, and other types in the table are left
        // out.
        cmd.CommandText = $@"SELECT {Q("GeoState")}, {Q("TaxCatCode")}, {Q("TaxCatName")}, {Q("TaxCatType")}
            FROM {Q("TaxCategories")} WHERE {Q("GeoState")} = @gs AND {Q("TaxCatType")} IN (0, 1) ORDER BY {Q("TaxCatCode")}";
        AddParam(cmd, "@gs", geoState);

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            results.Add(new TaxCategoryInfo
            {
                GeoState = reader.GetInt16(0),
                TaxCatCode = reader.GetInt16(1),
                TaxCatName = reader.GetString(2).Trim(),
                TaxCatType = reader.GetInt16(3)
            });
        return results;
    }

    public async Task<List<DeductionCategoryInfo>> GetDeductionCategoriesAsync(DbConnection conn)
    {
        var results = new List<DeductionCategoryInfo>();
        using var cmd = conn.CreateCommand();
        // Rows are ordered by CatOrder, with CatID breaking ties. A NULL CatOrder is mapped to 0
        // below but sorts wherever the database places NULLs, so those rows need not come first.
        cmd.CommandText = $@"SELECT {Q("CatID")}, {Q("Category")}, {Q("VertexDft")}, {Q("CatOrder")}
            FROM {Q("DeductionCategories")} ORDER BY {Q("CatOrder")}, {Q("CatID")}";

        using var reader = await cmd.ExecuteReaderAsync();
        // CatID and CatOrder go through Convert.ToInt32, which accepts whichever integer type the
        // provider returns. A NULL CatOrder becomes 0, while a NULL in Category or VertexDft makes
        // the read throw.
        while (await reader.ReadAsync())
            results.Add(new DeductionCategoryInfo
            {
                CatID = Convert.ToInt32(reader.GetValue(0)),
                Category = reader.GetString(1).Trim(),
                VertexDft = reader.GetBoolean(2),
                CatOrder = reader.IsDBNull(3) ? 0 : Convert.ToInt32(reader.GetValue(3))
            });
        return results;
    }

    /// <summary>
    /// Per-state deduction catalog: the deduction categories linked to the state
    /// in StateDeductionCategories, ordered by CatOrder and CatID.
    /// </summary>
    public async Task<List<DeductionCategoryInfo>> GetStateDeductionCategoriesAsync(DbConnection conn, short geoState)
    {
        var results = new List<DeductionCategoryInfo>();
        using var cmd = conn.CreateCommand();
        // Only categories linked to geoState in StateDeductionCategories appear. A link whose
        // CatID has no DeductionCategories row is dropped by the inner join, and a category linked
        // twice for the same state appears twice.
        cmd.CommandText = $@"SELECT dc.{Q("CatID")}, dc.{Q("Category")}, dc.{Q("VertexDft")}, dc.{Q("CatOrder")}
            FROM {Q("StateDeductionCategories")} sdc
            JOIN {Q("DeductionCategories")} dc ON sdc.{Q("CatID")} = dc.{Q("CatID")}
            WHERE sdc.{Q("GeoState")} = @gs
            ORDER BY dc.{Q("CatOrder")}, dc.{Q("CatID")}";
        AddParam(cmd, "@gs", geoState);

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            results.Add(new DeductionCategoryInfo
            {
                CatID = Convert.ToInt32(reader.GetValue(0)),
                Category = reader.GetString(1).Trim(),
                VertexDft = reader.GetBoolean(2),
                CatOrder = reader.IsDBNull(3) ? 0 : Convert.ToInt32(reader.GetValue(3))
            });
        }
        return results;
    }

    public async Task<List<DeductionMapping>> GetCompanyDeductionsAsync(DbConnection conn, int cmpId)
    {
        var results = new List<DeductionMapping>();
        using var cmd = conn.CreateCommand();
        // Each company deduction is joined to its category to get the name, and results are
        // grouped by DedType, then CatID. Here CatID is read with GetInt32, so the column must
        // come back as a 32-bit integer, unlike the Convert used in the category lists. A NULL
        // Code1 becomes an empty Code.
        cmd.CommandText = $@"SELECT cd.{Q("CatID")}, dc.{Q("Category")}, cd.{Q("DedType")}, cd.{Q("Code1")}
            FROM {Q("CompanyDeductions")} cd
            JOIN {Q("DeductionCategories")} dc ON cd.{Q("CatID")} = dc.{Q("CatID")}
            WHERE cd.{Q("CmpID")} = @cmpId
            ORDER BY cd.{Q("DedType")}, cd.{Q("CatID")}";
        AddParam(cmd, "@cmpId", cmpId);

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            results.Add(new DeductionMapping
            {
                CatID = reader.GetInt32(0),
                Category = reader.GetString(1).Trim(),
                DedType = reader.GetInt16(2),
                Code = reader.IsDBNull(3) ? "" : reader.GetString(3).Trim()
            });
        return results;
    }

    /// <summary>
    /// Get distinct GeoStates for active company location sites.
    /// </summary>
    public async Task<List<short>> GetCompanyLocationGeoStatesAsync(DbConnection conn, int cmpId)
    {
        var states = new List<short>();
        using var cmd = conn.CreateCommand();
        // Locations flagged MasterDeactivated, or with a GeoState of 0 or below, are skipped. With
        // no ORDER BY, the states come back in whatever order the database yields.
        cmd.CommandText = $@"SELECT DISTINCT {Q("GeoState")} FROM {Q("Location")}
            WHERE {Q("CmpID")} = @cmpId AND {Q("MasterDeactivated")} = 0 AND {Q("GeoState")} > 0";
        AddParam(cmd, "@cmpId", cmpId);

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            states.Add(reader.GetInt16(0));
        return states;
    }

    // ─── Return Definitions ───

    /// <summary>
    /// Get supported, not yet ended return definitions, optionally limited to the
    /// state-level returns of one state.
    /// </summary>
    public async Task<List<ReturnDefinitionInfo>> GetReturnDefinitionsAsync(
        DbConnection conn, short? geoState = null)
    {
        var results = new List<ReturnDefinitionInfo>();
        using var cmd = conn.CreateCommand();

        // The end date is compared with GETDATE(), the database server's current time, not with a
        // value from the caller. A definition whose EndEffDate has passed is left out even when
        // Supported is 1.
        var where = $"WHERE {Q("Supported")} = 1 AND ({Q("EndEffDate")} IS NULL OR {Q("EndEffDate")} > GETDATE())";
        // With geoState, only state-level definitions match, meaning those with GeoCounty and
        // GeoCity both 0. Without it, definitions for every state, county and city come back.
        if (geoState.HasValue)
        {
            where += $" AND {Q("GeoState")} = @gs AND {Q("GeoCounty")} = 0 AND {Q("GeoCity")} = 0";
            AddParam(cmd, "@gs", geoState.Value);
        }

        cmd.CommandText = $@"SELECT {Q("RetID")}, {Q("Name")}, {Q("GeoState")}, {Q("GeoCounty")}, {Q("GeoCity")},
            {Q("DftFilingFreq")}, {Q("ValidFreq")}, {Q("Supported")}
            FROM {Q("ReturnDefinition")} {where} ORDER BY {Q("Name")}";

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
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
        return results;
    }

    /// <summary>
    /// Get active tax cat codes for a return, from the most recent ReturnDefinitionHistory row.
    /// </summary>
    public async Task<List<short>> GetTaxCatCodesForReturnAsync(
        DbConnection conn, int retId, DateTime asOfDate)
    {
        using var cmd = conn.CreateCommand();
        // Among the rows that cover asOfDate under the same half-open rule as
        // GetActiveCitiesAsync, the one with the latest EffDate wins.
        cmd.CommandText = $@"SELECT TOP 1 {Q("TaxCats")}
            FROM {Q("ReturnDefinitionHistory")}
            WHERE {Q("RetID")} = @retId AND {Q("EffDate")} <= @asOf
            AND ({Q("EndEffDate")} IS NULL OR {Q("EndEffDate")} > @asOf)
            ORDER BY {Q("EffDate")} DESC";
        AddParam(cmd, "@retId", retId);
        AddParam(cmd, "@asOf", asOfDate);

        // ExecuteScalarAsync returns the first column of the first row, or null when no row
        // matches. The as cast also turns a DBNull column into null. So no row, a NULL TaxCats and
        // an empty string all give an empty list.
        var bitmask = await cmd.ExecuteScalarAsync() as string;
        if (bitmask == null || string.IsNullOrEmpty(bitmask))
            return new List<short>();

        // A non-empty string is handed to TaxCatsBitmaskDecoder.Decode, and its list is returned
        // as it is.
        return TaxCatsBitmaskDecoder.Decode(bitmask);
    }

    // ─── File Import Types + Fields ───

    public async Task<List<ImportTypeInfo>> GetImportTypesAsync(DbConnection conn)
    {
        var results = new List<ImportTypeInfo>();
        using var cmd = conn.CreateCommand();
        // Rows are sorted by DisplayOrder, which is not itself read into the model.
        cmd.CommandText = $@"SELECT {Q("ImpTypeID")}, {Q("Name")}, {Q("ImpType")}, {Q("ImpSubType")}, {Q("UserType")}
            FROM {Q("ImportTypes")} ORDER BY {Q("DisplayOrder")}";

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            results.Add(new ImportTypeInfo
            {
                ImpTypeID = reader.GetInt32(0),
                Name = reader.GetString(1).Trim(),
                ImpType = reader.GetInt16(2),
                ImpSubType = reader.GetInt16(3),
                UserType = reader.GetBoolean(4)
            });
        return results;
    }

    public async Task<List<ImportFieldInfo>> GetImportFieldsAsync(DbConnection conn, int impTypeId)
    {
        var results = new List<ImportFieldInfo>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $@"SELECT {Q("FieldID")}, {Q("ImpTypeID")}, {Q("Name")}, {Q("ListID")},
            {Q("FieldType")}, {Q("MinWidth")}, {Q("MaxWidth")}, {Q("ReqFieldGroup")}
            FROM {Q("ImportFields")} WHERE {Q("ImpTypeID")} = @tid ORDER BY {Q("FieldID")}";
        AddParam(cmd, "@tid", impTypeId);

        using var reader = await cmd.ExecuteReaderAsync();
        // MinWidth is read with GetByte and MaxWidth with GetInt32, so those columns must come
        // back in those sizes. No column here is checked for NULL.
        while (await reader.ReadAsync())
            results.Add(new ImportFieldInfo
            {
                FieldID = reader.GetInt32(0),
                ImpTypeID = reader.GetInt32(1),
                Name = reader.GetString(2).Trim(),
                ListID = reader.GetInt32(3),
                FieldType = reader.GetInt16(4),
                MinWidth = reader.GetByte(5),
                MaxWidth = reader.GetInt32(6),
                ReqFieldGroup = reader.GetInt16(7)
            });
        return results;
    }

    /// <summary>
    /// A null value is sent as DBNull.Value, which is how ADO.NET providers express SQL NULL. The
    /// parameter type is left for the provider to infer from the CLR type, so a short binds as a
    /// 16-bit integer.
    /// </summary>
    private static void AddParam(DbCommand cmd, string name, object? value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value ?? DBNull.Value;
        cmd.Parameters.Add(p);
    }
}
