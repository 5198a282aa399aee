/*
 * Creates import setup rows from generation parameters and reads existing ones back, emitting SQL
 * for either PostgreSQL or SQL Server depending on the flag given at construction. BuildAsync
 * derives an ordered field list from the tax mode and from whether any divisions or departments
 * exist. It inserts one ImportSetups row to obtain its generated ID, then inserts one
 * ImportSetupFields row per field in list order. FindSetupByTypeAsync and LoadFieldsAsync let a
 * caller reuse a stored setup instead: the first finds the lowest setup ID of the matching type,
 * and the second rebuilds FieldMapping objects from that setup's rows. All statements run on the
 * caller's open connection, with values passed as parameters and table and column names quoted
 * into the text.
 */
using System.Data.Common;
using DorleVik.Engine.Models;

namespace DorleVik.Engine;

public class ImportSetupBuilder
{
    /// <summary>
    /// Selects the SQL dialect for every statement built here: identifier quoting, TOP versus
    /// LIMIT, and how the new setup ID is returned.
    /// </summary>
    private readonly bool _isPostgres;
    /// <summary>
    /// Stored in ImpTypeID and used as the lookup key. A true separateTax flag maps to 4 and false
    /// maps to 8, both on insert and on search.
    /// </summary>
    private const int ImpTypeIdSeparate = 4;
    private const int ImpTypeIdCombined = 8;
    /// <summary>
    /// Category name passed to every NatLog.Trace call in this class.
    /// </summary>
    private const string Log = "SetupBuilder";

    public ImportSetupBuilder(bool isPostgres)
    {
        _isPostgres = isPostgres;
    }

    /// <summary>
    /// Wraps a name in double quotes for PostgreSQL or in square brackets for SQL Server, with no
    /// escaping of the name. Every caller in this class passes a literal table or column name.
    /// </summary>
    private string Q(string name) => _isPostgres ? $"\"{name}\"" : $"[{name}]";

    /// <summary>
    /// Field rows are stored with Start set to the 1-based list position, not a character offset.
    /// For example, Combined mode with divisions and no departments gives 16 fields: Company Code
    /// gets Start 1, Division Code 2 and Location Code 3. The returned FieldMapping objects still
    /// hold the constructor default Start of 0. Call LoadFieldsAsync to get the stored Start
    /// values.
    /// </summary>
    public async Task<(int SetupId, List<FieldMapping> Fields)> BuildAsync(
        DbConnection conn, GenerationParameters parameters, string setupName)
    {
        // The same flag decides both the field set and the ImpTypeID written, which keeps the
        // field IDs consistent with the setup's type.
        var separateTax = parameters.ImportConfig.SeparateTax;
        var fields = BuildFieldList(separateTax, parameters);

        NatLog.Trace(Log, $"Building import setup: Name={setupName}, Type={(separateTax ? "Separate(4)" : "Combined(8)")}, Fields={fields.Count}");

        // The setup row must exist first, because every field row references its generated ID.
        var impSetupId = await InsertSetupAsync(conn, parameters, setupName, separateTax);
        NatLog.Trace(Log, $"Inserted ImportSetups: ImpSetupID={impSetupId}");

        // Inserts run one at a time in list order, and i + 1 becomes each field's Start.
        for (var i = 0; i < fields.Count; i++)
        {
            await InsertSetupFieldAsync(conn, impSetupId, fields[i].FieldID, i + 1, fields[i].Width);
        }

        NatLog.Trace(Log, $"Inserted {fields.Count} ImportSetupFields for setup {impSetupId}");
        return (impSetupId, fields);
    }

