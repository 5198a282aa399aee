/*
 * Reads a UTF-16 little-endian INI-style file line by line and builds a QrdmConfig from it. The
 * config gets one DatabaseVersion value plus per-table settings keyed as TableN, TableN_R1,
 * TableN_R2, TableN_R3 and TableN_AdditionalRules. Every key with the same N updates one
 * TableDefinition, fetched or created by GetOrCreateDef. R2 values are split into column/parent
 * pairs by ParseR2Mappings, and the finished tables come out sorted by N.
 */
using System.Text.RegularExpressions;
using DorleVik.Engine.Models;

namespace DorleVik.Engine;

public static class IniParser
{
    public static QrdmConfig Parse(string filePath)
    {
        var content = File.ReadAllText(filePath, System.Text.Encoding.Unicode);
        var config = new QrdmConfig();
        var tableEntries = new Dictionary<int, TableDefinition>();

        // Splitting on '\n' alone leaves a trailing '\r' on CRLF lines, which the Trim below
        // removes. Section headers are skipped, so keys from every section share one namespace.
        foreach (var rawLine in content.Split('\n'))
        {
            var line = rawLine.Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith(';') || line.StartsWith('[')) continue;

            // Only the first '=' splits key from value, so a value may itself contain '='.
            var eqIndex = line.IndexOf('=');
            if (eqIndex < 0) continue;

            var key = line[..eqIndex].Trim();
            var value = line[(eqIndex + 1)..].Trim();

            if (key.Equals("DatabaseVersion", StringComparison.OrdinalIgnoreCase))
            {
                // A non-numeric version is ignored and the config keeps its existing value.
                if (int.TryParse(value, out var dbVersion))
                    config.DatabaseVersion = dbVersion;
                continue;
            }

            // Each pattern is anchored, so "Table3_R1" does not match this one. A digit run too
            // large for int makes int.Parse throw OverflowException, and a repeated key overwrites
            // the earlier value.
            var nameMatch = Regex.Match(key, @"^Table(\d+)$", RegexOptions.IgnoreCase);
            if (nameMatch.Success)
            {
                var tableIndex = int.Parse(nameMatch.Groups[1].Value);
                GetOrCreateDef(tableEntries, tableIndex).Name = value;
                continue;
            }

            var r1Match = Regex.Match(key, @"^Table(\d+)_R1$", RegexOptions.IgnoreCase);
            if (r1Match.Success)
            {
                var tableIndex = int.Parse(r1Match.Groups[1].Value);
                var def = GetOrCreateDef(tableEntries, tableIndex);
                // "NONE" leaves R1Columns as it was; otherwise "Id, Name,,Code" becomes [Id, Name,
                // Code].
                if (!value.Equals("NONE", StringComparison.OrdinalIgnoreCase))
                    def.R1Columns = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                continue;
            }

            var r2Match = Regex.Match(key, @"^Table(\d+)_R2$", RegexOptions.IgnoreCase);
            if (r2Match.Success)
            {
                var tableIndex = int.Parse(r2Match.Groups[1].Value);
                var def = GetOrCreateDef(tableEntries, tableIndex);
                // The raw text is kept even for NONE and DONT_MERGE_TABLE, the two values that are
                // not parsed into mappings.
                def.R2Raw = value;
                if (!value.Equals("NONE", StringComparison.OrdinalIgnoreCase) &&
                    !value.Equals("DONT_MERGE_TABLE", StringComparison.OrdinalIgnoreCase))
                    def.R2Mappings = ParseR2Mappings(value);
                continue;
            }

            var r3Match = Regex.Match(key, @"^Table(\d+)_R3$", RegexOptions.IgnoreCase);
            if (r3Match.Success)
            {
                var tableIndex = int.Parse(r3Match.Groups[1].Value);
                GetOrCreateDef(tableEntries, tableIndex).MinimumVersion = value;
                continue;
            }

            var additionalRulesMatch = Regex.Match(key, @"^Table(\d+)_AdditionalRules$", RegexOptions.IgnoreCase);
            if (additionalRulesMatch.Success)
            {
                var tableIndex = int.Parse(additionalRulesMatch.Groups[1].Value);
                var def = GetOrCreateDef(tableEntries, tableIndex);
                if (!string.IsNullOrWhiteSpace(value))
                    def.AdditionalRules = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                continue;
            }
        }

        // Sorting by key gives ascending table order even with gaps, so Table5 and Table1 give [1,
        // 5]. A table seen only through a suffix key still appears, with no Name taken from the
        // file.
        config.Tables = tableEntries.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList();
        return config;
    }

    /// <summary>
    /// Keeps one TableDefinition per index, and its Index always equals its dictionary key.
    /// </summary>
    private static TableDefinition GetOrCreateDef(Dictionary<int, TableDefinition> entries, int index)
    {
        if (!entries.TryGetValue(index, out var def))
        {
            def = new TableDefinition { Index = index };
            entries[index] = def;
        }
        return def;
    }

    private static List<ForeignKeyMapping> ParseR2Mappings(string value)
    {
        // Empty items are dropped before pairing, so "A,,B" yields one mapping, A to B.
        var parts = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var mappings = new List<ForeignKeyMapping>();
        // Items are read as column,parent pairs, so "CustId,Customer,OrderId,Order" gives two
        // mappings. An odd last item has no partner and is ignored.
        for (var i = 0; i + 1 < parts.Length; i += 2)
            mappings.Add(new ForeignKeyMapping { ColumnName = parts[i], ParentTable = parts[i + 1] });
        return mappings;
    }
}
