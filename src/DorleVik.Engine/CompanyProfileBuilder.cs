/*
 * Seeds one company's full profile into a PostgreSQL or SQL Server database inside one
 * transaction. BuildAsync inserts the company, its configuration rows, divisions, departments, and
 * locations with their history and setting rows. It then adds active returns with their dependent
 * settings, deduction mappings and payment-request settings, and finally commits, or rolls back on
 * any failure. The provider flag given at construction controls identifier quoting, how new
 * identity values are read back and how stored procedures are called. Every command comes from
 * CreateCmd, so it joins the transaction that BuildAsync keeps in an instance field, and many
 * values are drawn from one shared static Random.
 */
using System.Data;
using System.Data.Common;
using DorleVik.Engine.Models;
namespace DorleVik.Engine;

/// <summary>
/// Builds a fully populated company profile.
/// Inserts Company, Division, Department, Location, LocationHistory, LocationPhysicalHistory,
/// LocationSpecificSettings, ReturnsActive — all with non-null, non-zero inter-connected data.
/// </summary>
public class CompanyProfileBuilder
{
    /// <summary>
    /// Set once by the constructor; every SQL branch below (quoting, RETURNING vs SCOPE_IDENTITY,
    /// CALL vs EXEC) keys off this flag.
    /// </summary>
    private readonly bool _isPostgres;
    /// <summary>
    /// Transaction of the build in progress; non-null only between BeginTransactionAsync and the
    /// finally block of BuildAsync, so an instance can run only one BuildAsync at a time.
    /// </summary>
    private DbTransaction? _txn;
    private const string Log = "ProfileBuilder";
    /// <summary>
    /// Static and shared by every instance and every static helper, so all random draws in a
    /// process come from one sequence.
    /// </summary>
    private static readonly Random _rng = new();
    /// <summary>
    /// Single-letter deduction codes handed out in array order per selected category, wrapping with
    /// modulo after the tenth.
    /// </summary>
    private static readonly string[] DeductionCodes = { "E", "N", "R", "F", "G", "M", "X", "S", "T", "A" };

    public CompanyProfileBuilder(bool isPostgres) => _isPostgres = isPostgres;

    /// <summary>
    /// Quotes an identifier for the active provider, e.g. Q("Company") gives "Company" in double
    /// quotes on PostgreSQL and [Company] on SQL Server; this also lets names with spaces such as
    /// "List Text" be used.
    /// </summary>
    private string Q(string name) => _isPostgres ? $"\"{name}\"" : $"[{name}]";
    /// <summary>
    /// Every command in this class is created here so it is enlisted in the open transaction;
    /// ADO.NET providers reject a command on a connection with an active transaction unless
    /// Transaction is set.
    /// </summary>
    private DbCommand CreateCmd(DbConnection conn)
    {
        var cmd = conn.CreateCommand();
        if (_txn != null) cmd.Transaction = _txn;
        return cmd;
    }

    /// <summary>
    /// Runs all inserts in a fixed parent-to-child order, since each step uses the identity values
    /// returned by earlier ones, and returns the generated keys with codes and names; the
    /// connection must already be open.
    /// </summary>
    public async Task<GenerationResult> BuildAsync(DbConnection conn, GenerationParameters parameters)
    {
        var result = new GenerationResult();
        NatLog.Trace(Log, $"Building company profile: Code={parameters.Company.Code}, Name={parameters.Company.Name}");

        // Stored in the field so CreateCmd can attach it to every command issued by the helpers.
        _txn = await conn.BeginTransactionAsync();
        try
        {
            // ═══ 1. Company ═══
            int cmpId = await InsertCompanyAsync(conn, parameters.Company);
            NatLog.Trace(Log, $"Inserted Company: CmpID={cmpId}");

            // ═══ 2. DataOptions + CompanyGlobalSettings ═══
            await InsertDataOptionsAsync(conn, cmpId);
            await InsertCompanyGlobalSettingsAsync(conn, cmpId);
            NatLog.Trace(Log, $"Inserted DataOptions + CompanyGlobalSettings for CmpID={cmpId}");

            // Only the company, divisions, departments and locations are reported back; returns,
            // deductions and settings are written but not listed in the result.
            result.Company = new() { CmpID = cmpId, Code = parameters.Company.Code, Name = parameters.Company.Name };

            // ═══ 3. Divisions ═══
            var divToId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Fills divToId keyed case-insensitively by code; a repeated code, in any casing,
            // overwrites the earlier entry while still inserting both rows.
            foreach (var div in parameters.Divisions)
            {
                int divId = await InsertDivisionAsync(conn, cmpId, div);
                NatLog.Trace(Log, $"Inserted Division: DivID={divId}, Code={div.Code}");
                divToId[div.Code] = divId;
                result.Divisions.Add(new() { DivID = divId, Code = div.Code, Name = div.Name });
            }

            // ═══ 4. Departments ═══
            foreach (var dept in parameters.Departments)
            {
                // Departments are inserted with a null division id, so they link only to the
                // company.
                int deptId = await InsertDepartmentAsync(conn, cmpId, null, dept);
                NatLog.Trace(Log, $"Inserted Department: DeptID={deptId}, Code={dept.Code}");
                result.Departments.Add(new() { DeptID = deptId, Code = dept.Code, Name = dept.Name });
            }

            // ═══ 5. Locations + LocationHistory + LocationPhysicalHistory + LocationSpecificSettings ═══
            foreach (var loc in parameters.Locations)
            {
                int locId = await InsertLocationAsync(conn, cmpId, loc);

                // History rows are dated to the data volume's start period rather than today,
                // while the Location row itself gets the current time as its creation date.
                await InsertLocationHistoryAsync(conn, locId, loc.GeoState, parameters.DataVolume.StartPeriod);
                await InsertLocationPhysicalHistoryAsync(conn, locId, loc.GeoCounty, loc.GeoCity, parameters.DataVolume.StartPeriod);
                await InsertLocationSpecificSettingsAsync(conn, locId, loc.GeoState);

                NatLog.Trace(Log, $"Inserted Location: LocID={locId}, Code={loc.Code}, GeoCode={loc.GeoState:D2}-{loc.GeoCounty:D3}-{loc.GeoCity:D4}");
                result.Locations.Add(new()
                {
                    LocID = locId, Code = loc.Code, Name = loc.Name,
                    GeoState = loc.GeoState, GeoCounty = loc.GeoCounty, GeoCity = loc.GeoCity
                });
            }

            // ═══ 6. ReturnsActive with full activation ═══
            foreach (var ret in parameters.Returns)
            {
                // The ReturnsActive row must exist before the activation procedures run, because
                // they read it for this company and return.
                await InsertReturnActiveAsync(conn, cmpId, ret);
                await ActivateReturnDependenciesAsync(conn, cmpId, ret.RetID);
                NatLog.Trace(Log, $"Inserted ReturnsActive: RetID={ret.RetID}, Freq={ret.FilingFreq}");
            }

            // ═══ 7. Deduction Mappings ═══
            var geoStates = parameters.Locations.Select(l => l.GeoState).Distinct().ToList();
            int dedCount = await InsertDeductionMappingsAsync(conn, cmpId, geoStates);
            NatLog.Trace(Log, $"Inserted {dedCount} deduction mappings for CmpID={cmpId}");

            // ═══ 8. CompanyExtraTriggers ═══
            await InsertCompanyExtraTriggersAsync(conn, cmpId);

            // ═══ 9. PmtReqSettings ═══
            short pmtGeoState = parameters.Company.GeoState > 0 ? parameters.Company.GeoState
                : (parameters.Locations.FirstOrDefault()?.GeoState ?? 1);
            await InsertPmtReqSettingsAsync(conn, cmpId, pmtGeoState);
            NatLog.Trace(Log, $"Inserted CompanyExtraTriggers + PmtReqSettings for CmpID={cmpId}");

            await _txn.CommitAsync();
            return result;
        }
        catch
        {
            // Any failure in any step undoes every row inserted so far, then the original
            // exception is rethrown unchanged.
            await _txn.RollbackAsync();
            throw;
        }
        finally
        {
            // Cleared in all paths so later commands from this instance are not tied to a finished
            // transaction.
            _txn = null;
        }
    }