    /// <summary>
    /// Find an existing import setup by type (Separate vs Combined).
    /// Returns the first match, or null if none found.
    /// </summary>
    public async Task<int?> FindSetupByTypeAsync(DbConnection conn, bool separateTax)
    {
        var typeId = separateTax ? ImpTypeIdSeparate : ImpTypeIdCombined;

        await using var cmd = conn.CreateCommand();
        // SQL Server limits rows with a TOP prefix and PostgreSQL with a LIMIT suffix, so exactly
        // one of these two strings is non-empty.
        var top = _isPostgres ? "" : "TOP 1 ";
        var limit = _isPostgres ? " LIMIT 1" : "";
        // The ORDER BY makes the lowest ImpSetupID win when several setups share the type.
        cmd.CommandText = $"SELECT {top}{Q("ImpSetupID")} FROM {Q("ImportSetups")}\n" +
                           $"            WHERE {Q("ImpTypeID")} = @typeId ORDER BY {Q("ImpSetupID")}{limit}";
        AddParam(cmd, "@typeId", typeId);

        var result = await cmd.ExecuteScalarAsync();
        // ExecuteScalarAsync yields null when no row matches, which becomes a null result. The ID
        // is converted so that either integer width the provider returns is accepted.
        return result is not null ? Convert.ToInt32(result) : null;
    }

    /// <summary>
    /// Load field mappings by reading field definitions from the ImportSetupFields table.
    /// </summary>
    public async Task<List<FieldMapping>> LoadFieldsAsync(DbConnection conn, int impSetupId)
    {
        var fields = new List<FieldMapping>();

        await using var cmd = conn.CreateCommand();
        // ImportFields supplies each field's name. The extra join condition on ImpTypeID keeps
        // only field definitions belonging to the setup's own type. Rows come back ordered by
        // Start, and an unknown setup ID gives an empty list.
        cmd.CommandText = $"SELECT sf.{Q("FieldID")}, f.{Q("Name")}, sf.{Q("Start")}, sf.{Q("Width")}\n" +
                           $"            FROM {Q("ImportSetupFields")} sf\n" +
                           $"            JOIN {Q("ImportFields")} f ON sf.{Q("FieldID")} = f.{Q("FieldID")}\n" +
                           $"            JOIN {Q("ImportSetups")} s ON sf.{Q("ImpSetupID")} = s.{Q("ImpSetupID")}\n" +
                           $"                AND f.{Q("ImpTypeID")} = s.{Q("ImpTypeID")}\n" +
                           $"            WHERE sf.{Q("ImpSetupID")} = @setupId\n" +
                           $"            ORDER BY sf.{Q("Start")}";
        AddParam(cmd, "@setupId", impSetupId);

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // The constructor takes width before start, so column 3 (Width) is read before column
            // 2 (Start). Convert.ToInt32 accepts the short values written by InsertSetupFieldAsync
            // as well as wider integers.
            fields.Add(new FieldMapping(
                Convert.ToInt32(reader.GetValue(0)),
                reader.GetString(1),
                Convert.ToInt32(reader.GetValue(3)), // Width
                Convert.ToInt32(reader.GetValue(2))  // Start
            ));
        }

