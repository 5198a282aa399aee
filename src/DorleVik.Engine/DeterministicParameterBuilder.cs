/*
 * Turns a deterministic generation request into GenerationParameters along one of two paths chosen
 * by BuildAsync. The create path builds synthetic locations from randomly shuffled active cities
 * in each requested state and adds state-level return definitions. The existing path reads a
 * company's active locations and returns, then filters them, pads them or extends them. Both paths
 * take the default period from the release info's MIF month and share the tax-category,
 * county-name, shuffle and quoting helpers. Within a call, one seeded Random drives every random
 * choice, so the same seed over the same reference data reproduces the same output.
 */
using System.Data.Common;
using DorleVik.Engine.Models;

namespace DorleVik.Engine;

/// <summary>
/// Converts a DeterministicGenerationRequest into a GenerationParameters object.
/// Handles both 'create' mode (synthetic random companies/locations) and 'existing'
/// mode (queries live data from a target company).
/// </summary>
public class DeterministicParameterBuilder
{
    /// <summary>
    /// Not queried directly here; it is handed to ReferenceDataService and ReturnConfigurator.
    /// </summary>
    private readonly IDatabaseProvider _provider;
    /// <summary>
    /// Selects the identifier quoting style in Q and is passed on to every helper service.
    /// </summary>
    private readonly bool _isPostgres;
    /// <summary>
    /// Tag passed to every NatLog.Trace call in this class.
    /// </summary>
    private const string Log = "DeterministicBuilder";

    public DeterministicParameterBuilder(IDatabaseProvider provider, bool isPostgres)
    {
        _provider = provider;
        _isPostgres = isPostgres;
    }

    /// <summary>Quote a column name for the current dialect.</summary>
    private string Q(string name) => _isPostgres ? $"\"{name}\"" : $"[{name}]";

    /// <summary>
    /// Build GenerationParameters from a deterministic request.
    /// </summary>
    public async Task<GenerationParameters> BuildAsync(
        DbConnection conn,
        DeterministicGenerationRequest request)
    {
        NatLog.Trace(Log, $"Building deterministic parameters: Mode={request.Mode}, " +
            $"States=[{string.Join(",", request.StateAbbreviations)}], Locations={request.LocationCount}");

        // Comparison is case-insensitive, and any other mode value, not only "create", falls
        // through to the create path.
        if (request.Mode.Equals("existing", StringComparison.OrdinalIgnoreCase))
            return await BuildExistingAsync(conn, request);
        
        return await BuildCreateAsync(conn, request);
    }