    // ═══ Core Profile Entities ═══

    private async Task<int> InsertCompanyAsync(DbConnection conn, CompanyParams company)
    {
        // Returns the new CmpID: PostgreSQL via RETURNING, SQL Server via SCOPE_IDENTITY in the
        // same batch, which yields a decimal, hence Convert.ToInt32 below.
        await using var cmd = CreateCmd(conn);
        cmd.CommandText = $@"INSERT INTO {Q("Company")}
            ({Q("Code")}, {Q("Name")}, {Q("DBA")}, {Q("Addr1")}, {Q("City")}, {Q("State")},
             {Q("Zip1")}, {Q("FEIN_SSN")}, {Q("SICCode")}, {Q("GeoState")}, {Q("CmpGUID")},
             {Q("WeekendsAndHolidays")}, {Q("UseTaxCalendar")}, {Q("TaxCalendarUpdate")},
             {Q("UseDocumentManager")}, {Q("CompanyType")})
            VALUES
            (@code, @name, @dba, @addr1, @city, @state, @zip1, @fein, @sic, @geoState,
             @guid, @weekends, @useTaxCal, @taxCalUpdate, @useDocMgr, @cmpType)
            {(_isPostgres ? $"RETURNING {Q("CmpID")}" : $"; SELECT SCOPE_IDENTITY();")}";
        // Length limits truncate rather than reject, e.g. a 20-character code is stored as its
        // first 15 characters.
        AddParam(cmd, "@code", company.Code, 15);
        AddParam(cmd, "@name", company.Name, 50);
        AddParam(cmd, "@dba", company.DBA, 50);
        AddParam(cmd, "@addr1", company.Addr1, 40);
        AddParam(cmd, "@city", company.City, 30);
        AddParam(cmd, "@state", company.State, 2);
        AddParam(cmd, "@zip1", company.Zip1, 5);
        AddParam(cmd, "@fein", company.FEIN, 10);
        AddParam(cmd, "@sic", company.SICCode, 6);
        AddParam(cmd, "@geoState", company.GeoState);
        // A fresh GUID per call, so two builds of the same company code still get distinct CmpGUID
        // values.
        AddParam(cmd, "@guid", Guid.NewGuid());
        AddParam(cmd, "@weekends", (short)2);
        AddParam(cmd, "@useTaxCal", false);
        AddParam(cmd, "@taxCalUpdate", (short)0);
        AddParam(cmd, "@useDocMgr", false);
        AddParam(cmd, "@cmpType", 1);
        var id = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(id);
    }

    /// <summary>
    /// Inserts one active division and returns its identity; a null division GeoState is stored as
    /// 0.
    /// </summary>
    private async Task<int> InsertDivisionAsync(DbConnection conn, int cmpId, DivisionParams div)
    {
        await using var cmd = CreateCmd(conn);
        cmd.CommandText = $@"INSERT INTO {Q("Division")}
            ({Q("CmpID")}, {Q("Code")}, {Q("Name")}, {Q("Deactivated")}, {Q("GeoState")})
            VALUES (@cmpId, @code, @name, @deactivated, @geoState)
            {(_isPostgres ? $"RETURNING {Q("DivID")}" : $"; SELECT SCOPE_IDENTITY();")}";
        AddParam(cmd, "@cmpId", cmpId);
        AddParam(cmd, "@code", div.Code, 15);
        AddParam(cmd, "@name", div.Name, 30);
        AddParam(cmd, "@deactivated", false);
        AddParam(cmd, "@geoState", div.GeoState ?? 0);
        var id = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(id);
    }

    /// <summary>
    /// divId may be null; AddParam turns that into DBNull so the DivID column receives SQL NULL.
    /// </summary>
    private async Task<int> InsertDepartmentAsync(DbConnection conn, int cmpId, int? divId, DepartmentParams dept)
    {
        await using var cmd = CreateCmd(conn);
        cmd.CommandText = $@"INSERT INTO {Q("Department")}
            ({Q("CmpID")}, {Q("DivID")}, {Q("Code")}, {Q("Name")}, {Q("Deactivated")})
            VALUES (@cmpId, @divId, @code, @name, @deactivated)
            {(_isPostgres ? $"RETURNING {Q("DeptID")}" : $"; SELECT SCOPE_IDENTITY();")}";
        AddParam(cmd, "@cmpId", cmpId);
        AddParam(cmd, "@divId", divId);
        AddParam(cmd, "@code", dept.Code, 15);
        AddParam(cmd, "@name", dept.Name, 30);
        AddParam(cmd, "@deactivated", false);
        var id = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(id);
    }

