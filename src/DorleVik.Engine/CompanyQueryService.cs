/*
 * Reads company data through an open DbConnection that the caller supplies, and builds every SQL
 * statement with identifiers quoted for either PostgreSQL or SQL Server. CheckCompanyAsync looks a
 * company up by exact code first and falls back to exact name, reporting which one matched.
 * GetCompanyDetailsAsync first loads the company row, then runs four more queries one after
 * another on the same connection to fill the location, filed-return, division and department
 * lists. Each reader is closed or disposed before the next command runs, so only one result set is
 * open at a time.
 */
using System.Data;
using System.Data.Common;

namespace DorleVik.Engine;

public class CompanyQueryService
{
    /// <summary>
    /// Set once in the constructor, this flag decides the identifier quoting in every query this
    /// instance builds.
    /// </summary>
    private readonly bool _isPostgres;

    public CompanyQueryService(bool isPostgres = false)
    {
        _isPostgres = isPostgres;
    }

    /// <summary>
    /// Wraps an identifier in the dialect's quotes: Q("Code") yields "Code" in double quotes when
    /// _isPostgres is true, and [Code] otherwise.
    /// </summary>
    private string Q(string name) => _isPostgres ? $"\"{name}\"" : $"[{name}]";

    // ============================================================
    // Check if a company exists by code or name
    // Returns the match if found, null if not
    // ============================================================
    public async Task<CompanyMatch?> CheckCompanyAsync(DbConnection conn, string code, string name)
    {
        // This command is only for the code lookup; the name fallback creates its own command.
        await using var cmd = conn.CreateCommand();

        // First try by code (most reliable)
        cmd.CommandText = $"SELECT {Q("CmpID")}, {Q("Code")}, {Q("Name")} FROM {Q("Company")} WHERE {Q("Code")} = @code";
        // Values go in as parameters, and only identifiers are spliced into the text, so both
        // dialects share the @code placeholder.
        var param = cmd.CreateParameter();
        param.ParameterName = "@code";
        param.Value = code;
        cmd.Parameters.Add(param);

        await using var reader = await cmd.ExecuteReaderAsync();
        // Only the first row is read, and the query has no ORDER BY, so if several companies share
        // a code, the one returned is whichever the database yields first.
        if (await reader.ReadAsync())
        {
            return new CompanyMatch
            {
                CmpID = reader.GetInt32(0),
                Code = reader.GetString(1).Trim(),
                Name = reader.GetString(2).Trim(),
                MatchedOn = "code"
            };
        }
        // Closing the reader here frees the connection for the second command, since providers
        // that allow one active reader per connection would reject it otherwise.
        await reader.CloseAsync();

        // Fallback: try by name
        if (!string.IsNullOrWhiteSpace(name))
        {
            await using var cmd2 = conn.CreateCommand();
            cmd2.CommandText = $"SELECT {Q("CmpID")}, {Q("Code")}, {Q("Name")} FROM {Q("Company")} WHERE {Q("Name")} = @name";
            var p2 = cmd2.CreateParameter();
            p2.ParameterName = "@name";
            p2.Value = name;
            cmd2.Parameters.Add(p2);

            await using var nameReader = await cmd2.ExecuteReaderAsync();
            if (await nameReader.ReadAsync())
            {
                return new CompanyMatch
                {
                    CmpID = nameReader.GetInt32(0),
                    Code = nameReader.GetString(1).Trim(),
                    Name = nameReader.GetString(2).Trim(),
                    MatchedOn = "name"
                };
            }
        }

        // Null means the code did not match and either the name was blank or it did not match
        // either.
        return null;
    }