    private async Task<GenerationParameters> BuildCreateAsync(
        DbConnection conn,
        DeterministicGenerationRequest request)
    {
        // Without a request seed the tick count is used, so the run can't be reproduced unless the
        // seed from the Description is reused.
        var seed = request.Seed ?? Environment.TickCount;
        var rng = new Random(seed);
        var refData = new ReferenceDataService(_provider, _isPostgres);

        // Resolve MIF month from DatabaseReleaseInfo
        var releaseInfo = await DatabaseVersionChecker.GetReleaseInfoAsync(conn, _isPostgres);
        // When no release info or MIF month is available, the first day of the current local month
        // is used instead.
        var mifMonth = releaseInfo?.MifMonth
            ?? new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        NatLog.Trace(Log, $"MIF month resolved: {mifMonth:yyyy-MM}");

        // Unknown abbreviations are only traced and skipped; an exception is raised only when none
        // of them resolve.
        var states = new List<StateInfo>();
        foreach (var abbr in request.StateAbbreviations)
        {
            var state = await refData.GetStateByAbbrAsync(conn, abbr);
            if (state != null) states.Add(state);
            else NatLog.Trace(Log, $"State not found: {abbr}");
        }
        if (states.Count == 0)
            throw new InvalidOperationException("No valid states found for the given abbreviations.");

        // Distribute locations evenly across states
        var locationsPerState = DistributeEvenly(request.LocationCount, states.Count);

        // Locations and returns accumulate across all states, so codes and counts are global to
        // the request.
        var locations = new List<LocationParams>();
        var returns = new List<ReturnParams>();
        StateInfo? primaryState = null;
        for (int s = 0; s < states.Count; s++)
        {
            var state = states[s];
            // The first resolved state becomes the company's state even if it is later skipped for
            // having no active cities.
            if (primaryState == null) primaryState = state;
            var locCount = locationsPerState[s];
            var cities = await refData.GetActiveCitiesAsync(conn, state.GeoState, mifMonth);

            // A skipped state's share of locations is not redistributed, so the result can hold
            // fewer locations than LocationCount.
            if (cities.Count == 0)
            {
                NatLog.Trace(Log, $"No active cities found for {state.StateAbbr}, skipping");
                continue;
            }

            // Randomize which cities get used for this state
            Shuffle(cities, rng);
            // When a state has fewer active cities than its share, it simply gets fewer locations;
            // no city is reused within a state.
            var usedCities = cities.Take(locCount).ToList();
            // The county cache is per state, so each state's county list is loaded at most once
            // when its counties are found.
            var countyNameCache = new Dictionary<(short, short), string>();

            // Build locations from cities
            for (int i = 0; i < usedCities.Count; i++)
            {
                var city = usedCities[i];
                var countyName = await GetCountyNameAsync(conn, refData, countyNameCache, city.GeoState, city.GeoCounty);
                
                // Numbering continues across states: with two states of three locations each,
                // codes run LOC001–LOC003, then LOC004–LOC006.
                var globalIndex = locations.Count + 1;
                // Tax-category picks consume the same Random right after the shuffle, so
                // reordering these steps changes every later result for a given seed.
                var taxCats = PickTaxCategories(ResolveTaxCategories(request), vary: true, 
                    locationIndex: i, rng: rng);
                locations.Add(new LocationParams
                {
                    Code = $"LOC{globalIndex:D3}",
                    Name = $"{city.CityName} Location",
                    City = city.CityName,
                    State = state.StateAbbr,
                    County = countyName,
                    GeoState = city.GeoState,
                    GeoCounty = city.GeoCounty,
                    GeoCity = city.GeoCity,
                    InCity = true,
                    TaxCategories = taxCats
                });
            }

            // Generate state-level returns (no local returns in deterministic mode)
            var defs = await refData.GetReturnDefinitionsAsync(conn, state.GeoState);
            // Only definitions with both GeoCounty and GeoCity equal to zero count as state-level.
            foreach (var def in defs.Where(r => r.GeoCounty == 0 && r.GeoCity == 0))
            {
                // A non-positive default filing frequency becomes 1, and due day and fiscal-year
                // start are fixed rather than read from the definition.
                returns.Add(new ReturnParams
                {
                    RetID = def.RetID,
                    ReturnName = def.Name,
                    GeoState = state.GeoState,
                    FilingFreq = def.DftFilingFreq > 0 ? def.DftFilingFreq : (short)1,
                    DueDay = 20,
                    FYStart = 1
                });
            }
        }

        // Resolve time range
        var startPeriod = request.StartPeriod ?? mifMonth;
        // With neither bound supplied, generation covers the single MIF month.
        var endPeriod = request.EndPeriod ?? mifMonth;

        // The Description lists the requested abbreviations as given, including any that failed to
        // resolve.
        var parameters = new GenerationParameters
        {
            Description = $"Deterministic generation: {string.Join(", ", request.StateAbbreviations)} | {request.LocationCount} locations | Seed={seed}",
            Company = new CompanyParams
            {
                Code = request.CompanyCode,
                Name = request.CompanyName,
                GeoState = primaryState?.GeoState ?? 0,
                State = primaryState?.StateAbbr,
                Industry = "General Merchandise"
            },
            Locations = locations,
            Returns = returns,
            DataVolume = new DataVolumeParams
            {
                StartPeriod = startPeriod,
                EndPeriod = endPeriod,
                Volume = request.Volume,
                CustomTransactionsPerLocationPerPeriod = request.CustomTransactionsPerLocationPerPeriod,
                AnnualRevenueTarget = request.AnnualRevenueTarget,
                TaxCategories = ResolveTaxCategories(request),
                RandomizeTaxCategories = true
            }
        };

        // The counts may be lower than requested when states were skipped or had too few cities.
        NatLog.Trace(Log, $"Built {locations.Count} locations, {returns.Count} returns for create mode");
        return parameters;
    }