    /// <summary>
    /// Inserts the location row and returns its LocID, which the history and setting inserts that
    /// follow key on.
    /// </summary>
    private async Task<int> InsertLocationAsync(DbConnection conn, int cmpId, LocationParams loc)
    {
        await using var cmd = CreateCmd(conn);
        cmd.CommandText = $@"INSERT INTO {Q("Location")}
            ({Q("CmpID")}, {Q("Code")}, {Q("Name")}, {Q("City")}, {Q("State")}, {Q("County")},
             {Q("Zip1")}, {Q("GeoState")}, {Q("InCity")}, {Q("MasterDeactivated")}, {Q("LocCreationDate")})
            VALUES (@cmpId, @code, @name, @city, @state, @county, @zip1, @geoState,
                    @inCity, @deactivated, @creationDate)
            {(_isPostgres ? $"RETURNING {Q("LocID")}" : $"; SELECT SCOPE_IDENTITY();")}";
        AddParam(cmd, "@cmpId", cmpId);
        AddParam(cmd, "@code", loc.Code, 15);
        AddParam(cmd, "@name", loc.Name, 30);
        AddParam(cmd, "@city", loc.City, 30);
        AddParam(cmd, "@state", loc.State, 2);
        AddParam(cmd, "@county", loc.County, 30);
        AddParam(cmd, "@zip1", loc.Zip1, 5);
        AddParam(cmd, "@geoState", loc.GeoState);
        AddParam(cmd, "@inCity", loc.InCity);
        AddParam(cmd, "@deactivated", false);
        // Local server-clock time of this run, not the data volume start period.
        AddParam(cmd, "@creationDate", DateTime.Now);
        var id = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(id);
    }