    // ============================================================
    // Get full company details (company + locations + returns filed + divisions + departments)
    // ============================================================
    public async Task<CompanyDetails?> GetCompanyDetailsAsync(DbConnection conn, int cmpId)
    {
        // 1. Core company info
        CompanySummary? company = null;
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = $@"
                SELECT {Q("CmpID")}, {Q("Code")}, {Q("Name")}, {Q("City")}, {Q("State")}, {Q("Zip1")}
                FROM {Q("Company")}
                WHERE {Q("CmpID")} = @cmpId";
            // cmpId is boxed into the parameter through AddParam; every query below reuses the
            // same @cmpId name on its own command.
            AddParam(cmd, "@cmpId", cmpId);

            await using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                company = new CompanySummary
                {
                    CmpID = reader.GetInt32(0),
                    Code = reader.GetString(1).Trim(),
                    Name = reader.GetString(2).Trim(),
                    City = reader.IsDBNull(3) ? "" : reader.GetString(3).Trim(),
                    State = reader.IsDBNull(4) ? "" : reader.GetString(4).Trim(),
                    Zip = reader.IsDBNull(5) ? "" : reader.GetString(5).Trim()
                };
            }
        }

        // An unknown cmpId stops here, and none of the child queries run.
        if (company == null) return null;

        var details = new CompanyDetails { Company = company };

        // 2. All locations
        await using (var cmd = conn.CreateCommand())
        {
            // The correlated subquery joins each location to its history row with the latest
            // EffDate. A location with no history keeps its row with null GeoCounty and GeoCity,
            // and if two history rows tie on that date the location appears twice. Deactivated
            // locations are excluded.
            cmd.CommandText = $@"
                SELECT l.{Q("LocID")}, l.{Q("Code")}, l.{Q("Name")}, l.{Q("City")}, l.{Q("State")}, l.{Q("County")}, l.{Q("Zip1")},
                       l.{Q("GeoState")}, lph.{Q("GeoCounty")}, lph.{Q("GeoCity")}, l.{Q("InCity")}
                FROM {Q("Location")} l
                LEFT JOIN {Q("LocationPhysicalHistory")} lph ON lph.{Q("LocID")} = l.{Q("LocID")}
                    AND lph.{Q("EffDate")} = (SELECT MAX({Q("EffDate")}) FROM {Q("LocationPhysicalHistory")} WHERE {Q("LocID")} = l.{Q("LocID")})
                WHERE l.{Q("CmpID")} = @cmpId AND l.{Q("MasterDeactivated")} = 0
                ORDER BY l.{Q("Code")}";
            AddParam(cmd, "@cmpId", cmpId);

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // GeoState is read without a null check, so a null in that column throws here.
                // Missing history values become 0, and a null InCity becomes false.
                details.Locations.Add(new LocationSummary
                {
                    LocID = reader.GetInt32(0),
                    Code = reader.GetString(1).Trim(),
                    Name = reader.GetString(2).Trim(),
                    City = reader.IsDBNull(3) ? "" : reader.GetString(3).Trim(),
                    State = reader.IsDBNull(4) ? "" : reader.GetString(4).Trim(),
                    County = reader.IsDBNull(5) ? "" : reader.GetString(5).Trim(),
                    Zip = reader.IsDBNull(6) ? "" : reader.GetString(6).Trim(),
                    GeoState = reader.GetInt16(7),
                    GeoCounty = reader.IsDBNull(8) ? (short)0 : reader.GetInt16(8),
                    GeoCity = reader.IsDBNull(9) ? (short)0 : reader.GetInt16(9),
                    InCity = !reader.IsDBNull(10) && reader.GetBoolean(10)
                });
            }
        }

        // 3. Returns actively filed
        await using (var cmd = conn.CreateCommand())
        {
            // The inner join drops any active return whose RetID has no ReturnDefinition. The rows
            // are sorted by state, then by return name.
            cmd.CommandText = $@"
                SELECT ra.{Q("RetID")}, rd.{Q("Name")}, rd.{Q("GeoState")}, ra.{Q("FilingFreq")}, ra.{Q("DueDay")}
                FROM {Q("ReturnsActive")} ra
                INNER JOIN {Q("ReturnDefinition")} rd ON rd.{Q("RetID")} = ra.{Q("RetID")}
                WHERE ra.{Q("CmpID")} = @cmpId
                ORDER BY rd.{Q("GeoState")}, rd.{Q("Name")}";
            AddParam(cmd, "@cmpId", cmpId);

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // A null DueDay becomes 0, which the summary cannot tell apart from a stored zero.
                details.Returns.Add(new ReturnSummary
                {
                    RetID = reader.GetInt32(0),
                    ReturnName = reader.GetString(1).Trim(),
                    GeoState = reader.GetInt16(2),
                    FilingFreq = reader.GetInt16(3),
                    DueDay = reader.IsDBNull(4) ? 0 : reader.GetInt32(4)
                });
            }
        }

        // 4. Divisions
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = $"SELECT {Q("DivID")}, {Q("Code")}, {Q("Name")} FROM {Q("Division")} WHERE {Q("CmpID")} = @cmpId ORDER BY {Q("Code")}";
            AddParam(cmd, "@cmpId", cmpId);

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                details.Divisions.Add(new DivisionSummary
                {
                    DivID = reader.GetInt32(0),
                    Code = reader.GetString(1).Trim(),
                    Name = reader.GetString(2).Trim()
                });
            }
        }

        // 5. Departments
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = $"SELECT {Q("DeptID")}, {Q("Code")}, {Q("Name")} FROM {Q("Department")} WHERE {Q("CmpID")} = @cmpId ORDER BY {Q("Code")}";
            AddParam(cmd, "@cmpId", cmpId);

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                details.Departments.Add(new DepartmentSummary
                {
                    DeptID = reader.GetInt32(0),
                    Code = reader.GetString(1).Trim(),
                    Name = reader.GetString(2).Trim()
                });
            }
        }

        // A company with no child rows still returns details, with empty lists.
        return details;
    }

    /// <summary>
    /// A null value is sent as DBNull.Value, the ADO.NET marker for SQL NULL, because a parameter
    /// left with a null Value is not treated as a NULL argument.
    /// </summary>
    private static void AddParam(DbCommand cmd, string name, object? value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value ?? DBNull.Value;
        cmd.Parameters.Add(p);
    }
}