    private async Task<GenerationParameters> BuildExistingAsync(
        DbConnection conn,
        DeterministicGenerationRequest request)
    {
        // Existing mode can't proceed without a company ID.
        if (!request.CmpID.HasValue) throw new InvalidOperationException("CmpID is required for existing mode.");
        var cmpId = request.CmpID.Value;
        NatLog.Trace(Log, $"Building existing mode for CmpID={cmpId}");

        // Resolve MIF month from DatabaseReleaseInfo
        var releaseInfo = await DatabaseVersionChecker.GetReleaseInfoAsync(conn, _isPostgres);
        // Same current-month fallback as the create path.
        var mifMonth = releaseInfo?.MifMonth
            ?? new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);

        // Query live company data
        var companyParams = await QueryCompanyAsync(conn, cmpId);
        // A missing company stops the build before locations or returns are queried.
        if (companyParams == null)
            throw new InvalidOperationException($"Company with CmpID={cmpId} not found.");

        var locations = await QueryLocationsAsync(conn, cmpId);

        // Locations and returns are loaded unfiltered first; the state filter below narrows them
        // afterwards.
        var returns = await QueryReturnsAsync(conn, cmpId);

        // AllReporting: exhaustive one-per-combination coverage — no random location assignment
        var isAllReporting = request.TaxCategoryMode
            .Equals("allReporting", StringComparison.OrdinalIgnoreCase);

        // Filter to requested states
        if (request.StateAbbreviations.Count > 0)
        {
            // Matching is case-insensitive, and locations whose State column is null are always
            // dropped by this filter.
            var stateFilter = new HashSet<string>(request.StateAbbreviations, StringComparer.OrdinalIgnoreCase);
            locations = locations.Where(l => l.State != null && stateFilter.Contains(l.State)).ToList();
            var refData = new ReferenceDataService(_provider, _isPostgres);
            // Returns are filtered by numeric GeoState, not abbreviation; if no abbreviation
            // resolves, every return is removed.
            var geoStateFilter = new HashSet<short>();
            foreach (var abbr in request.StateAbbreviations)
            {
                var s = await refData.GetStateByAbbrAsync(conn, abbr);
                if (s != null) geoStateFilter.Add(s.GeoState);
            }
            returns = returns.Where(r => geoStateFilter.Contains(r.GeoState)).ToList();
            NatLog.Trace(Log, $"Filtered to {locations.Count} locations, {returns.Count} returns in states: {string.Join(", ", request.StateAbbreviations)}");

            // Clearing happens only when states were requested; with no state filter the company's
            // locations are kept even in AllReporting mode.
            if (isAllReporting)
            {
                locations.Clear();
                NatLog.Trace(Log, "AllReporting mode: cleared locations for exhaustive reporting coverage");
            }
            else
            {
                // Supplement short states (< 5 locations) with random cities
                var seed = request.Seed ?? Environment.TickCount;
                // The supplementing random choices are seeded like the create path, so padding is
                // reproducible for a given seed.
                var rng = new Random(seed);
                // Grouping uses the already filtered list, so only locations in requested states
                // count toward the minimum.
                var locsByState = locations.GroupBy(l => l.GeoState).ToDictionary(g => g.Key, g => g.ToList());

                foreach (var stateAbbr in request.StateAbbreviations)
                {
                    var stateInfo = await refData.GetStateByAbbrAsync(conn, stateAbbr);
                    if (stateInfo == null) continue;
                    var existingLocs = locsByState.TryGetValue(stateInfo.GeoState, out var ls) ? ls : new List<LocationParams>();
                    // States that already have at least five locations are left as they are.
                    if (existingLocs.Count >= 5) continue;

                    var cities = await refData.GetActiveCitiesAsync(conn, stateInfo.GeoState, mifMonth);
                    if (cities.Count == 0) continue;

                    // Cities are compared by (GeoCounty, GeoCity); locations without physical
                    // history carry (0, 0) from the query.
                    var existingGeos = new HashSet<(short, short)>(
                        existingLocs.Select(l => (l.GeoCounty, l.GeoCity)));
                    var available = cities.Where(c => !existingGeos.Contains((c.GeoCounty, c.GeoCity))).ToList();
                    Shuffle(available, rng);
                    // For example, a state with two locations gets up to three random cities, or
                    // fewer if too few unused cities remain.
                    var needed = 5 - existingLocs.Count;
                    var countyNameCache = new Dictionary<(short, short), string>();
                    foreach (var city in available.Take(needed))
                    {
                        var countyName = await GetCountyNameAsync(conn, refData, countyNameCache, city.GeoState, city.GeoCounty);
                        // Codes follow the running list size, so after seven locations the next
                        // one is RND008.
                        var code = $"RND{locations.Count + 1:D3}";
                        // Unlike the create path, TaxCategories is not set on padded locations
                        // here.
                        locations.Add(new LocationParams
                        {
                            Code = code, Name = $"{city.CityName} Location",
                            City = city.CityName, State = stateInfo.StateAbbr, County = countyName,
                            GeoState = city.GeoState, GeoCounty = city.GeoCounty,
                            GeoCity = city.GeoCity, InCity = true
                        });
                    }
                    // Math.Min reports how many cities were actually added when fewer were
                    // available than needed.
                    NatLog.Trace(Log, $"Supplemented {stateInfo.StateAbbr} with {Math.Min(needed, available.Count)} random locations (had {existingLocs.Count})");
                }
            }
        }