    /// <summary>
    /// Writes a single reporting-state history row with Order 0 as the first entry for the new
    /// location.
    /// </summary>
    private async Task InsertLocationHistoryAsync(DbConnection conn, int locId, short reportingState, DateTime activatedDate)
    {
        await using var cmd = CreateCmd(conn);
        cmd.CommandText = $@"INSERT INTO {Q("LocationHistory")}
            ({Q("LocID")}, {Q("ReportingState")}, {Q("Order")}, {Q("DateActivated")})
            VALUES (@locId, @reportingState, @order, @dateActivated)";
        AddParam(cmd, "@locId", locId);
        AddParam(cmd, "@reportingState", reportingState);
        AddParam(cmd, "@order", 0);
        AddParam(cmd, "@dateActivated", activatedDate);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Records the location's county and city geo codes as of the given effective date.
    /// </summary>
    private async Task InsertLocationPhysicalHistoryAsync(DbConnection conn, int locId, short geoCounty, short geoCity, DateTime effDate)
    {
        await using var cmd = CreateCmd(conn);
        cmd.CommandText = $@"INSERT INTO {Q("LocationPhysicalHistory")}
            ({Q("LocID")}, {Q("EffDate")}, {Q("GeoCounty")}, {Q("GeoCity")})
            VALUES (@locId, @effDate, @geoCounty, @geoCity)";
        AddParam(cmd, "@locId", locId);
        AddParam(cmd, "@effDate", effDate);
        AddParam(cmd, "@geoCounty", geoCounty);
        AddParam(cmd, "@geoCity", geoCity);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Populates LocationSpecificSettings with VARIED random YES/NO/codes per location/setting.
    /// Uses a 35% "Yes" probability for boolean settings, and label hints for text and list settings.
    /// </summary>
    private async Task InsertLocationSpecificSettingsAsync(DbConnection conn, int locId, short geoState)
    {
        // Reads every setting defined for the state in SettingID order; a state with none yields
        // no rows and nothing is inserted.
        await using var queryCmd = CreateCmd(conn);
        queryCmd.CommandText = $@"SELECT s.{Q("SettingID")}, s.{Q("FieldType")}, s.{Q("Label")}
            FROM {Q("StateSpecificSettings")} s
            WHERE s.{Q("GeoState")} = @geoState
            ORDER BY s.{Q("SettingID")}";
        AddParam(queryCmd, "@geoState", geoState);
        var settings = new List<(int SettingID, short FieldType, string Label)>();
        // The reader is drained into a list and closed before any insert runs, because the
        // connection is reused for the later commands.
        await using (var reader = await queryCmd.ExecuteReaderAsync())
            while (await reader.ReadAsync())
                settings.Add((reader.GetInt32(0), reader.GetInt16(1), reader.GetString(2).Trim()));

        // Options are fetched only for list-type settings (FieldType 2), before the insert loop.
        var listOptions = await GetListOptionsAsync(conn, settings.Where(s => s.FieldType == 2).Select(s => s.SettingID).ToList());

        foreach (var (settingId, fieldType, label) in settings)
        {
            await using var cmd = CreateCmd(conn);
            cmd.CommandText = $@"INSERT INTO {Q("LocationSpecificSettings")}
                ({Q("LocID")}, {Q("SettingID")}, {Q("BoolVal")}, {Q("TextVal")}, {Q("ListVal")})
                VALUES (@locId, @settingId, @boolVal, @textVal, @listVal)";
            AddParam(cmd, "@locId", locId);
            AddParam(cmd, "@settingId", settingId);

            // Each branch supplies all three value parameters, since the INSERT always names them;
            // unused ones get DBNull, or false for BoolVal.
            if (fieldType == 0) // Boolean
            {
                // NextDouble is in [0,1), so values below 0.35 give true in about 35 of 100
                // locations.
                AddParam(cmd, "@boolVal", _rng.NextDouble() < 0.35); // 35% YES
                AddParam(cmd, "@textVal", DBNull.Value);
                AddParam(cmd, "@listVal", DBNull.Value);
            }
            else if (fieldType == 1) // Text
            {
                AddParam(cmd, "@boolVal", false);
                AddParam(cmd, "@textVal", RandomTextForLabel(label));
                AddParam(cmd, "@listVal", DBNull.Value);
            }
            else if (fieldType == 2) // List
            {
                AddParam(cmd, "@boolVal", false);
                AddParam(cmd, "@textVal", DBNull.Value);
                // A list setting with no options gets a null ListVal via GetValueOrDefault
                // returning null.
                AddParam(cmd, "@listVal", RandomListValue(label, listOptions.GetValueOrDefault(settingId)));
            }
            else // Label/undefined
            {
                AddParam(cmd, "@boolVal", false);
                // Any FieldType other than 0, 1 or 2 gets an empty text value and no list value.
                AddParam(cmd, "@textVal", string.Empty);
                AddParam(cmd, "@listVal", DBNull.Value);
            }

            await cmd.ExecuteNonQueryAsync();
        }

        if (settings.Count > 0)
            NatLog.Trace(Log, $"Inserted {settings.Count} LocationSpecificSettings for LocID={locId}, GeoState={geoState}");
    }

    /// <summary>
    /// Issues one query per setting id and maps each id to its options in ListID order; ids with no
    /// options are left out of the map.
    /// </summary>
    private async Task<Dictionary<int, List<(int ListID, string Text)>>> GetListOptionsAsync(DbConnection conn, List<int> settingIds)
    {
        var result = new Dictionary<int, List<(int, string)>>();
        foreach (var settingId in settingIds)
        {
            await using var cmd = CreateCmd(conn);
            cmd.CommandText = $@"SELECT {Q("ListID")}, {Q("List Text")}
                FROM {Q("StateSettingList")}
                WHERE {Q("SettingID")} = @settingId
                ORDER BY {Q("ListID")}";
            AddParam(cmd, "@settingId", settingId);
            var items = new List<(int, string)>();
            // Disposed at the end of each iteration, so only one reader is open at a time.
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                items.Add((reader.GetInt32(0), reader.GetString(1).Trim()));
            if (items.Count > 0)
                result[settingId] = items;
        }
        return result;
    }

    /// <summary>
    /// Returns a random non-null foreign key value from the available list options.
    /// Tries to select "Yes"/"No" options when available for more realistic varied data.
    /// </summary>
    private static object RandomListValue(string label, List<(int ListID, string Text)>? items)
    {
        // No options means a NULL ListVal rather than an exception.
        if (items == null || items.Count == 0) return DBNull.Value;
        // Prefer Yes/No options if available
        var yesOpt = items.FirstOrDefault(i => i.Text.Equals("Yes", StringComparison.OrdinalIgnoreCase));
        var noOpt = items.FirstOrDefault(i => i.Text.Equals("No", StringComparison.OrdinalIgnoreCase));
        if (yesOpt.ListID > 0 && noOpt.ListID > 0)
        {
            // Probability of "Yes" depends on the setting's label
            double yesProb = GetYesProbability(label);
            // With both Yes and No present, the choice is weighted by the label, e.g. a PHYSICAL
            // label picks Yes for draws below 0.90.
            return _rng.NextDouble() < yesProb ? yesOpt.ListID : noOpt.ListID;
        }
        // Otherwise any option is picked with equal odds.
        return items[_rng.Next(items.Count)].ListID;
    }

    /// <summary>
    /// Determine probability of "Yes" for a LocationSpecificSettings list field,
    /// based on the label text (which indicates the semantic meaning of the setting).
    /// </summary>
    private static double GetYesProbability(string label)
    {
        // Checks run in order, so the first match wins: a label with both SALES and FOOD gets
        // 0.55, and only labels without PHYSICAL or SALES reach the FOOD/CONSUMER tests.
        string upper = label.ToUpperInvariant();
        // Physical address → almost always Yes
        if (upper.Contains("PHYSICAL")) return 0.90;
        // Sales tax reporting → likely Yes
        if (upper.Contains("SALES")) return 0.55;
        // Food/consumer → rare
        if (upper.Contains("FOOD") && upper.Contains("CONSUMER")) return 0.15;
        if (upper.Contains("FOOD")) return 0.30;
        if (upper.Contains("CONSUMER")) return 0.20;
        // Leasing — rare
        if (upper.Contains("LEASING") || upper.Contains("MV")) return 0.12;
        // Manufacturing — rare
        if (upper.Contains("MANUFACTURING") || upper.Contains("MFG")) return 0.10;
        // Default
        return 0.25;
    }

    /// <summary>
    /// Generates random text values for state-specific settings based on label hints.
    /// </summary>
    private static object RandomTextForLabel(string label)
    {
        // REGISTRATION is checked before CODE, so a label containing both follows the registration
        // rule.
        string upper = label.ToUpperInvariant();
        // Registration numbers: up to 10 digits for local, up to 4 otherwise
        if (upper.Contains("REGISTRATION"))
        {
            if (_rng.NextDouble() < 0.7) // 70% chance to have a reg number
                return GenerateRegNumber(upper.Contains("LOCAL") ? 10 : 4);
            return string.Empty; // empty instead of NULL (NOT NULL constraint)
        }
        // Code: usually empty, sometimes a 4-digit number
        if (upper.Contains("CODE"))
        {
            if (_rng.NextDouble() < 0.3)
                return _rng.Next(1000, 9999).ToString();
            return string.Empty;
        }
        // Default: empty string (column is NOT NULL)
        return string.Empty;
    }

    /// <summary>
    /// Returns a digit string whose length is drawn from [min(3,maxLen), maxLen], e.g. maxLen 10
    /// gives 3 to 10 digits, 4 gives 3 or 4, 2 gives exactly 2, and 0 gives an empty string.
    /// </summary>
    private static string GenerateRegNumber(int maxLen)
    {
        int len = Math.Min(maxLen, _rng.Next(Math.Min(3, maxLen), maxLen + 1));
        var chars = new char[len];
        for (int i = 0; i < len; i++)
            chars[i] = (char)('0' + _rng.Next(10));
        return new string(chars);
    }

    // ═══ Company Configuration ═══

    private async Task InsertDataOptionsAsync(DbConnection conn, int cmpId)
    {
        // Writes a single DataOptions row for the company with fixed codes for provider, balance
        // target and entry type.
        await using var cmd = CreateCmd(conn);
        cmd.CommandText = $@"INSERT INTO {Q("DataOptions")} ({Q("CmpID")}, {Q("DataProv")}, {Q("DataToBalTo")}, {Q("EntryType")}) VALUES (@cmpId, @dataProv, @dataToBalTo, @entryType)";
        AddParam(cmd, "@cmpId", cmpId);
        AddParam(cmd, "@dataProv", (short)5);
        AddParam(cmd, "@dataToBalTo", (short)5);
        AddParam(cmd, "@entryType", (short)1);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Populates CompanyGlobalSettings with varied random data for realistic testing.
    /// CalcInt and CalcPen are varied booleans; Preparer and PhoneNum are varied.
    /// </summary>
    private async Task InsertCompanyGlobalSettingsAsync(DbConnection conn, int cmpId)
    {
        // Preparer and phone are each chosen at random from five fixed strings, independently of
        // each other.
        await using var cmd = CreateCmd(conn);
        // Varied preparer names that would be realistic for a tax preparer
        var preparerNames = new[] { "Jane Smith", "Mike Johnson", "Sarah Williams", "Tom Brown", "Lisa Davis" };
        var phoneNumbers = new[] { "555-0100", "555-0200", "555-0300", "555-0400", "555-0500" };
        string preparer = preparerNames[_rng.Next(preparerNames.Length)];
        string phone = phoneNumbers[_rng.Next(phoneNumbers.Length)];

        // Varied: 30% chance CalcInt is true, 25% chance CalcPen is true
        bool calcInt = _rng.NextDouble() < 0.30;
        bool calcPen = _rng.NextDouble() < 0.25;

        cmd.CommandText = $@"INSERT INTO {Q("CompanyGlobalSettings")}
            ({Q("CmpID")}, {Q("CalcInt")}, {Q("CalcPen")}, {Q("Preparer")}, {Q("PhoneNum")})
            VALUES (@cmpId, @calcInt, @calcPen, @preparer, @phone)";
        AddParam(cmd, "@cmpId", cmpId);
        AddParam(cmd, "@calcInt", calcInt);
        AddParam(cmd, "@calcPen", calcPen);
        AddParam(cmd, "@preparer", preparer, 30);
        AddParam(cmd, "@phone", phone, 20);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Inserts ReturnsActive, validating FilingFreq against the ReturnDefinition.ValidFreq.
    /// If the requested frequency is invalid for the form, picks the lowest valid bit.
    /// </summary>
    private async Task InsertReturnActiveAsync(DbConnection conn, int cmpId, ReturnParams ret)
    {
        // Validate FilingFreq against actual form definition
        short validFreq = await ValidateFilingFreqAsync(conn, ret.RetID, ret.FilingFreq);

        await using var cmd = CreateCmd(conn);
        cmd.CommandText = $@"INSERT INTO {Q("ReturnsActive")}
            ({Q("CmpID")}, {Q("RetID")}, {Q("RegNum")}, {Q("FilingFreq")}, {Q("DueDay")}, {Q("FYStart")})
            VALUES (@cmpId, @retId, @regNum, @filingFreq, @dueDay, @fyStart)";
        AddParam(cmd, "@cmpId", cmpId);
        AddParam(cmd, "@retId", ret.RetID);
        // Registration numbers longer than 25 characters are cut to 25.
        AddParam(cmd, "@regNum", ret.RegistrationNumber, 25);
        AddParam(cmd, "@filingFreq", validFreq);
        AddParam(cmd, "@dueDay", ret.DueDay);
        AddParam(cmd, "@fyStart", ret.FYStart);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Validates that the requested filing frequency is within the form's ValidFreq bitmask.
    /// If the requested frequency is not valid, returns the lowest valid bit instead.
    /// </summary>
    private async Task<short> ValidateFilingFreqAsync(DbConnection conn, int retId, short requestedFreq)
    {
        await using var cmd = CreateCmd(conn);
        cmd.CommandText = $@"SELECT {Q("ValidFreq")} FROM {Q("ReturnDefinition")} WHERE {Q("RetID")} = @retId";
        AddParam(cmd, "@retId", retId);
        object? result = await cmd.ExecuteScalarAsync();

        // A RetID missing from ReturnDefinition, or a NULL mask, leaves the request unchanged.
        if (result == null || result is DBNull)
            return requestedFreq; // form not found, use as-is

        int validFreq = Convert.ToInt32(result);
        // A requested value of 0 always passes this test, since any mask ANDed with 0 equals 0.
        if ((validFreq & requestedFreq) == requestedFreq)
            return requestedFreq; // valid, use as-is

        // Invalid frequency — pick the lowest valid bit
        for (short bit = 1; bit <= 512; bit <<= 1)
        {
            if ((validFreq & bit) == bit)
            {
                NatLog.Warn(Log, $"RetID={retId}: FilingFreq {requestedFreq} not in ValidFreq {validFreq}, corrected to {bit}");
                return bit;
            }
        }
        // Reached when the mask has none of bits 1 to 512 set, e.g. a mask of 0.
        return requestedFreq; // fallback when no valid bit is set
    }

    private async Task InsertCompanyExtraTriggersAsync(DbConnection conn, int cmpId)
    {
        await using var cmd = CreateCmd(conn);
        // Inserts a single row per company with a fixed one-character value in its Blank column.
        cmd.CommandText = $@"INSERT INTO {Q("CompanyExtraTriggers")} ({Q("CmpID")}, {Q("Blank")}) VALUES (@cmpId, 'a')";
        AddParam(cmd, "@cmpId", cmpId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Populates PmtReqSettings with varied random data.
    /// PmtReqDate varies (1 or 2), ZeroSuppressionFlag varied,
    /// and name/title fields are set ~40% of the time, otherwise null.
    /// </summary>
    private async Task InsertPmtReqSettingsAsync(DbConnection conn, int cmpId, short geoState)
    {
        await using var cmd = CreateCmd(conn);
        // Varied payment request names and titles
        var pmtReqNames = new[] { "Accounts Payable", "Tax Department", "Finance Team", "Controller's Office" };
        var pmtReqTitles = new[] { "Tax Manager", "Controller", "CFO", "AP Supervisor" };

        // 40% chance to populate name/title, otherwise NULL
        bool useNames = _rng.NextDouble() < 0.40;
        // 20% chance zero suppression is on
        bool zeroSuppress = _rng.NextDouble() < 0.20;

        cmd.CommandText = $@"INSERT INTO {Q("PmtReqSettings")}
            ({Q("CmpID")}, {Q("GeoState")}, {Q("PmtReqDate")}, {Q("PmtReqName1")}, {Q("PmtReqTitle1")}, {Q("ZeroSuppressionFlag")})
            VALUES (@cmpId, @geoState, @pmtReqDate, @name, @title, @zeroSuppress)";
        AddParam(cmd, "@cmpId", cmpId);
        AddParam(cmd, "@geoState", geoState);
        // Next(2) gives 0 or 1, so the stored date code is 1 or 2 with equal odds.
        AddParam(cmd, "@pmtReqDate", (short)(_rng.Next(2) + 1)); // 1 or 2 = VARIED

        // Name/title: NULL or value
        AddParam(cmd, "@name", useNames ? pmtReqNames[_rng.Next(pmtReqNames.Length)] : DBNull.Value, 40);
        AddParam(cmd, "@title", useNames ? pmtReqTitles[_rng.Next(pmtReqTitles.Length)] : DBNull.Value, 30);
        AddParam(cmd, "@zeroSuppress", zeroSuppress); // VARIED: true or false
        await cmd.ExecuteNonQueryAsync();
    }

    // ═══ Return Activation Chain ═══

    /// <summary>
    /// Activates a return with full dependency setup.
    /// </summary>
    private async Task ActivateReturnDependenciesAsync(DbConnection conn, int cmpId, int retId)
    {
        // Step 1: RetAddRetRuleSettings — copy ReturnRuleList → ReturnsRuleSettings
        await ExecProcAsync(conn, "RetAddRetRuleSettings", cmpId, retId);

        // Step 2: RetAddRetSpecSettings — copy FormSpecificSettings → ReturnsSpecSettings
        await ExecProcAsync(conn, "RetAddRetSpecSettings", cmpId, retId);

        // Step 3: Directly randomize the rule and spec settings
        await RandomizeReturnRuleSettingsAsync(conn, cmpId, retId);
        await RandomizeReturnSpecSettingsAsync(conn, cmpId, retId);

        // Step 4: RetActivateSched — create schedules
        await using var cmd = CreateCmd(conn);
        // SQL Server binds by the procedure's own @q-prefixed parameter names; PostgreSQL CALL
        // binds by position, so argument order must match the procedure signature.
        cmd.CommandText = _isPostgres
            ? $"CALL {Q("RetActivateSched")}(@cmpId, @retId, @schedId)"
            : $"EXEC {Q("RetActivateSched")} @qCmpID = @cmpId, @qRetID = @retId, @qSchedID = @schedId";
        AddParam(cmd, "@cmpId", cmpId);
        AddParam(cmd, "@retId", retId);
        // A schedule id of 0 is passed here rather than a specific schedule.
        AddParam(cmd, "@schedId", 0);
        await cmd.ExecuteNonQueryAsync();

        // Step 5: RetAddRetPpmtSettings — prepayment settings (after schedules exist)
        await using var ppmtCmd = CreateCmd(conn);
        ppmtCmd.CommandText = _isPostgres
            ? $"CALL {Q("RetAddRetPpmtSettings")}(@cmpId, @retId, @locId)"
            : $"EXEC {Q("RetAddRetPpmtSettings")} @qCmpID = @cmpId, @qRetID = @retId, @qLocID = @locId";
        AddParam(ppmtCmd, "@cmpId", cmpId);
        AddParam(ppmtCmd, "@retId", retId);
        AddParam(ppmtCmd, "@locId", -1); // all locations
        await ppmtCmd.ExecuteNonQueryAsync();

        // Step 6: RetAddSchedSpecSettings — spec settings for schedules
        await ExecProcAsync(conn, "RetAddSchedSpecSettings", cmpId, retId);
    }

    /// <summary>
    /// Randomizes ReturnsRuleSettings for a company/return pair.
    /// Queries ReturnRuleList to determine the RuleType for each existing setting row,
    /// then assigns random values based on type:
    /// - Type 0 (Boolean): ~30% chance to set BoolVal = true
    /// - Type 1 (Text): ~50% chance to set TextVal to a generated code
    /// - Type 3 (List): picks a random ListVal from ReturnRuleOptionList
    /// </summary>
    private async Task RandomizeReturnRuleSettingsAsync(DbConnection conn, int cmpId, int retId)
    {
        await using var queryCmd = CreateCmd(conn);
        queryCmd.CommandText = $@"SELECT rrs.{Q("RuleID")}, rl.{Q("RuleType")}, rl.{Q("Label")}
            FROM {Q("ReturnsRuleSettings")} rrs
            JOIN {Q("ReturnRuleList")} rl ON rrs.{Q("RuleID")} = rl.{Q("RuleID")}
            WHERE rrs.{Q("CmpID")} = @cmpId AND rrs.{Q("RetID")} = @retId";
        AddParam(queryCmd, "@cmpId", cmpId);
        AddParam(queryCmd, "@retId", retId);
        var ruleSettings = new List<(int RuleID, byte RuleType, string Label)>();
        // All rows are buffered and the reader closed before the UPDATE loop reuses the
        // connection.
        await using (var reader = await queryCmd.ExecuteReaderAsync())
            while (await reader.ReadAsync())
                ruleSettings.Add((reader.GetInt32(0), reader.GetByte(1), reader.GetString(2).Trim()));

        foreach (var (ruleId, ruleType, label) in ruleSettings)
        {
            // The && short-circuits, so a random draw is consumed only for rules of the matching
            // type; a Boolean rule that loses its draw falls through and matches no later branch.
            if (ruleType == 0 && _rng.NextDouble() < 0.30) // Boolean: 30% chance to set
            {
                await using var cmd = CreateCmd(conn);
                cmd.CommandText = $@"UPDATE {Q("ReturnsRuleSettings")}
                    SET {Q("BoolVal")} = 1
                    WHERE {Q("CmpID")} = @cmpId AND {Q("RetID")} = @retId AND {Q("RuleID")} = @ruleId";
                AddParam(cmd, "@cmpId", cmpId);
                AddParam(cmd, "@retId", retId);
                AddParam(cmd, "@ruleId", ruleId);
                await cmd.ExecuteNonQueryAsync();
            }
            else if (ruleType == 1 && _rng.NextDouble() < 0.50) // Text: 50% chance to set
            {
                // Text rules get a 3 to 6 digit string from GenerateRegNumber.
                string code = GenerateRegNumber(6);
                await using var cmd = CreateCmd(conn);
                cmd.CommandText = $@"UPDATE {Q("ReturnsRuleSettings")}
                    SET {Q("TextVal")} = @textVal
                    WHERE {Q("CmpID")} = @cmpId AND {Q("RetID")} = @retId AND {Q("RuleID")} = @ruleId";
                AddParam(cmd, "@cmpId", cmpId);
                AddParam(cmd, "@retId", retId);
                AddParam(cmd, "@ruleId", ruleId);
                AddParam(cmd, "@textVal", code);
                await cmd.ExecuteNonQueryAsync();
            }
            else if (ruleType == 3) // List: set random ListVal from ReturnRuleOptionList
            {
                int listVal = await GetRandomRuleListValueAsync(conn, ruleId);
                // 0 means the rule has no options, in which case the copied ListVal is left
                // unchanged.
                if (listVal > 0)
                {
                    await using var cmd = CreateCmd(conn);
                    cmd.CommandText = $@"UPDATE {Q("ReturnsRuleSettings")}
                        SET {Q("ListVal")} = @listVal
                        WHERE {Q("CmpID")} = @cmpId AND {Q("RetID")} = @retId AND {Q("RuleID")} = @ruleId";
                    AddParam(cmd, "@cmpId", cmpId);
                    AddParam(cmd, "@retId", retId);
                    AddParam(cmd, "@ruleId", ruleId);
                    AddParam(cmd, "@listVal", listVal);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }
    }

    /// <summary>
    /// Gets a random ListVal for a given rule from ReturnRuleOptionList.
    /// Returns 0 if no options exist for the rule.
    /// </summary>
    private async Task<int> GetRandomRuleListValueAsync(DbConnection conn, int ruleId)
    {
        await using var cmd = CreateCmd(conn);
        cmd.CommandText = $@"SELECT {Q("ListID")} FROM {Q("ReturnRuleOptionList")}
            WHERE {Q("RuleID")} = @ruleId ORDER BY {Q("ListID")}";
        AddParam(cmd, "@ruleId", ruleId);
        var items = new List<int>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync()) items.Add(reader.GetInt32(0));
        return items.Count > 0 ? items[_rng.Next(items.Count)] : 0;
    }

    /// <summary>
    /// Randomizes ReturnsSpecSettings for a company/return pair.
    /// Queries the form's FormSpecificSettings for field labels and types, then assigns
    /// varied random data based on the field type and label content.
    /// </summary>
    private async Task RandomizeReturnSpecSettingsAsync(DbConnection conn, int cmpId, int retId)
    {
        await using var queryCmd = CreateCmd(conn);
        queryCmd.CommandText = $@"SELECT rss.{Q("SettingID")}, fss.{Q("FieldType")}, fss.{Q("FieldLabel")}, fss.{Q("FieldMaxWidth")}
            FROM {Q("ReturnsSpecSettings")} rss
            JOIN {Q("ReturnDefinition")} rd ON rss.{Q("RetID")} = rd.{Q("RetID")}
            JOIN {Q("FormSpecificSettings")} fss ON rd.{Q("FormID")} = fss.{Q("FormID")} AND rss.{Q("SettingID")} = fss.{Q("SettingID")}
            WHERE rss.{Q("CmpID")} = @cmpId AND rss.{Q("RetID")} = @retId";
        AddParam(queryCmd, "@cmpId", cmpId);
        AddParam(queryCmd, "@retId", retId);
        var specsToRandomize = new List<(int SpecID, byte FieldType, string Label, byte MaxWidth)>();
        // Buffered into a list first, as in the rule settings method, before the UPDATE loop
        // reuses the connection.
        await using (var reader = await queryCmd.ExecuteReaderAsync())
            while (await reader.ReadAsync())
                specsToRandomize.Add((reader.GetInt32(0), reader.GetByte(1), reader.GetString(2).Trim(), reader.GetByte(3)));

        foreach (var (specId, fieldType, label, maxWidth) in specsToRandomize)
        {
            if (fieldType == 0) // Boolean: 25% chance YES
            {
                if (_rng.NextDouble() < 0.25)
                {
                    await using var cmd = CreateCmd(conn);
                    cmd.CommandText = $@"UPDATE {Q("ReturnsSpecSettings")}
                        SET {Q("BoolVal")} = 1
                        WHERE {Q("CmpID")} = @cmpId AND {Q("RetID")} = @retId AND {Q("SettingID")} = @settingId";
                    AddParam(cmd, "@cmpId", cmpId);
                    AddParam(cmd, "@retId", retId);
                    AddParam(cmd, "@settingId", specId);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            else if (fieldType == 1 && _rng.NextDouble() < 0.60) // Text: 60% chance of realistic random text
            {
                // Labels that match no rule give an empty string, and the update is then skipped,
                // so about 60% is an upper bound for text fields.
                string text = RandomReturnSpecText(label, maxWidth);
                if (text.Length > 0)
                {
                    await using var cmd = CreateCmd(conn);
                    cmd.CommandText = $@"UPDATE {Q("ReturnsSpecSettings")}
                        SET {Q("TextVal")} = @textVal
                        WHERE {Q("CmpID")} = @cmpId AND {Q("RetID")} = @retId AND {Q("SettingID")} = @settingId";
                    AddParam(cmd, "@cmpId", cmpId);
                    AddParam(cmd, "@retId", retId);
                    AddParam(cmd, "@settingId", specId);
                    AddParam(cmd, "@textVal", text);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }
    }

    /// <summary>
    /// Generates realistic random text for return spec fields based on label.
    /// </summary>
    private static string RandomReturnSpecText(string label, int maxWidth)
    {
        string upper = label.ToUpperInvariant();
        if (upper.Contains("NAME") || upper.Contains("OWNER"))
        {
            string[] names = { "J. Smith", "M. Johnson", "R. Williams", "K. Brown", "S. Davis",
                "T. Anderson", "L. Martinez", "A. Thompson", "D. Garcia", "C. Wilson" };
            return names[_rng.Next(names.Length)];
        }
        if (upper.Contains("EMAIL") || upper.Contains("E-MAIL"))
        {
            string[] users = { "admin", "tax", "returns", "accounting", "finance" };
            return users[_rng.Next(users.Length)] + "@testco.com";
        }
        if (upper.Contains("CODE") || upper.Contains("PIN"))
            return GenerateRegNumber(Math.Min(maxWidth, 6));
        return string.Empty; // leave empty for default generic spec text fields
    }

    /// <summary>
    /// Runs a procedure taking only company and return ids, in the same provider-specific form as
    /// the inline calls above.
    /// </summary>
    private async Task ExecProcAsync(DbConnection conn, string procName, int cmpId, int retId)
    {
        await using var cmd = CreateCmd(conn);
        cmd.CommandText = _isPostgres ? $"CALL {Q(procName)}(@cmpId, @retId)" : $"EXEC {Q(procName)} @qCmpID = @cmpId, @qRetID = @retId";
        AddParam(cmd, "@cmpId", cmpId);
        AddParam(cmd, "@retId", retId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Inserts deduction mappings (CompanyDeductions + StateDeductions) for the company.
    /// Picks random deduction categories per state from StateDeductionCategories,
    /// then for each category creates one CompanyDeduction and one StateDeduction per state
    /// that has that category.
    /// </summary>
    private async Task<int> InsertDeductionMappingsAsync(DbConnection conn, int cmpId, List<short> geoStates)
    {
        if (geoStates.Count == 0) return 0;

        // Step 1: collect available categories per state
        var allCategories = new Dictionary<short, List<int>>();
        foreach (var gs in geoStates)
        {
            var stateCats = await GetStateDeductionCategoryIdsAsync(conn, gs);
            // States with no categories are left out of the map, so the per-state loop below skips
            // them.
            if (stateCats.Count > 0) allCategories[gs] = stateCats;
        }
        if (allCategories.Count == 0) return 0;

        // Step 2: pick 2-4 distinct categories from the combined pool
        var allCatIds = allCategories.Values.SelectMany(c => c).Distinct().ToList();
        // Next(2, 5) gives 2, 3 or 4, capped by the pool size, so a pool of one category yields
        // one.
        int numCats = Math.Min(allCatIds.Count, _rng.Next(2, 5));
        // Ordering by a random key shuffles the pool before taking the first numCats.
        var selectedCats = allCatIds.OrderBy(_ => _rng.Next()).Take(numCats).ToList();

        // Step 3: for each selected category, create one CompanyDeduction and one
        // StateDeduction per state that has the category
        int inserted = 0;
        int codeIdx = 0;
        foreach (int catId in selectedCats)
        {
            // Each category gets one deduction type, 1 with about 60% odds and 2 otherwise, shared
            // by its company row and all its state rows.
            short dedType = (short)(_rng.NextDouble() < 0.6 ? 1 : 2);
            string code = DeductionCodes[codeIdx % DeductionCodes.Length];
            codeIdx++;
            await InsertCompanyDeductionAsync(conn, cmpId, dedType, catId, code);
            inserted++;

            foreach (var gs in geoStates)
            {
                // Example: states 6 with {1,2} and 12 with {2,3}; selecting 2 and 3 writes 1+2
                // rows for category 2 and 1+1 for category 3, returning 5.
                if (allCategories.TryGetValue(gs, out var stateCats) && stateCats.Contains(catId))
                {
                    await InsertStateDeductionAsync(conn, cmpId, gs, dedType, catId, code);
                    inserted++;
                }
            }
        }
        return inserted;
    }

    /// <summary>
    /// Returns the state's deduction category ids in ascending order, or an empty list when the
    /// state has none.
    /// </summary>
    private async Task<List<int>> GetStateDeductionCategoryIdsAsync(DbConnection conn, short geoState)
    {
        await using var cmd = CreateCmd(conn);
        cmd.CommandText = $@"SELECT {Q("CatID")} FROM {Q("StateDeductionCategories")}
            WHERE {Q("GeoState")} = @gs ORDER BY {Q("CatID")}";
        AddParam(cmd, "@gs", geoState);
        var results = new List<int>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            results.Add(reader.GetInt32(0));
        return results;
    }

    /// <summary>
    /// Only Code1 carries the generated letter; Code2 through Code10 are empty strings and DftCat
    /// is 0.
    /// </summary>
    private async Task InsertCompanyDeductionAsync(DbConnection conn, int cmpId, short dedType, int catId, string code)
    {
        await using var cmd = CreateCmd(conn);
        cmd.CommandText = $@"INSERT INTO {Q("CompanyDeductions")}
            ({Q("CmpID")}, {Q("DedType")}, {Q("CatID")}, {Q("Code1")}, {Q("Code2")}, {Q("Code3")},
             {Q("Code4")}, {Q("Code5")}, {Q("Code6")}, {Q("Code7")}, {Q("Code8")}, {Q("Code9")},
             {Q("Code10")}, {Q("DftCat")})
            VALUES (@cmpId, @dedType, @catId, @code, '', '', '', '', '', '', '', '', '', 0)";
        AddParam(cmd, "@cmpId", cmpId);
        AddParam(cmd, "@dedType", dedType);
        AddParam(cmd, "@catId", catId);
        // Codes are cut to one character, matching the single-letter DeductionCodes entries.
        AddParam(cmd, "@code", code, 1);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Mirrors the company deduction row, adding the state so each state with the category gets its
    /// own row.
    /// </summary>
    private async Task InsertStateDeductionAsync(DbConnection conn, int cmpId, short geoState, short dedType, int catId, string code)
    {
        await using var cmd = CreateCmd(conn);
        cmd.CommandText = $@"INSERT INTO {Q("StateDeductions")}
            ({Q("CmpID")}, {Q("GeoState")}, {Q("DedType")}, {Q("CatID")}, {Q("Code1")}, {Q("Code2")},
             {Q("Code3")}, {Q("Code4")}, {Q("Code5")}, {Q("Code6")}, {Q("Code7")}, {Q("Code8")},
             {Q("Code9")}, {Q("Code10")}, {Q("DftCat")})
            VALUES (@cmpId, @gs, @dedType, @catId, @code, '', '', '', '', '', '', '', '', '', 0)";
        AddParam(cmd, "@cmpId", cmpId);
        AddParam(cmd, "@gs", geoState);
        AddParam(cmd, "@dedType", dedType);
        AddParam(cmd, "@catId", catId);
        AddParam(cmd, "@code", code, 1);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Every parameter in the class goes through here; a null value becomes DBNull, since a null
    /// Value is not sent as SQL NULL by ADO.NET.
    /// </summary>
    private static void AddParam(DbCommand cmd, string name, object? value, int? maxLen = null)
    {
        var param = cmd.CreateParameter();
        param.ParameterName = name;
        // Truncate strings to the column's maximum length
        if (maxLen.HasValue && value is string s && s.Length > maxLen.Value)
            value = s[..maxLen.Value];
        param.Value = value ?? DBNull.Value;
        cmd.Parameters.Add(param);
    }
}