        NatLog.Trace(Log, $"Loaded {fields.Count} fields from ImpSetupID={impSetupId}");
        return fields;
    }

    /// <summary>
    /// Build the ordered field list matching natws naming conventions.
    /// </summary>
    public static List<FieldMapping> BuildFieldList(bool separateTax, GenerationParameters parameters)
    {
        var fields = new List<FieldMapping>();
        // An empty division or department list drops the matching code field, which shifts the
        // positions of every later field.
        var hasDivisions = parameters.Divisions.Count > 0;
        var hasDepartments = parameters.Departments.Count > 0;

        // Separate mode always adds 45 fields (IDs 45 and 48 through 91), plus the optional
        // division and department fields, for 45 to 47 in total. Code and amount fields are 15
        // wide, single-character codes 1, GeoCode 9 and Tax Category Code 5.
        if (separateTax)
        {
            fields.Add(new FieldMapping(45, "Company Code", 15));
            if (hasDivisions) fields.Add(new FieldMapping(46, "Division Code", 15));
            if (hasDepartments) fields.Add(new FieldMapping(47, "Department Code", 15));
            fields.Add(new FieldMapping(48, "Location Code", 15));
            fields.Add(new FieldMapping(49, "GeoCode", 9));
            fields.Add(new FieldMapping(50, "Tax Category Code", 5));
            fields.Add(new FieldMapping(51, "Gross", 15));
            fields.Add(new FieldMapping(52, "Exempt Amount State 1", 15));
            fields.Add(new FieldMapping(53, "Exempt Code State 1", 1));
            fields.Add(new FieldMapping(54, "Exempt Amount County 1", 15));
            fields.Add(new FieldMapping(55, "Exempt Code County 1", 1));
            fields.Add(new FieldMapping(56, "Exempt Amount City 1", 15));
            fields.Add(new FieldMapping(57, "Exempt Code City 1", 1));
            fields.Add(new FieldMapping(58, "Exempt Amount District 1", 15));
            fields.Add(new FieldMapping(59, "Exempt Code District 1", 1));
            fields.Add(new FieldMapping(60, "Non-Taxable Amount State 1", 15));
            fields.Add(new FieldMapping(61, "Non-Taxable Code State 1", 1));
            fields.Add(new FieldMapping(62, "Non-Taxable Amount County 1", 15));
            fields.Add(new FieldMapping(63, "Non-Taxable Code County 1", 1));
            fields.Add(new FieldMapping(64, "Non-Taxable Amount City 1", 15));
            fields.Add(new FieldMapping(65, "Non-Taxable Code City 1", 1));
            fields.Add(new FieldMapping(66, "Non-Taxable Amount District 1", 15));
            fields.Add(new FieldMapping(67, "Non-Taxable Code District 1", 1));
            fields.Add(new FieldMapping(68, "Taxable State", 15));
            fields.Add(new FieldMapping(69, "Taxable County", 15));
            fields.Add(new FieldMapping(70, "Taxable City", 15));
            fields.Add(new FieldMapping(71, "Taxable District", 15));
            fields.Add(new FieldMapping(72, "Tax State", 15));
            fields.Add(new FieldMapping(73, "Tax County", 15));
            fields.Add(new FieldMapping(74, "Tax City", 15));
            fields.Add(new FieldMapping(75, "Tax District", 15));
            fields.Add(new FieldMapping(76, "Exempt Amount State 2", 15));
            fields.Add(new FieldMapping(77, "Exempt Code State 2", 1));
            fields.Add(new FieldMapping(78, "Exempt Amount County 2", 15));
            fields.Add(new FieldMapping(79, "Exempt Code County 2", 1));
            fields.Add(new FieldMapping(80, "Exempt Amount City 2", 15));
            fields.Add(new FieldMapping(81, "Exempt Code City 2", 1));
            fields.Add(new FieldMapping(82, "Exempt Amount District 2", 15));
            fields.Add(new FieldMapping(83, "Exempt Code District 2", 1));
            fields.Add(new FieldMapping(84, "Non-Taxable Amount State 2", 15));
            fields.Add(new FieldMapping(85, "Non-Taxable Code State 2", 1));
            fields.Add(new FieldMapping(86, "Non-Taxable Amount County 2", 15));
            fields.Add(new FieldMapping(87, "Non-Taxable Code County 2", 1));
            fields.Add(new FieldMapping(88, "Non-Taxable Amount City 2", 15));
            fields.Add(new FieldMapping(89, "Non-Taxable Code City 2", 1));
            fields.Add(new FieldMapping(90, "Non-Taxable Amount District 2", 15));
            fields.Add(new FieldMapping(91, "Non-Taxable Code District 2", 1));
        }
        else
        {
            // Combined mode always adds 15 fields, with IDs 584, 587 to 594 and 596 to 601, plus
            // the same two optional fields, for 15 to 17 in total. The widths follow the same
            // pattern as Separate mode.
            fields.Add(new FieldMapping(584, "Company Code", 15));
            if (hasDivisions) fields.Add(new FieldMapping(585, "Division Code", 15));
            if (hasDepartments) fields.Add(new FieldMapping(586, "Department Code", 15));
            fields.Add(new FieldMapping(587, "Location Code", 15));
            fields.Add(new FieldMapping(588, "GeoCode", 9));
            fields.Add(new FieldMapping(589, "Tax Category Code", 5));
            fields.Add(new FieldMapping(590, "Gross", 15));
            fields.Add(new FieldMapping(591, "Exempt Amount 1", 15));
            fields.Add(new FieldMapping(592, "Exempt Code 1", 1));
            fields.Add(new FieldMapping(593, "Non-Taxable Amount 1", 15));
            fields.Add(new FieldMapping(594, "Non-Taxable Code 1", 1));
            fields.Add(new FieldMapping(596, "Taxable", 15));
            fields.Add(new FieldMapping(597, "Tax", 15));
            fields.Add(new FieldMapping(598, "Exempt Amount 2", 15));
            fields.Add(new FieldMapping(599, "Exempt Code 2", 1));
            fields.Add(new FieldMapping(600, "Non-Taxable Amount 2", 15));
            fields.Add(new FieldMapping(601, "Non-Taxable Code 2", 1));
        }

        return fields;
    }

    /// <summary>
    /// Inserts one ImportSetups row and returns its generated ID. Only the name, the type ID and
    /// six ImportConfig values vary between calls; every other column gets a fixed value.
    /// </summary>
    private async Task<int> InsertSetupAsync(DbConnection conn, GenerationParameters parameters,
        string setupName, bool separateTax)
    {
        await using var cmd = conn.CreateCommand();

        // PostgreSQL returns the new ID through a RETURNING clause on the INSERT. SQL Server runs
        // a second statement that selects SCOPE_IDENTITY().
        var identityCol = _isPostgres ? "RETURNING " + Q("ImpSetupID") : "; SELECT SCOPE_IDENTITY();";

        cmd.CommandText = $"INSERT INTO {Q("ImportSetups")}\n" +
            $"            ({Q("ImpTypeID")}, {Q("Name")}, {Q("TaxCatCode")}, {Q("Delimiter")},\n" +
            $"             {Q("UserCreated")}, {Q("ImportErrorFlag")}, {Q("ImportErrorCount")},\n" +
            $"             {Q("ImportErrorThreshold")}, {Q("ImportMinSampleSize")},\n" +
            $"             {Q("ImportPrefixCheck")}, {Q("ImportCompressionCheck")}, {Q("ImportCountyCheck")},\n" +
            $"             {Q("ImportNoSumCheck")}, {Q("ImportFillBlankTaxCat")},\n" +
            $"             {Q("SuppressLocationWarning")}, {Q("ImportMultiMatchOption")},\n" +
            $"             {Q("SuppressMultiMatchWarnings")}, {Q("ValidateProvidedRates")},\n" +
            $"             {Q("FileType")}, {Q("TextQualifier")}, {Q("DataStartLine")},\n" +
            $"             {Q("UseLocForGeoCode")}, {Q("SupressWarn25")}, {Q("TreatJurisWarnAsError")},\n" +
            $"             {Q("FolderImportErrorFlag")}, {Q("FolderImportErrorCount")},\n" +
            $"             {Q("FolderImportErrorThreshold")}, {Q("FolderImportMinSampleSize")},\n" +
            $"             {Q("ImportInputPath")}, {Q("ImportErrorPath")})\n" +
            $"            VALUES\n" +
            $"            (@impTypeId, @name, @taxCatCode, @delimiter,\n" +
            $"             @userCreated, @importErrorFlag, @importErrorCount,\n" +
            $"             @importErrorThreshold, @importMinSampleSize,\n" +
            $"             @prefixCheck, @compressionCheck, @countyCheck,\n" +
            $"             @noSumCheck, @fillBlankTaxCat,\n" +
            $"             @suppressLocWarn, @multiMatchOption,\n" +
            $"             @suppressMultiWarn, @validateRates,\n" +
            $"             @fileType, @textQualifier, @dataStartLine,\n" +
            $"             @useLocForGeoCode, @suppressWarn25, @treatJurisWarn,\n" +
            $"             @folderErrorFlag, @folderErrorCount,\n" +
            $"             @folderErrorThreshold, @folderMinSample,\n" +
            $"             @importInputPath, @importErrorPath)\n" +
            $"            {identityCol}";

        // Each name and value listed here must match a placeholder in the VALUES clause. Numeric
        // settings are cast to short so the parameters carry Int16 values.
        AddParam(cmd, "@impTypeId", separateTax ? ImpTypeIdSeparate : ImpTypeIdCombined);
        AddParam(cmd, "@name", setupName);
        AddParam(cmd, "@taxCatCode", (short)0);
        AddParam(cmd, "@delimiter", parameters.ImportConfig.Delimiter);
        AddParam(cmd, "@userCreated", true);
        AddParam(cmd, "@importErrorFlag", true);
        AddParam(cmd, "@importErrorCount", (short)50);
        AddParam(cmd, "@importErrorThreshold", (short)20);
        AddParam(cmd, "@importMinSampleSize", (short)100);
        AddParam(cmd, "@prefixCheck", false);
        AddParam(cmd, "@compressionCheck", false);
        AddParam(cmd, "@countyCheck", false);
        AddParam(cmd, "@noSumCheck", false);
        AddParam(cmd, "@fillBlankTaxCat", false);
        AddParam(cmd, "@suppressLocWarn", false);
        AddParam(cmd, "@multiMatchOption", (short)1);
        AddParam(cmd, "@suppressMultiWarn", false);
        AddParam(cmd, "@validateRates", false);
        AddParam(cmd, "@fileType", parameters.ImportConfig.FileType);
        AddParam(cmd, "@textQualifier", parameters.ImportConfig.TextQualifier);
        AddParam(cmd, "@dataStartLine", parameters.ImportConfig.DataStartLine);
        AddParam(cmd, "@useLocForGeoCode", false);
        AddParam(cmd, "@suppressWarn25", false);
        AddParam(cmd, "@treatJurisWarn", false);
        AddParam(cmd, "@folderErrorFlag", false);
        AddParam(cmd, "@folderErrorCount", (short)50);
        AddParam(cmd, "@folderErrorThreshold", (short)20);
        AddParam(cmd, "@folderMinSample", (short)100);
        // A missing input or error path is stored as SQL NULL.
        AddParam(cmd, "@importInputPath", parameters.ImportConfig.ImportInputPath ?? (object)DBNull.Value);
        AddParam(cmd, "@importErrorPath", parameters.ImportConfig.ImportErrorPath ?? (object)DBNull.Value);

        var result = await cmd.ExecuteScalarAsync();
        // SCOPE_IDENTITY() returns a decimal and RETURNING returns the column's integer type.
        // Convert.ToInt32 handles both.
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// Start and width are narrowed to short. The values produced by BuildAsync stay small, with
    /// starts at most 47 and widths at most 15.
    /// </summary>
    private async Task InsertSetupFieldAsync(DbConnection conn, int impSetupId, int fieldId, int start, int width)
    {
        await using var cmd = conn.CreateCommand();

        cmd.CommandText = $"INSERT INTO {Q("ImportSetupFields")}\n" +
            $"            ({Q("ImpSetupID")}, {Q("FieldID")}, {Q("Start")}, {Q("Width")})\n" +
            $"            VALUES (@setupId, @fieldId, @start, @width)";

        AddParam(cmd, "@setupId", impSetupId);
        AddParam(cmd, "@fieldId", fieldId);
        AddParam(cmd, "@start", (short)start);
        AddParam(cmd, "@width", (short)width);

        // ExecuteNonQueryAsync is used because nothing is read back from a field row.
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Maps a null value to DBNull.Value, which ADO.NET uses to represent SQL NULL, then attaches
    /// the parameter to the command.
    /// </summary>
    private static void AddParam(DbCommand cmd, string name, object? value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value ?? DBNull.Value;
        cmd.Parameters.Add(p);
    }
}