        // SetupReturns: discover missing return types and inject
        var newReturns = new List<ReturnParams>();
        // Return discovery runs only when states were requested, even if SetupReturns is set.
        if (request.SetupReturns && request.StateAbbreviations.Count > 0)
        {
            var refData = new ReferenceDataService(_provider, _isPostgres);
            var geoStates = new List<short>();
            foreach (var abbr in request.StateAbbreviations)
            {
                var s = await refData.GetStateByAbbrAsync(conn, abbr);
                if (s != null) geoStates.Add(s.GeoState);
            }
            var setup = new ReturnConfigurator(_provider, _isPostgres);
            // The final location list is passed in, so in AllReporting mode discovery sees an
            // empty list.
            newReturns = await setup.DiscoverMissingReturnsAsync(conn, cmpId, geoStates, locations);
            // Discovered returns join the full return list and are also kept separately as
            // NewReturns.
            returns.AddRange(newReturns);
            NatLog.Trace(Log, $"SetupReturns: discovered {newReturns.Count} missing return(s)");
        }

        // Resolve time range
        var startPeriod = request.StartPeriod ?? mifMonth;
        // Same single-month default as the create path.
        var endPeriod = request.EndPeriod ?? mifMonth;

        // Resolve tax categories
        var taxCats = ResolveTaxCategories(request);

        // Randomization and exhaustive combinations are set as opposites, so exactly one of the
        // two is on.
        var parameters = new GenerationParameters
        {
            Description = $"Deterministic generation (existing): CmpID={cmpId}, {companyParams.Code}",
            CmpID = cmpId,
            Company = companyParams,
            Locations = locations,
            Returns = returns,
            NewReturns = newReturns,
            DataVolume = new DataVolumeParams
            {
                StartPeriod = startPeriod,
                EndPeriod = endPeriod,
                Volume = request.Volume,
                CustomTransactionsPerLocationPerPeriod = request.CustomTransactionsPerLocationPerPeriod,
                AnnualRevenueTarget = request.AnnualRevenueTarget,
                TaxCategories = taxCats,
                RandomizeTaxCategories = !isAllReporting,
                AllReportingCombinations = isAllReporting
            }
        };

        // The trace records the final counts after filtering, padding and return discovery.
        NatLog.Trace(Log, $"Built existing mode: {locations.Count} locations, {returns.Count} returns, taxCatMode={request.TaxCategoryMode}");
        return parameters;
    }

    /// <summary>
    /// Returns null when no Company row matches; text columns are trimmed of surrounding
    /// whitespace.
    /// </summary>
    private async Task<CompanyParams?> QueryCompanyAsync(DbConnection conn, int cmpId)
    {
        await using var cmd = conn.CreateCommand();
        // Identifiers go through Q for the dialect, while the company ID is bound as a parameter
        // rather than spliced into the SQL.
        cmd.CommandText = $"SELECT {Q("Code")}, {Q("Name")}, {Q("GeoState")}\n"
            + $"FROM {Q("Company")} WHERE {Q("CmpID")} = @cmpId";
        // The same parameter name is used by every query in this class.
        AddParam(cmd, "@cmpId", cmpId);
        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return null;
        return new CompanyParams
        {
            Code = reader.GetString(0).Trim(),
            Name = reader.GetString(1).Trim(),
            GeoState = reader.GetInt16(2)
        };
    }

    /// <summary>
    /// The correlated MAX(EffDate) keeps only each location's latest physical history row, and the
    /// LEFT JOIN keeps locations that have none. GeoState comes from Location itself, while county
    /// and city codes come from the history row and default to 0. Deactivated locations are
    /// excluded, and rows come back ordered by Code.
    /// </summary>
    private async Task<List<LocationParams>> QueryLocationsAsync(DbConnection conn, int cmpId)
    {
        var locations = new List<LocationParams>();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"""
            SELECT l.{Q("Code")}, l.{Q("Name")},
                   l.{Q("City")}, l.{Q("State")}, l.{Q("County")},
                   l.{Q("GeoState")}, lph.{Q("GeoCounty")}, lph.{Q("GeoCity")}, l.{Q("InCity")}
            FROM {Q("Location")} l
            LEFT JOIN {Q("LocationPhysicalHistory")} lph ON lph.{Q("LocID")} = l.{Q("LocID")}
                AND lph.{Q("EffDate")} = (SELECT MAX({Q("EffDate")}) FROM {Q("LocationPhysicalHistory")} WHERE {Q("LocID")} = l.{Q("LocID")})
            WHERE l.{Q("CmpID")} = @cmpId
              AND l.{Q("MasterDeactivated")} = 0
            ORDER BY l.{Q("Code")}
            """;
        // Binds the company ID the same way as QueryCompanyAsync.
        AddParam(cmd, "@cmpId", cmpId);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            locations.Add(new LocationParams
            {
                Code = reader.GetString(0).Trim(),
                Name = reader.GetString(1).Trim(),
                City = reader.IsDBNull(2) ? null : reader.GetString(2).Trim(),
                State = reader.IsDBNull(3) ? null : reader.GetString(3).Trim(),
                County = reader.IsDBNull(4) ? null : reader.GetString(4).Trim(),
                GeoState = reader.GetInt16(5),
                GeoCounty = reader.IsDBNull(6) ? (short)0 : reader.GetInt16(6),
                GeoCity = reader.IsDBNull(7) ? (short)0 : reader.GetInt16(7),
                InCity = reader.GetBoolean(8)
            });
        }
        // Empty when the company has no active locations; callers then rely on padding or
        // discovery.
        return locations;
    }

    /// <summary>
    /// Joins active returns to their definitions so that name and GeoState come from the
    /// definition. Rows are ordered by state, then name, and a null DueDay defaults to 20, matching
    /// the create path.
    /// </summary>
    private async Task<List<ReturnParams>> QueryReturnsAsync(DbConnection conn, int cmpId)
    {
        var returns = new List<ReturnParams>();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"""
            SELECT ra.{Q("RetID")}, rd.{Q("Name")}, rd.{Q("GeoState")},
                   ra.{Q("FilingFreq")}, ra.{Q("DueDay")}, ra.{Q("FYStart")}
            FROM {Q("ReturnsActive")} ra
            INNER JOIN {Q("ReturnDefinition")} rd ON rd.{Q("RetID")} = ra.{Q("RetID")}
            WHERE ra.{Q("CmpID")} = @cmpId
            ORDER BY rd.{Q("GeoState")}, rd.{Q("Name")}
            """;
        // Binds the company ID the same way as the other queries.
        AddParam(cmd, "@cmpId", cmpId);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            returns.Add(new ReturnParams
            {
                RetID = reader.GetInt32(0),
                ReturnName = reader.GetString(1).Trim(),
                GeoState = reader.GetInt16(2),
                FilingFreq = reader.GetInt16(3),
                DueDay = reader.IsDBNull(4) ? 20 : reader.GetInt32(4),
                FYStart = reader.GetByte(5)
            });
        }
        // May be empty; the existing path continues and can add returns through discovery.
        return returns;
    }

    /// <summary>
    /// "allReporting" and "all" both yield categories 1–6, and every other mode value yields 1–4. A
    /// new list is returned on each call, so callers may change it freely.
    /// </summary>
    private static List<short> ResolveTaxCategories(DeterministicGenerationRequest request)
    {
        if (request.TaxCategoryMode.Equals("allReporting", StringComparison.OrdinalIgnoreCase))
            return new List<short> { 1, 2, 3, 4, 5, 6 };
        if (request.TaxCategoryMode.Equals("all", StringComparison.OrdinalIgnoreCase))
            return new List<short> { 1, 2, 3, 4, 5, 6 };
        return new List<short> { 1, 2, 3, 4 };
    }

    /// <summary>
    /// On a cache miss, all counties of the state are loaded into the cache at once, so later
    /// lookups in that state need no query. A county that still isn't found yields "Unknown", which
    /// isn't cached, so each repeat miss queries again.
    /// </summary>
    private static async Task<string> GetCountyNameAsync(
        DbConnection conn,
        ReferenceDataService refData,
        Dictionary<(short, short), string> cache,
        short geoState,
        short geoCounty)
    {
        var key = (geoState, geoCounty);
        if (cache.TryGetValue(key, out var name)) return name;

        var counties = await refData.GetCountiesAsync(conn, geoState);
        foreach (var c in counties)
        {
            cache[(c.GeoState, c.GeoCounty)] = c.CountyName;
        }
        return cache.TryGetValue(key, out name) ? name : "Unknown";
    }

    /// <summary>
    /// Differentiate tax categories across locations for multi-state scenarios.
    /// Each location gets a deterministic subset of the requested tax categories.
    /// </summary>
    private static List<short> PickTaxCategories(List<short> requested, bool vary, 
        int locationIndex, Random rng)
    {
        // Returns a copy, so callers never share the requested list.
        if (!vary || requested.Count <= 1)
            return requested.ToList();

        // Vary: each location picks a random subset (but seed-deterministic)
        // Ensure at least the first category is always included
        var result = new List<short> { requested[0] };
        // The first category is always kept. Each later one is added on a weighted coin flip or
        // when locationIndex is a multiple of i + 2. Location 0 therefore gets every category.
        // Location 3 gets category index 1 (3 % 3 == 0), while indexes 2 and 3 depend on chance.
        // NextDouble is evaluated first, so the Random advances on every iteration regardless of
        // the modulo test.
        for (int i = 1; i < requested.Count; i++)
        {
            // Mixed approach: weight by position to vary diversity
            var weight = i switch { 1 => 0.3, 2 => 0.2, _ => 0.15 };
            if (rng.NextDouble() < weight ||
                locationIndex % (i + 2) == 0)
            {
                result.Add(requested[i]);
            }
        }
        return result;
    }

    /// <summary>
    /// Splits the total so that the first remainder buckets get one extra: 10 over 3 gives 4, 3, 3,
    /// and a total of 0 gives all zeros. A bucket count of zero would divide by zero, but the
    /// caller has already thrown before that can happen.
    /// </summary>
    private static int[] DistributeEvenly(int total, int buckets)
    {
        var result = new int[buckets];
        var baseAmount = total / buckets;
        var remainder = total % buckets;
        for (int i = 0; i < buckets; i++)
        {
            result[i] = baseAmount + (i < remainder ? 1 : 0);
        }
        return result;
    }

    /// <summary>
    /// This is a Fisher–Yates shuffle done in place, so the caller's list is reordered and the
    /// order depends only on the Random's state.
    /// </summary>
    private static void Shuffle<T>(List<T> list, Random rng)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }

    /// <summary>
    /// A null value is stored as DBNull.Value so the provider sends SQL NULL.
    /// </summary>
    private static void AddParam(DbCommand cmd, string name, object? value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value ?? DBNull.Value;
        cmd.Parameters.Add(p);
    }
}
